/*
 * Callback signatures for connect, disconnect, error and received-data notifications, each passing
 * the sender first.
 */
namespace Synoren.net {
public delegate void DisconnectEventHandler(object sender);
public delegate void DataReceiveEventHandler(object sender,byte[] socketBuffer,int socketBufferSize);
public delegate void ConnectEventHandler(object sender);
public delegate void ErrorHandler(object sender,string errorMessage);
}//namespace: Synoren.net
