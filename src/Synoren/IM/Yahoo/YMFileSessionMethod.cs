/*
 * Tells whether a Yahoo file session sends or receives a file.
 */
namespace Synoren.IM.Yahoo
{
	public enum YMFileSessionMethod
	{
		fstSend,
		fstReceive,
	}
}
