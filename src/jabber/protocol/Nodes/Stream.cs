/*
 * Two numbered enumerations: ElementKind holds the values 0 to 3 and ElementRole holds the values
 * 0 to 9.
 */
namespace jabber.protocol.Nodes
{
	public enum ElementKind
	{
		Kind0 = 0,
		Kind1 = 1,
		Kind2 = 2,
		Kind3 = 3,
	}

	public enum ElementRole
	{
		Role0 = 0,
		Role1 = 1,
		Role2 = 2,
		Role3 = 3,
		Role4 = 4,
		Role5 = 5,
		Role6 = 6,
		Role7 = 7,
		Role8 = 8,
		Role9 = 9,
	}
}
