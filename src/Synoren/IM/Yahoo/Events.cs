/*
 * Yahoo file-session event signatures; the accept variant returns its decision through ref.
 */
namespace Synoren.IM.Yahoo
{
	public delegate void OnYAHOOFileSessionEventHandle(object sender, YMFileSession fs);
	public delegate void OnYAHOOFileSessionAcceptEventHandle(object sender, YMFileSession fs, ref bool accept);
}
