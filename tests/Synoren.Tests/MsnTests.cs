/*
 * Runs the MSN client against local TCP and HTTP peers that play the notification, switchboard and
 * contacts servers, and checks the lines it writes and the events it raises. The client handles
 * server lines on its own thread. Watch therefore turns every event into a short string in a queue
 * that WaitEvent and Waiter.Until poll. Connected is the usual start: it logs in against a fresh
 * peer, waits for the version line, and sets the signed-in flag and one buddy by hand. The packet
 * reader and the MIME value parser are also checked directly on byte and string input.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Synoren.IM.MSN;
using Xunit;

namespace Synoren.Tests
{
    public class MsnTests
    {
        /// <summary>Points the client at a test's own notification server.</summary>
        class LocalMSNClient : MSNClient
        {
            /// <summary>
            /// Only host and port are changed; the base constructor runs first, so these
            /// assignments replace whatever server it set.
            /// </summary>
            public LocalMSNClient(int port)
            {
                IMServer = "127.0.0.1";
                IMServerPort = port;
            }
        }

        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so each test starts with
        /// an empty queue.
        /// </summary>
        readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        MSNClient Watch(MSNClient client)
        {
            client.Account = "me@example.com";
            client.Password = "secret";
            client.OnError += (s, text) => events.Enqueue("error " + text);
            client.OnLogout += (s, e) => events.Enqueue("logout");
            client.OnStatusChanged += (s, e) => events.Enqueue("own status");
            client.OnBuddyStatusChanged += (s, buddy) => events.Enqueue("status " + buddy);
            client.OnChatSessionStart += (s, session) => events.Enqueue("chat start " + session.ChatPartner);
            client.OnChatSessionStop += (s, session) => events.Enqueue("chat stop");
            client.OnChatSessionBuddyEnter += (s, session, buddy) => events.Enqueue("enter " + buddy);
            client.OnChatSessionBuddyLeave += (s, session, buddy) => events.Enqueue("leave " + buddy);
            client.OnChatSessionBuddyTyping += (s, session, buddy) => events.Enqueue("typing " + buddy);
            return client;
        }

        /// <summary>
        /// Matches a whole entry, not a prefix, so "logout" is found only once exactly that string
        /// has been queued.
        /// </summary>
        void WaitEvent(string name)
        {
            Waiter.Until(() => events.Contains(name), name);
        }

        /// <summary>
        /// Connects the client to the peer and marks it logged in, as the licence-gated login
        /// would; bob@example.com is on its buddy list.
        /// </summary>
        MSNClient Connected(TcpPeer notification)
        {
            MSNClient client = Watch(new LocalMSNClient(notification.Port));
            client.Login();
            // Login connects in the background, so the peer accepts after it; the client's first
            // line must be version negotiation with transaction id 1.
            notification.Accept();
            notification.WaitFor("VER 1 MSNP18 CVR0\r\n");
            // The rest of the server handshake is never played, so the flag and the buddy entry
            // are set here directly; later tests look bob up by his email key.
            client.Logined = true;
            MSNBuddy bob = new MSNBuddy();
            bob.Email = "bob@example.com";
            client.BuddyList.Add(bob.Email, bob);
            return client;
        }

        [Fact]
        public void LoginToTheFixedHostFailsWithItsException()
        {
            // With no local override the client targets its own server, and the test expects the
            // failed connection to surface from Login itself while the flag stays false.
            MSNClient client = Watch(new MSNClient());
            Assert.ThrowsAny<SocketException>(() => client.Login());
            Assert.False(client.Logined);
        }

        [Fact]
        public void LoginChecksAccountAndPasswordFirst()
        {
            // Assert.Throws needs the exact type Exception, so a SocketException here would fail
            // the test. This shows the account check (needs "@") and then the password check (must
            // not be empty) both reject before any connection is tried.
            MSNClient client = new MSNClient();
            client.Account = "no-at-sign";
            client.Password = "secret";
            Assert.Contains("Windows Live ID", Assert.Throws<Exception>(() => client.Login()).Message);
            client.Account = "me@example.com";
            client.Password = "";
            Assert.Contains("psssword", Assert.Throws<Exception>(() => client.Login()).Message);
        }

        [Fact]
        public void UnreachableServerIsReportedThroughOnError()
        {
            // Nothing listens on a free port, so the connect fails; unlike the fixed-host case,
            // the failure arrives later through OnError instead of being thrown by Login.
            int closedPort = TcpPeer.FreePort();
            MSNClient client = Watch(new LocalMSNClient(closedPort));
            client.Login();
            Waiter.Until(() => events.Any(e => e.StartsWith("error ")), "OnError");
            Assert.False(client.Logined);
        }

        [Fact]
        public void PresenceLinesChangeTheBuddyList()
        {
            using (TcpPeer notification = new TcpPeer())
            {
                MSNClient client = Connected(notification);
                MSNBuddy bob = (MSNBuddy)client.BuddyList["bob@example.com"];

                // ILN has a transaction id before the status and NLN does not, so the status and
                // email are found at different positions per command. The nickname is URL-decoded,
                // so %20 becomes a space.
                notification.Send("ILN 7 BSY 1:bob@example.com Bob%20B 0\r\n");
                Waiter.Until(() => bob.Status == MSNStatus.msnBusy, "ILN");
                Assert.Equal("Bob B", bob.Nickname);
                notification.Send("NLN AWY 1:bob@example.com Bobby 0\r\n");
                Waiter.Until(() => bob.Status == MSNStatus.msnAway, "NLN");
                Assert.Equal("Bobby", bob.Nickname);
                notification.Send("FLN 1:bob@example.com\r\n");
                Waiter.Until(() => bob.Status == MSNStatus.msnAppearOffline, "FLN");
                // Each of ILN, NLN and FLN raises one status event for bob, so exactly three are
                // expected.
                Waiter.Until(() => events.Count(e => e == "status bob@example.com") == 3, "three status events");
            }
        }

        [Fact]
        public void PacketsSplitAcrossReadsAreFramed()
        {
            using (TcpPeer notification = new TcpPeer())
            {
                MSNClient client = Connected(notification);
                MSNBuddy bob = (MSNBuddy)client.BuddyList["bob@example.com"];
                string psm = "<Data><PSM>at%20work</PSM><CurrentMedia></CurrentMedia></Data>";
                // psm.Length counts characters, which equals the byte count here because the
                // payload is ASCII; the UBX header must state the byte length.
                byte[] all = Encoding.UTF8.GetBytes("NLN BSY 1:bob@example.com Bob 0\r\nUBX 1:bob@example.com " + psm.Length + "\r\n" + psm + "FLN 1:bob@example.com\r\n");
                // Chunks of 2, 10, 40, 30 and the rest start at offsets 0, 2, 12, 52 and 82. The
                // cuts fall inside a command word, a header line and the XML payload, so the
                // client must hold partial data until a line ends or a stated payload length is
                // met.
                foreach (int[] part in new[] { new[] { 0, 2 }, new[] { 2, 10 }, new[] { 12, 40 }, new[] { 52, 30 }, new[] { 82, all.Length - 82 } })
                {
                    notification.Send(all.Skip(part[0]).Take(part[1]).ToArray());
                    // The pause makes it likely that each chunk reaches the client as its own read
                    // instead of being merged by TCP.
                    System.Threading.Thread.Sleep(100);
                }
                Waiter.Until(() => bob.Status == MSNStatus.msnAppearOffline, "FLN after the payload");
                Assert.Equal("at work", bob.PersonalMessage);
                // Counted only after FLN, the last line, has been handled, so every earlier line
                // has had its effect.
                Assert.Equal(4, events.Count(e => e == "status bob@example.com"));
            }
        }

        [Fact]
        public void PacketReaderWaitsForWholePayload()
        {
            DefaultPacketReader reader = new DefaultPacketReader();
            // PNG has no payload and ends at CRLF. MSG's last field, 5, is a payload length, and
            // only 2 of those bytes are present, so only PNG can be taken.
            reader.Read(new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("PNG\r\nMSG Hotmail Hotmail 5\r\nab"))));
            Assert.Equal("PNG\r\n", Encoding.UTF8.GetString(reader.ReadPacket()));
            Assert.False(reader.HasPacket);
            // This read completes MSG with "cde". QNG ends at its line even though its last field
            // is 5, while numeric reply 241 takes its last field as a payload length ("xy"). So
            // whether a length follows is decided per command.
            reader.Read(new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("cdeQNG 5\r\n241 3 2\r\nxy"))));
            Assert.Equal("MSG Hotmail Hotmail 5\r\nabcde", Encoding.UTF8.GetString(reader.ReadPacket()));
            Assert.Equal("QNG 5\r\n", Encoding.UTF8.GetString(reader.ReadPacket()));
            Assert.Equal("241 3 2\r\nxy", Encoding.UTF8.GetString(reader.ReadPacket()));
            Assert.False(reader.HasPacket);
            // With nothing buffered, ReadPacket returns null instead of throwing.
            Assert.Null(reader.ReadPacket());
        }

        [Fact]
        public void StatusSetterWritesChgAndTheEchoRaisesOnStatusChanged()
        {
            using (TcpPeer notification = new TcpPeer())
            {
                MSNClient client = Connected(notification);
                // The setter writes CHG with transaction 2, since VER used 1. The property then
                // follows the server's echo, IDL here, not the BSY that was asked for.
                client.Status = MSNStatus.msnBusy;
                notification.WaitFor("CHG 2 BSY 2147483680\r\n");
                notification.Send("CHG 2 IDL 2147483680\r\n");
                WaitEvent("own status");
                Assert.Equal(MSNStatus.msnIdle, client.Status);
            }
        }

        [Fact]
        public void KeepAliveAndLogoutCommandsWriteTheirLines()
        {
            using (TcpPeer notification = new TcpPeer())
            {
                MSNClient client = Connected(notification);
                client.SendKeepAlive();
                notification.WaitFor("PNG\r\n");
                client.LogoutAll();
                // The last header field of UUN is the body length, 4 for "gtfo", and OUT comes
                // straight after the body.
                notification.WaitFor("UUN 2 me@example.com 8 4\r\ngtfoOUT");
                WaitEvent("logout");
                Assert.Empty(client.BuddyList);
            }
            using (TcpPeer notification = new TcpPeer())
            {
                MSNClient client = Connected(notification);
                // With a machine id the UUN target becomes account;machine and the body length is
                // 14. Afterwards the client counts itself signed out.
                client.LogoutOtherMachine("{machine}");
                notification.WaitFor("UUN 2 me@example.com;{machine} 4 14\r\ngoawyplzthxbye");
                Assert.False(client.Logined);
            }
        }

        [Fact]
        public void AcceptedAddRequestSharesTheProfile()
        {
            ConcurrentQueue<string> actions = new ConcurrentQueue<string>();
            // The HTTP peer records each request's SOAPAction header; Route points the contacts
            // host at this peer.
            using (HttpPeer service = new HttpPeer((context, body) => { actions.Enqueue(context.Request.Headers["SOAPAction"]); return "<r/>"; }))
            using (TcpPeer notification = new TcpPeer())
            {
                service.Route("https://omega.contacts.msn.com");
                MSNClient client = Connected(notification);
                // The handler leaves accept as the client passed it in, and ShareProfile is still
                // sent, so that starting value means acceptance.
                client.OnBuddyAddYouRequest += (object s, string buddy, ref bool accept) => events.Enqueue("request " + buddy);
                string data = "<Data><PUID name='p1'/><sender-info Name='carol@example.com'/></Data>";
                // ADL's byte count covers the XML payload; the event gets the sender name and PUID
                // name joined with "-", as awaited below.
                notification.Send("ADL N " + data.Length + "\r\n" + data);
                WaitEvent("request carol@example.com-p1");
                Waiter.Until(() => actions.Contains("ShareProfile"), "ShareProfile request");
            }
        }

        [Fact]
        public void SwitchboardSessionRunsAgainstItsServer()
        {
            using (TcpPeer notification = new TcpPeer())
            using (TcpPeer switchboard = new TcpPeer())
            {
                MSNClient client = Connected(notification);
                TextMessage hello = new TextMessage();
                hello.Buddy = "bob@example.com";
                hello.Text = "hello";
                client.SendMessage(hello);

                // The queued message asks the server for a switchboard; its reply opens the session.
                // Its words are hidden strings; the transaction id after VER's is 2.
                notification.WaitFor("2");
                // The reply uses transaction 9, not the client's 2, yet the client still opens the
                // switchboard from the host, port and CKI cookie it carries.
                notification.Send("XFR 9 SB 127.0.0.1:" + switchboard.Port + " CKI cookie42\r\n");
                switchboard.Accept();
                // The switchboard login pairs the account with MachineId and presents the cookie,
                // and the session is stored under that cookie.
                switchboard.WaitFor("USR 1 me@example.com;" + client.MachineId + " cookie42\r\n");
                Waiter.Until(() => client.ChatSessions.ContainsKey("cookie42"), "the session in the table");
                MSNChatSession session = (MSNChatSession)client.ChatSessions["cookie42"];
                Assert.Equal("bob@example.com", session.ChatPartner);

                // USR OK lets the client CAL the buddy with transaction 2; JOI then raises both
                // chat start and buddy enter.
                switchboard.Send("USR 1 OK me@example.com Me\r\n");
                switchboard.WaitFor("CAL 2 bob@example.com\r\n");
                switchboard.Send("CAL 2 RINGING 11752013\r\nJOI bob@example.com Bob 0\r\n");
                WaitEvent("enter bob@example.com");
                Assert.Contains("chat start bob@example.com", events);

                string typing = "MIME-Version: 1.0\r\nContent-Type: text/x-msmsgscontrol\r\nTypingUser: bob@example.com\r\n\r\n\r\n";
                switchboard.Send("MSG bob@example.com Bob " + typing.Length + "\r\n" + typing);
                WaitEvent("typing bob@example.com");

                session.SendTypingMessage();
                // Outgoing messages use transaction 0 and ack type U. The next wait reads up to
                // the blank line that ends the MIME headers.
                switchboard.WaitFor("MSG 0 U ");
                string headers = switchboard.WaitFor("\r\n\r\n");
                Assert.Contains("Content-Type: text/x-msmsgscontrol\r\n", headers);
                Assert.Contains("TypingUser: me@example.com\r\n", headers);
                session.Invite("carol@example.com");
                string invite = switchboard.WaitFor("Invitation-Cookie: carol@example.com\r\n");
                // WaitFor can return earlier text, so the check starts at the invite's own MSG
                // line.
                invite = invite.Substring(invite.IndexOf("MSG "));
                int headEnd = invite.IndexOf("\r\n");
                // The header's fourth field must equal the characters after the header line. If it
                // reads 120, exactly 120 characters must follow, ending with the cookie line.
                Assert.Equal(invite.Length - headEnd - 2, int.Parse(invite.Substring(0, headEnd).Split(' ')[3]));

                // Once the buddy is in, the queued text goes out through the trial limit, which
                // stays in force and is reported.
                Waiter.Until(() => events.Any(e => e.StartsWith("error ")), "trial limit on the queued message", 5000);

                // BYE from the only buddy raises leave and marks the session RubbishSession. Stop
                // then raises chat stop and closes the switchboard socket, which WaitClosed
                // observes.
                switchboard.Send("BYE bob@example.com\r\n");
                WaitEvent("leave bob@example.com");
                Waiter.Until(() => session.RubbishSession, "the emptied session marked");
                session.Stop();
                WaitEvent("chat stop");
                switchboard.WaitClosed();
            }
        }

        [Fact]
        public void MimeValueTakesPositionalAndNamedAttributes()
        {
            // The implicit conversion splits on ";". The first part becomes Value and name=value
            // parts are looked up by name. Index 1 returns " flag" with its leading space kept,
            // while the named lookup gives "UTF-8" without one.
            MimeValue value = "text/plain; charset=UTF-8; flag";
            Assert.Equal("text/plain", value.Value);
            Assert.Equal("UTF-8", value["charset"]);
            Assert.Equal(" flag", value[1]);
        }
    }
}
