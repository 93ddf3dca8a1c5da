using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Synoren.Tests
{
    /// <summary>
    /// A test's own server side on 127.0.0.1: accepts one connection, records what arrives and
    /// sends what the test gives it.
    /// </summary>
    sealed class TcpPeer : IDisposable
    {
        // Latin-1 maps each byte to one char, so binary frames can be searched as text too.
        static readonly Encoding Bytes = Encoding.GetEncoding(28591);
        /// <summary>
        /// Port 0 lets the OS pick a free port; the Port property reads the real one once the
        /// listener has started.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Holds every byte received so far as one char per byte, and also serves as the lock and
        /// monitor that the reader thread and the wait methods share.
        /// </summary>
        readonly StringBuilder received = new StringBuilder();
        Socket connection;
        /// <summary>
        /// Index in received of the first char that WaitFor or ReadBytes has not yet returned; it
        /// only moves forward.
        /// </summary>
        int cursor;
        /// <summary>
        /// Set by ReadLoop when the stream ends or fails, and read under the lock on received.
        /// </summary>
        bool closed;

        public TcpPeer()
        {
            // Starting here binds the port before the client under test is built, so Port is valid
            // right away.
            listener.Start();
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on right now.</summary>
        public static int FreePort()
        {
            // Binding to port 0 and stopping at once yields a port the OS just handed out, which
            // is free only at that moment.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Accept()
        {
            // The asynchronous accept lets the wait give up after 10 seconds instead of blocking
            // forever.
            IAsyncResult pending = listener.BeginAcceptSocket(null, null);
            if (!pending.AsyncWaitHandle.WaitOne(10000))
                throw new TimeoutException("no connection");
            connection = listener.EndAcceptSocket(pending);
            // A background thread does not keep the test process alive if a test ends with the
            // socket still open.
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        void ReadLoop()
        {
            byte[] buffer = new byte[8192];
            try
            {
                int count;
                // Receive returns 0 when the other side shuts down gracefully, which ends the
                // loop.
                while ((count = connection.Receive(buffer)) > 0)
                {
                    lock (received)
                    {
                        // Latin-1 decodes byte for byte, so a chunk boundary never splits a char
                        // and ReadBytes can turn the chars back into the exact bytes.
                        received.Append(Bytes.GetString(buffer, 0, count));
                        // Every waiter is woken, because each one checks its own condition.
                        Monitor.PulseAll(received);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            // Reached after a graceful close, a socket error or disposal, so WaitClosed also
            // returns once Dispose has closed the socket.
            lock (received)
            {
                closed = true;
                Monitor.PulseAll(received);
            }
        }

        public void Send(string text)
        {
            // Text goes out as UTF-8, while incoming data is read back as Latin-1.
            Send(Encoding.UTF8.GetBytes(text));
        }

        public void Send(byte[] data)
        {
            connection.Send(data);
        }

        /// <summary>
        /// Waits until text arrives after what earlier calls matched; returns everything from the
        /// previous match up to and including it.
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 10000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (received)
            {
                while (true)
                {
                    string all = received.ToString();
                    // The search starts at cursor, so text an earlier call already matched is not
                    // found again. For example, with "ab OK cd OK" and cursor 0, WaitFor("OK")
                    // returns "ab OK" and moves cursor to 5; the next call returns " cd OK".
                    int found = all.IndexOf(text, cursor, StringComparison.Ordinal);
                    if (found >= 0)
                    {
                        string part = all.Substring(cursor, found + text.Length - cursor);
                        cursor = found + text.Length;
                        return part;
                    }
                    // The time left is recomputed on every pass, because any append wakes the
                    // waiter. The loop does not check closed, so after a close it waits out the
                    // full timeout.
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("not received: " + text + "\nreceived: " + all.Substring(cursor));
                    // Wait releases the lock while it sleeps, which lets ReadLoop append.
                    Monitor.Wait(received, left);
                }
            }
        }

        /// <summary>Waits for the next count bytes after what earlier calls took.</summary>
        public byte[] ReadBytes(int count, int timeoutMs = 10000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (received)
            {
                // Each char stands for one byte, so this waits until at least count unconsumed
                // bytes have arrived.
                while (received.Length - cursor < count)
                {
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException(count + " bytes not received");
                    Monitor.Wait(received, left);
                }
                byte[] part = Bytes.GetBytes(received.ToString(cursor, count));
                cursor += count;
                return part;
            }
        }

        /// <summary>Waits until the other side closes the connection.</summary>
        public void WaitClosed(int timeoutMs = 10000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (received)
            {
                while (!closed)
                {
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("connection still open");
                    Monitor.Wait(received, left);
                }
            }
        }

        public void Dispose()
        {
            // Closing the socket makes the pending Receive on the reader thread fail. The catch
            // blocks absorb that, and closed is then set.
            if (connection != null)
                connection.Close();
            listener.Stop();
        }
    }
}
