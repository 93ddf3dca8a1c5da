/*
 * Connection states kept as fixed integer codes; the values 1 and 4 are not used.
 */
namespace Synoren
{
	public enum ConnectionStatus
	{
		State0 = 0,
		State2 = 2,
		State3 = 3,
		State5 = 5,
	}
}
