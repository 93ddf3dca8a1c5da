/*
 * Forty protocol codes, Member0 through Member39, numbered 0 to 39 with no gaps and each given its
 * value explicitly.
 */
namespace callenex
{
	public enum ProtocolCode
	{
		/// <summary>
		/// Because the values are fixed, casting between a code and its int gives the same number
		/// whatever the declaration order.
		/// </summary>
		Member0 = 0,
		Member1 = 1,
		Member2 = 2,
		Member3 = 3,
		Member4 = 4,
		Member5 = 5,
		Member6 = 6,
		Member7 = 7,
		Member8 = 8,
		Member9 = 9,
		Member10 = 10,
		Member11 = 11,
		Member12 = 12,
		Member13 = 13,
		Member14 = 14,
		Member15 = 15,
		Member16 = 16,
		Member17 = 17,
		Member18 = 18,
		Member19 = 19,
		Member20 = 20,
		Member21 = 21,
		Member22 = 22,
		Member23 = 23,
		Member24 = 24,
		Member25 = 25,
		Member26 = 26,
		Member27 = 27,
		Member28 = 28,
		Member29 = 29,
		Member30 = 30,
		Member31 = 31,
		Member32 = 32,
		Member33 = 33,
		Member34 = 34,
		Member35 = 35,
		Member36 = 36,
		Member37 = 37,
		Member38 = 38,
		Member39 = 39,
	}
}
