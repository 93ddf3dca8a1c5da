/*
 * Tests YahooClient against two local peers: an HttpPeer that answers the capacity request with a
 * loopback server address, and a TcpPeer that plays the chat server. LocalYahooClient points the
 * client at the TcpPeer's port. ReadFrame splits each binary frame the peer receives into service,
 * status, session and payload. The job test logs in, accepts the connection and reads the first
 * frame to learn the session id. It then sets Logined by hand so later calls write frames, and
 * checks each frame's header. Error and status events land in a shared queue that the assertions
 * inspect.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;
using Synoren.IM.Yahoo;
using Xunit;

namespace Synoren.Tests
{
    public class YahooTests
    {
        /// <summary>Puts the client's connection on a test's own port.</summary>
        class LocalYahooClient : YahooClient
        {
            public LocalYahooClient(int port)
            {
                // The host comes from the capacity page, and this port replaces the client's
                // default one.
                IMServerPort = port;
            }
        }

        /// <summary>A frame's header fields and payload, as the peer receives it.</summary>
        class Frame
        {
            public int Service, Status, Session;
            public string Payload;
        }

        /// <summary>
        /// Filled by the handlers that NewClient attaches. xUnit builds a new instance for each
        /// fact, so counts start at zero.
        /// </summary>
        readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        static Frame ReadFrame(TcpPeer peer)
        {
            // The magic is a hidden string; the stand-in gives no bytes for it, so the header is
            // version (2), length (4), service (2), status (4) and session id (4), big-endian.
            byte[] header = peer.ReadBytes(16);
            // Folds the bytes big-endian. For example, 0x00 0x4C at offset 6 gives ((0 << 8) |
            // 0x00) << 8 | 0x4C = 76.
            Func<int, int, int> number = (at, size) => header.Skip(at).Take(size).Aggregate(0, (n, b) => (n << 8) | b);
            // The first two-byte field must be 16, so a read that has slipped out of step fails
            // here.
            Assert.Equal(16, number(0, 2));
            return new Frame
            {
                Service = number(6, 2),
                Status = number(8, 4),
                Session = number(12, 4),
                Payload = Encoding.UTF8.GetString(peer.ReadBytes(number(2, 4))),
            };
        }

        static HttpPeer CapacityPage()
        {
            HttpPeer capacity = new HttpPeer((context, body) => context.Request.Url.AbsolutePath == "/capacity" ? "COLO_CAPACITY=1\r\nCS_IP_ADDRESS=127.0.0.1\r\n" : null);
            capacity.Route("http://vcs1.msg.yahoo.com");
            return capacity;
        }

        YahooClient NewClient(int port)
        {
            YahooClient client = new LocalYahooClient(port);
            client.Account = "me";
            client.Password = "secret";
            client.OnError += (s, text) => events.Enqueue("error " + text);
            client.OnStatusChanged += (s, e) => events.Enqueue("own status");
            return client;
        }

        [Fact]
        public void LoginFollowsTheCapacityPageToItsServer()
        {
            using (HttpPeer capacity = CapacityPage())
            using (TcpPeer server = new TcpPeer())
            {
                YahooClient client = NewClient(server.Port);
                client.Login();
                // Accept is called after Login and waits for the client's connection.
                server.Accept();
                Frame hello = ReadFrame(server);
                Assert.Equal(76, hello.Service);
                // The first frame carries service 76 and a non-zero session id, which later frames
                // reuse.
                Assert.NotEqual(0, hello.Session);
                // The server's frames start with the hidden magic, so login goes no further.
                Assert.False(client.Logined);
                client.Logout();
            }
        }

        [Fact]
        public void LoginFailuresAreReported()
        {
            using (HttpPeer capacity = CapacityPage())
            {
                int closedPort = TcpPeer.FreePort();
                NewClient(closedPort).Login();
                // Nothing listens on that port, so the connection fails. Polling allows OnError to
                // be raised after Login has returned.
                Waiter.Until(() => events.Any(e => e.StartsWith("error ")), "OnError for a server that is down");
            }
            // A peer that answers nothing is routed and then disposed before the next Login.
            using (HttpPeer down = new HttpPeer((context, body) => null))
            {
                down.Route("http://vcs1.msg.yahoo.com");
            }
            // With no capacity peer, Login throws WebException itself rather than reporting
            // through OnError.
            Assert.Throws<WebException>(() => NewClient(1).Login());
        }

        [Fact]
        public void JobsWriteFramesWithServiceStatusAndSession()
        {
            using (HttpPeer capacity = CapacityPage())
            using (TcpPeer server = new TcpPeer())
            {
                YahooClient client = NewClient(server.Port);
                client.Login();
                server.Accept();
                int session = ReadFrame(server).Session;
                // Set by hand so that jobs write frames even though the login exchange does not
                // complete here.
                client.Logined = true;

                client.SendKeepAlive();
                Frame frame = ReadFrame(server);
                // A keep-alive is service 18 with status 0 and the same session id.
                Assert.Equal(new[] { 18, 0, session }, new[] { frame.Service, frame.Status, frame.Session });

                client.SendTypingMessage("bob");
                frame = ReadFrame(server);
                // A typing notice is service 75 with status 22 and names the recipient.
                Assert.Equal(new[] { 75, 22, session }, new[] { frame.Service, frame.Status, frame.Session });
                Assert.Contains("bob", frame.Payload);

                client.ChangeStatus(2, "busy now");
                frame = ReadFrame(server);
                Assert.Equal(new[] { 198, 0, session }, new[] { frame.Service, frame.Status, frame.Session });
                Assert.Contains("busy now", frame.Payload);
                // ChangeStatus also updates the client's own Status.
                Assert.Equal(2, client.Status);

                client.ChangeStatus(12, "");
                // Status 12 with empty text produces a frame with service 197.
                Assert.Equal(197, ReadFrame(server).Service);
                client.ChangeStatus(0, "back");
                Frame leave = ReadFrame(server);
                Assert.Equal(197, leave.Service);
                frame = ReadFrame(server);
                Assert.Equal(198, frame.Service);
                // Returning to status 0 writes a 197 frame and then a 198 frame whose payload does
                // not repeat the 197 one.
                Assert.DoesNotContain(leave.Payload, frame.Payload);
                // The three ChangeStatus calls together raise three own-status events.
                Assert.Equal(3, events.Count(e => e == "own status"));

                client.AddBuddy("Friends", "bob", "please add me");
                frame = ReadFrame(server);
                Assert.Equal(new[] { 131, 0, session }, new[] { frame.Service, frame.Status, frame.Session });
                Assert.Contains("Friends", frame.Payload);
                Assert.Contains("please add me", frame.Payload);

                YahooBuddy bob = new YahooBuddy();
                bob.Account = "bob";
                bob.Group = "Friends";
                client.DeleteBuddy(bob);
                frame = ReadFrame(server);
                // Deleting takes a YahooBuddy whose account and group are set, and writes service
                // 132.
                Assert.Equal(new[] { 132, 0, session }, new[] { frame.Service, frame.Status, frame.Session });

                // Text goes through the trial limit, which stays in force: no frame is written.
                Assert.ThrowsAny<Exception>(() => client.sendMessageInline("bob", "hello"));
                client.SendKeepAlive();
                // Reading service 18 next shows the stream is still aligned after the failed send.
                Assert.Equal(18, ReadFrame(server).Service);
            }
        }
    }
}
