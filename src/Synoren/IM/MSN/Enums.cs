/*
 * Enumerations for MSN chat: which side opened a session, text styling flags, message character
 * sets and presence status.
 */
using System;

namespace Synoren.IM.MSN
{
	public enum MSNChatSessionMode
	{
		mcsmYouRequestBuddy,
		mcsmBuddyRequestYou,
	}

	/// <summary>
	/// Each style is its own bit, so styles combine, for example Bold | Underline gives 5.
	/// </summary>
	[Flags]
	public enum TextDecorations
	{
		None = 0,
		Bold = 1,
		Italic = 2,
		Underline = 4,
		Strike = 8
	}

	/// <summary>
	/// The codes are explicit and have gaps, so they cannot be treated as a running index.
	/// </summary>
	public enum MessageCharSet
	{
		Ansi = 0,
		Default = 1,
		Symbol = 2,
		Mac = 77,
		Shiftjis = 128,
		Hangeul = 129,
		Johab = 130,
		GB2312 = 134,
		ChineseBig5 = 136,
		Greek = 161,
		Turkish = 162,
		Vietnamese = 163,
		Hebrew = 177,
		Arabic = 178,
		Baltic = 186,
		Russian = 204,
		Thai = 222,
		EastEurope = 238,
		Oem = 255,

	}

	public enum MSNStatus
	{
		msnOnline,
		msnBusy,
		msnBeRightBack,
		msnIdle,
		msnAway,
		msnOnThePhone,
		msnOutLunch,
		msnAppearOffline,
	}
}
