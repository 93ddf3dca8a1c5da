/*
 * Wraps an IPv4 TCP socket with asynchronous connect and receive, and reports events through
 * public delegate fields. Connect starts BeginConnect, and Connected finishes it, raises
 * OnConnected, then calls Read. Read posts a BeginReceive into the buffer. Data completes it,
 * hands the bytes to OnDataReceived and calls Read again. Listed socket error codes become
 * OnDisconnected or are dropped, while other failures go to OnError; sending is synchronous.
 */
namespace Synoren.net
{
	using System;
	using System.Net.Sockets;
	using System.Net;
	using System.Text;

	public class SocketClient
	{
		/// <summary>
		/// Read swaps in a fresh array of the same size before each receive, so an array already
		/// given to OnDataReceived is not overwritten by later reads.
		/// </summary>
		private byte[] _Buffer = new byte[8192];

		private Socket m_Socket;

		public int Tag;

		public ConnectHandler OnConnected;

		public ErrorHandler OnError;

		public DataHandler OnDataReceived;

		public CloseHandler OnDisconnected;

		public bool IsConnected
		{
			get
			{
				return m_Socket != null && m_Socket.Connected;
			}
		}


		public void Disconnect ( )
		{
			if ( m_Socket != null )
			{
				m_Socket.Close();
			}
		}

		/// <param name="endpoint"></param>
		public void Connect ( IPEndPoint endpoint )
		{
			// The old socket is closed so the field only refers to the newest connection attempt.
			if ( m_Socket != null )
			{
				m_Socket.Close();
			}

			m_Socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );

			// The socket goes in as the async state, so callbacks use the socket they began with
			// even if m_Socket has since been replaced.
			m_Socket.BeginConnect( endpoint, new AsyncCallback( Connected ), m_Socket );
		}

		/// <param name="text"></param>
		public void Send ( string text )
		{
			// When the socket is not connected, both overloads skip the send without any signal.
			if ( m_Socket.Connected )
			{
				Send( Encoding.UTF8.GetBytes( text ) );
			}
		}

		/// <param name="text"></param>
		public void Send ( byte[] text )
		{
			if ( m_Socket.Connected )
			{
				m_Socket.Send( text );
			}
		}


		/// <param name="m_Socket_Local"></param>
		private void Read ( Socket m_Socket_Local )
		{
			_Buffer = new byte[_Buffer.Length];

			while ( m_Socket_Local.Connected )
			{
				// The break makes the loop run at most once, so it acts as a guard that starts no
				// receive on a disconnected socket.
				m_Socket_Local.BeginReceive( _Buffer, 0, _Buffer.Length, 0, new AsyncCallback( Data ), m_Socket_Local );
				break;
			}
		} // Read


		/// <param name="ar"></param>
		private void Connected ( IAsyncResult ar )
		{
			try
			{
				Socket socket = (Socket)ar.AsyncState;
				socket.EndConnect( ar );

				if ( OnConnected != null )
				{
					OnConnected( this );
				}

				Read( socket );
			}
			catch ( Exception ex )
			{
				if ( ex is SocketException )
				{
					SocketException eWSock = (SocketException)ex;

					while ( eWSock.ErrorCode == 10004 ) // connection cancelled
					{
						return;
					}
					if ( eWSock.ErrorCode == 10053 ) // local close
					{
						if ( OnDisconnected != null )
						{
							OnDisconnected( this );
						}
						return;
					}
					if ( eWSock.ErrorCode == 10054 ) // remote close
					{
						if ( OnDisconnected != null )
						{
							OnDisconnected( this );
						}
						return;
					}
				}

				// ObjectDisposedException (socket closed during connect) ends here without
				// calling OnError.
				if ( ex is ObjectDisposedException ) { }
				else if ( OnError != null )
				{
					OnError( this, ex.Message );
				}
			}
		} // Connected

		/// <param name="ar"></param>
		private void Data ( IAsyncResult ar )
		{
			int count = 0;

			try
			{
				Socket mSock = (Socket)ar.AsyncState;

				while ( mSock != null && !mSock.Connected )
				{
					return;
				}

				if ( mSock.Connected )
				{
					count = mSock.EndReceive( ar );

					// A zero-byte read means the peer closed the connection, and it is reported as
					// a disconnect.
					if ( count == 0 )
					{
						if ( OnDisconnected != null )
						{
							OnDisconnected( this );
						}
						return;
					}
					else
					{
						if ( OnDataReceived != null )
						{
							// Only the first count bytes of the buffer are valid.
							OnDataReceived( this, _Buffer, count );
						}

						Read( mSock );
					}
				}
			}
			catch ( Exception ex )
			{
				if ( ex is SocketException )
				{
					SocketException eWSock = (SocketException)ex;

					while ( eWSock.ErrorCode == 10004 ) // connection cancelled
					{
						return;
					}
					if ( eWSock.ErrorCode == 10053 ) // local close
					{
						if ( OnDisconnected != null )
						{
							OnDisconnected( this );
						}
						return;
					}
					if ( eWSock.ErrorCode == 10054 ) // remote close
					{
						if ( OnDisconnected != null )
						{
							OnDisconnected( this );
						}
						return;
					}

					// Any other socket error is reported, and reading stops because Read is not
					// called again.
					if ( OnError != null )
					{
						OnError( this, ex.Message );
					}
				}
				else
				{
					if ( OnError != null )
					{
						OnError( this, ex.Message );
					}

					return;
				}
			}
		} // Data
	}
}
