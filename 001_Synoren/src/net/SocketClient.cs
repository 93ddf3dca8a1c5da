/*
 * Wraps an IPv4 TCP socket and reports through callback events. Connect connects asynchronously,
 * raises Connected, then starts a receive chain in which each completed read raises DataReceived
 * and starts the next read. A zero-byte read or error code 10053 or 10054 raises Disconnected, and
 * most other failures raise ErrorOccurred.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace Synoren.net
{
public class SocketClient
{
	public int Tag;
	public ConnectEventHandler Connected;
	public DisconnectEventHandler Disconnected;
	public ErrorHandler ErrorOccurred;
	public DataReceiveEventHandler DataReceived;
	Socket Sock;
	public bool IsConnected
	{
		get
			{
				return Sock != null && Sock.Connected;
			}
	}
	public void Disconnect()
	{
		if(Sock != null) Sock.Close();
	}
	public void Connect(IPEndPoint endPoint)
	{
		// Reconnecting closes the previous socket before a new one is created.
		if(Sock != null)
			{
				Sock.Close();
			}
		Sock = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
		// The socket is passed as AsyncState, so the callback works on the socket it started with
		// even if Sock is later replaced.
		Sock.BeginConnect(endPoint,delegate(IAsyncResult ar)
			{
				try
					{
						((Socket)ar.AsyncState).EndConnect(ar);
						if(Connected != null)
							{
								Connected(this);
							}
						StartReceive((Socket)ar.AsyncState);
					}
				catch(SocketException e)
					{
						// Code 10004 ends the attempt with no event raised.
						if(e.ErrorCode == 10004)
							{
								return;
							}
						else if(e.ErrorCode == 10053 || e.ErrorCode == 10054)
							{
								if(Disconnected != null) Disconnected(this);
							}
						else if(ErrorOccurred != null)
							{
								ErrorOccurred(this,e.Message);
							}
					}
				catch(ObjectDisposedException)
					{
					}
				catch(Exception e)
					{
						if(ErrorOccurred != null) ErrorOccurred(this,e.Message);
					}
			},Sock);
	}
	public void Send(string s)
	{
		if(Sock.Connected)
			{
				Send(Encoding.UTF8.GetBytes(s));
			}
	}
	public void Send(byte[] s)
	{
		if(Sock.Connected) Sock.Send(s);
	}
	void StartReceive(Socket socket)
	{
		// A fresh array of the same length is made each round, so an array handed to DataReceived
		// is not reused for later reads.
		buffer = new byte[buffer.Length];
		// The break makes the body run at most once, and each further read is started from the
		// callback.
		while(socket.Connected)
			{
				socket.BeginReceive(buffer,0,buffer.Length,SocketFlags.None,delegate(IAsyncResult ar)
					{
						long q = 0;
						try
							{
								Socket receiver = (Socket)ar.AsyncState;
								if(!receiver.Connected)
									{
										return;
									}
								q = receiver.EndReceive(ar);
								// A zero-byte read means the remote side closed the connection.
								if(q == 0)
									{
										if(Disconnected != null)
											{
												Disconnected(this);
											}
										return;
									}
								if(DataReceived != null)
									{
										// Only the first q bytes of buffer hold data from this
										// read.
										DataReceived(this,buffer,((int)q));
									}
								if(receiver != null && receiver.Connected)
									{
										StartReceive(receiver);
									}
							}
						catch(SocketException e)
							{
								if(e.ErrorCode == 10004)
									{
										return;
									}
								else if(e.ErrorCode == 10054 || e.ErrorCode == 10053)
									{
										if(Disconnected != null)
											{
												Disconnected(this);
											}
									}
								else{if(ErrorOccurred != null)
										{
											ErrorOccurred(this,e.Message);
										}}
							}
						catch(Exception e)
							{
								if(ErrorOccurred != null)
									{
										ErrorOccurred(this,e.Message);
									}
							}
					},socket);
				break;
			}
	}
	/// <summary>
	/// Sets the read size of 8192 bytes, which StartReceive keeps when it makes a new array.
	/// </summary>
	byte[] buffer = new byte[8192];
}
}
