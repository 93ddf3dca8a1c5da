/*
 * Declares integer service codes and status codes, a lookup that turns a status code into display
 * text, and two plain data holders: a buddy whose Status setter refreshes StatusMessage through
 * that lookup, and a labelled byte payload. All codes are const, so code that uses them compiles
 * the numbers in.
 */
namespace Synoren.IM.Yahoo
{
internal class YahooServiceCodes
{
	public const int ServiceCode1		=1;
	public const int ServiceCode2		=2;
	public const int ServiceCode3		=3;
	public const int ServiceCode4		=4;
	public const int ServiceCode5		=5;
	public const int ServiceCode6		=6;
	public const int ServiceCode7		=7;
	public const int ServiceCode8		=8;
	public const int ServiceCode9		=9;
	public const int ServiceCode10		=10;
	public const int ServiceCode11		=11;
	public const int ServiceCode12		=12;
	public const int ServiceCode13		=13;
	public const int ServiceCode14		=14;
	public const int ServiceCode15		=15;
	public const int ServiceCode16		=16;
	public const int ServiceCode17		=17;
	public const int ServiceCode18		=18;
	public const int ServiceCode19		=19;
	public const int ServiceCode20		=20;
	public const int ServiceCode22		=22;
	public const int ServiceCode24		=24;
	public const int ServiceCode25		=25;
	public const int ServiceCode26		=26;
	public const int ServiceCode27		=27;
	public const int ServiceCode28		=28;
	public const int ServiceCode29		=29;
	public const int ServiceCode30		=30;
	public const int ServiceCode31		=31;
	public const int ServiceCode32		=32;
	public const int ServiceCode40		=40;
	public const int ServiceCode41		=41;
	public const int ServiceCode42		=42;
	public const int ServiceCode70		=70;
	public const int ServiceCode74		=74;
	public const int ServiceCode75		=75;
	public const int ServiceCode76		=76;
	public const int ServiceCode77		=77;
	public const int ServiceCode79		=79;
	public const int ServiceCode80		=80;
	public const int ServiceCode84		=84;
	public const int ServiceCode85		=85;
	public const int ServiceCode241		=241;
	public const int ServiceCode87		=87;
	public const int ServiceCode131		=131;
	public const int ServiceCode132		=132;
	public const int ServiceCode133		=133;
	public const int ServiceCode134		=134;
	public const int ServiceCode137		=137;
	public const int ServiceCode150		=150;
	public const int ServiceCode151		=151;
	public const int ServiceCode152		=152;
	public const int ServiceCode153		=153;
	public const int ServiceCode155		=155;
	public const int ServiceCode160		=160;
	public const int ServiceCode161		=161;
	public const int ServiceCode168		=168;
	public const int ServiceCode197		=197;
	public const int ServiceCode198		=198;
	public const int ServiceCode214		=214;
	/// <summary>
	/// Shares the value 198 with ServiceCode198, so the two cannot both appear as case labels in
	/// one switch.
	/// </summary>
	public const int ServiceCode198Alt	=198;
	public const int ServiceCode240		=240;
	public const int ServiceCode220		=220;
	public const int ServiceCode221		=221;
	public const int ServiceCode222		=222;
}

public class YahooStatus
{
	/// <summary>
	/// No constant exists for 10 or 11; the codes jump from 9 to 12.
	/// </summary>
	public const int YAHOO_STATUS_AVAILABLE 	=0;
	public const int YAHOO_STATUS_BRB 			=1;
	public const int YAHOO_STATUS_BUSY 			=2;
	public const int YAHOO_STATUS_NOTATHOME 	=3;
	public const int YAHOO_STATUS_NOTATDESK 	=4;
	public const int YAHOO_STATUS_NOTINOFFICE	=5;
	public const int YAHOO_STATUS_ONPHONE 		=6;
	public const int YAHOO_STATUS_ONVACATION 	=7;
	public const int YAHOO_STATUS_OUTTOLUNCH 	=8;
	public const int YAHOO_STATUS_STEPPEDOUT 	=9;
	public const int YAHOO_STATUS_INVISIBLE 	=12;
	public const int YAHOO_STATUS_CUSTOM 		=99;
	public const int YAHOO_STATUS_IDLE 			=999;
	public const int YAHOO_STATUS_WEBLOGIN 		=0x55AA555A;
	public const int YAHOO_STATUS_OFFLINE 		=0x5A55AA56;
	public const int YAHOO_STATUS_NOTIFY 		=22;

	/// <summary>
	/// Maps a status code to display text with one switch; INVISIBLE reads "[Offline]", while
	/// WEBLOGIN, NOTIFY and any value without a case, such as 10 or 11, fall to "n/a".
	/// </summary>
	public static string YAHOOStatusAsString(int yahooStatus)
	{
		switch(yahooStatus)
		{
			case YAHOO_STATUS_AVAILABLE: return "Online";
			case YAHOO_STATUS_BRB: return "brb";
			case YAHOO_STATUS_BUSY: return "Busy";
			case YAHOO_STATUS_NOTINOFFICE: return "Not in Office";
			case YAHOO_STATUS_NOTATHOME: return "Not at Home";
			case YAHOO_STATUS_NOTATDESK: return "Not at Desk";
			case YAHOO_STATUS_ONPHONE: return "On Phone";
			case YAHOO_STATUS_ONVACATION: return "On Vacation";
			case YAHOO_STATUS_OUTTOLUNCH: return "Out to Lunch";
			case YAHOO_STATUS_STEPPEDOUT: return "Stepped Out";
			case YAHOO_STATUS_IDLE: return "Idle";
			case YAHOO_STATUS_OFFLINE: return "Offline";
			case YAHOO_STATUS_INVISIBLE: return "[Offline]";
			case YAHOO_STATUS_CUSTOM: return "Custom";
			default: return "n/a";
		}
	}
}




public partial class YahooBuddy
{
	/// <summary>
	/// Account and Group start as empty strings, not null.
	/// </summary>
	public string Account = "";
	public string Group = "";
	/// <summary>
	/// Starts as OFFLINE, but the field initializer bypasses the Status setter, so StatusMessage
	/// stays null until Status is first assigned.
	/// </summary>
	private int iStatus = YahooStatus.YAHOO_STATUS_OFFLINE;
	public string StatusMessage;
	public object Tag;

	public int Status
	{
		get
		{
			return iStatus;
		}
		// Every assignment overwrites StatusMessage with the mapped text: setting 6 gives "On
		// Phone", so text placed directly in StatusMessage is lost on the next status change.
		set
		{
			iStatus = value;
			StatusMessage = YahooStatus.YAHOOStatusAsString(iStatus);
		}
	}

}

/// <summary>
/// Pairs a text label with raw bytes; both fields are public and unchecked, so either may be null.
/// </summary>
class YahooPacket
{
	public string Label;
	public byte[] Payload;
}

}
