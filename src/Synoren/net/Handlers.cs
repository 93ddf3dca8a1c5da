/*
 * Network callback signatures for close, connect, error and incoming data; DataHandler receives a
 * buffer together with a size.
 */
namespace Synoren.net
{
	public delegate void CloseHandler(object sender);

	public delegate void DataHandler(object sender, byte[] socketBuffer, int socketBufferSize);

	public delegate void ConnectHandler(object sender);

	public delegate void ErrorHandler(object sender, string errorMessage);
}
