/*
 * Drives JabberClient against a local TcpPeer that plays the XMPP server by hand. It also runs one
 * login against a Prosody server and tests XmlStreamParser on its own. Every client event is
 * recorded as text in one shared queue, which tests poll with Waiter. LoggedIn walks the peer
 * through the post-SASL exchange so later tests can start from a logged-in client with a two-buddy
 * roster. Each peer step waits for the client's stanza before replying, so the order of Send and
 * WaitFor calls follows the order of the protocol.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Xml;
using jabber.protocol;
using Synoren.IM.Jabber;
using Xunit;

namespace Synoren.Tests
{
    public class JabberTests
    {
        /// <summary>
        /// The stream header the peer sends before each of its first replies. Its default namespace
        /// of jabber:client is what parsed stanzas inherit.
        /// </summary>
        const string ServerHeader = "<?xml version='1.0'?><stream:stream xmlns:stream='http://etherx.jabber.org/streams' xmlns='jabber:client' from='localhost' id='s1'>";

        /// <summary>
        /// A concurrent queue, because the handlers may be raised on the client's own threads while
        /// the test thread reads.
        /// </summary>
        readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        JabberClient NewClient(int port)
        {
            JabberClient client = new JabberClient();
            client.Account = "me@localhost";
            client.Password = "secret";
            client.Server = "localhost";
            client.ConnectServer = "127.0.0.1";
            client.ServerPort = port;
            // PLAIN lets the peer answer with success at once, with no challenge round.
            client.ClientAuthMetod = JabberAuthMethod.jamPlain;
            client.OnLog += (s, text) => events.Enqueue("log " + text);
            client.OnError += (s, text) => events.Enqueue("error " + text);
            client.OnLogin += (s, e) => events.Enqueue("login");
            client.OnLogout += (s, e) => events.Enqueue("logout");
            client.OnReceiveBuddyList += (s, e) => events.Enqueue("buddylist");
            client.OnBuddyStatusChanged += (s, buddy) => events.Enqueue("status " + buddy);
            client.OnAddBuddy += (s, buddy) => events.Enqueue("add " + buddy);
            client.OnDeleteBuddy += (s, buddy) => events.Enqueue("delete " + buddy);
            client.OnStatusChanged += (s, e) => events.Enqueue("own status");
            client.OnMessage += (s, buddy, text) => events.Enqueue("message " + buddy);
            return client;
        }

        void WaitEvent(string name)
        {
            Waiter.Until(() => events.Contains(name), name);
        }

        /// <summary>
        /// The peer plays the server from the SASL success on: stream restart, bind, session and
        /// the roster, after which the client is logged in.
        /// </summary>
        JabberClient LoggedIn(TcpPeer peer)
        {
            JabberClient client = NewClient(peer.Port);
            // The client connects during Login, so the peer accepts only after Login has been
            // called.
            client.Login();
            peer.Accept();
            // This waits for the end of the client's stream header; the client's auth request is
            // not matched.
            peer.WaitFor("xmlns='jabber:client'>");
            peer.Send(ServerHeader + "<success xmlns='urn:ietf:params:xml:ns:xmpp-sasl'/>");
            // After success the client restarts the stream and sends a fresh header.
            peer.WaitFor("xmlns='jabber:client'>");
            peer.Send(ServerHeader + "<stream:features><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'/></stream:features>");
            // The bind request carries the resource OSChat. The reply below echoes it in the full
            // JID with id 1.
            peer.WaitFor("<resource>OSChat</resource></bind></iq>");
            peer.Send("<iq type='result' id='1'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><jid>me@localhost/OSChat</jid></bind></iq>");
            // Session and roster requests follow the bind. The roster reply below uses id 3.
            peer.WaitFor("<session xmlns='urn:ietf:params:xml:ns:xmpp-session'/></iq>");
            peer.WaitFor("<query xmlns='jabber:iq:roster'/></iq>");
            // bob has subscription both and a group; carol has subscription none and no group.
            peer.Send("<iq type='result' id='3'><query xmlns='jabber:iq:roster'>" +
                      "<item jid='bob@localhost' subscription='both'><group>Friends</group></item>" +
                      "<item jid='carol@localhost' subscription='none'/></query></iq>");
            // The client announces itself with show chat once the roster is in.
            peer.WaitFor("<show>chat</show>");
            WaitEvent("login");
            // The presence goes out before the setter stores the status and raises its event.
            WaitEvent("own status");
            // The status getter already reports online by the time the own-status event has been
            // seen.
            Assert.Equal(JabberStatus.jsOnline, client.Status);
            return client;
        }

        [Fact]
        public void LoginAgainstProsodyEndsInLicenceRefusal()
        {
            using (ProsodyServer prosody = new ProsodyServer())
            {
                JabberClient client = NewClient(prosody.Port);
                client.Login();
                // The test only waits for the first error event, then checks that PLAIN was logged
                // among the offered mechanisms and that the client is not logged in.
                Waiter.Until(() => events.Any(e => e.StartsWith("error ")), "OnError");
                Assert.Contains(events, e => e.StartsWith("log Mechanisms: ") && e.Contains("PLAIN"));
                Assert.False(client.Logined);
                // Logout is called even though the login never completed.
                client.Logout();
            }
        }

        [Fact]
        public void DigestChallengeWithRealmFirstIsAnswered()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = NewClient(peer.Port);
                client.ClientAuthMetod = JabberAuthMethod.jamMD5;
                client.Login();
                peer.Accept();
                peer.WaitFor("xmlns='jabber:client'>");
                // The challenge decodes to the text realm="localhost",nonce="abc", with realm
                // placed before nonce.
                string digest = Convert.ToBase64String(Encoding.UTF8.GetBytes("realm=\"localhost\",nonce=\"abc\""));
                peer.Send(ServerHeader + "<challenge xmlns='urn:ietf:params:xml:ns:xmpp-sasl'>" + digest + "</challenge>");
                // The licence service that computes the answer refuses; the answer still goes out.
                peer.WaitFor("<response xmlns=\"urn:ietf:params:xml:ns:xmpp-sasl\"></response>");
                Assert.Contains(events, e => e.StartsWith("error "));
            }
        }

        [Fact]
        public void LoginRaisesOnLoginWithTheRoster()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = LoggedIn(peer);
                Assert.True(client.Logined);
                Assert.Contains("buddylist", events);
                Assert.Equal(2, client.BuddyList.Count);
                // Subscription both makes Subscribe true; subscription none leaves it false.
                Assert.True(((JabberBuddy)client.BuddyList["bob@localhost"]).Subscribe);
                Assert.False(((JabberBuddy)client.BuddyList["carol@localhost"]).Subscribe);
                Assert.Equal("Friends", ((JabberBuddy)client.BuddyList["bob@localhost"]).Group);
                Assert.True(client.GroupList.ContainsKey("Friends"));
            }
        }

        [Fact]
        public void PresenceChangesBuddyStatus()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = LoggedIn(peer);
                JabberBuddy bob = (JabberBuddy)client.BuddyList["bob@localhost"];

                peer.Send("<presence from='bob@localhost/home'/>");
                // A presence with no priority and no show still counts as online.
                Waiter.Until(() => bob.Status == JabberStatus.jsOnline, "online without priority");
                peer.Send("<presence from='bob@localhost/home'><priority>1</priority><show>away</show><status>out+now</status></presence>");
                Waiter.Until(() => bob.Status == JabberStatus.jsAway, "away");
                // The status text "out+now" comes out with the '+' turned into a space.
                Assert.Equal("out now", bob.StatusMessage);
                peer.Send("<presence from='bob@localhost/home' type='unavailable'/>");
                Waiter.Until(() => bob.Status == JabberStatus.jsOffline, "offline");
                // Online, away and offline each raise one status event for bob.
                Waiter.Until(() => events.Count(e => e == "status bob@localhost") == 3, "three status events");

                // A stranger's presence changes nothing.
                peer.Send("<presence from='zed@localhost/x'><priority>1</priority></presence>");
                peer.Send("<presence from='bob@localhost/home' type='subscribed'/>");
                // Stanzas are handled in order, so once bob's subscribed has taken effect, zed's
                // earlier presence has been handled too. That makes the check below meaningful.
                Waiter.Until(() => bob.Subscribe, "subscribed");
                Assert.False(client.BuddyList.ContainsKey("zed@localhost"));
            }
        }

        [Fact]
        public void SubscribeRequestIsAnsweredAsTheHandlerChooses()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = LoggedIn(peer);
                client.OnBuddyAddYouRequest += (object s, string buddy, ref bool accept) =>
                {
                    events.Enqueue("request " + buddy);
                    // Only JIDs starting with "friend" are accepted.
                    accept = buddy.StartsWith("friend");
                };

                peer.Send("<presence from='friend@localhost/x' type='subscribe'/>");
                // An accepted request is answered with subscribed, followed by the client's own
                // subscribe to that JID.
                Assert.Contains("to='friend@localhost' type='subscribed' />", peer.WaitFor("<presence xmlns='jabber:client' to='friend@localhost' type='subscribe' />"));
                peer.Send("<presence from='spam@localhost' type='subscribe'/>");
                // A refused request gets unsubscribed.
                peer.WaitFor("<presence xmlns='jabber:client' to='spam@localhost' type='unsubscribed' />");
                Assert.Contains("request friend@localhost", events);
                Assert.Contains("request spam@localhost", events);
            }
        }

        [Fact]
        public void RosterPushesAddAndRemoveBuddies()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = LoggedIn(peer);
                // A character split across two reads arrives whole.
                byte[] push = Encoding.UTF8.GetBytes("<iq type='set' id='p1'><query xmlns='jabber:iq:roster'><item jid='dave@localhost' subscription='to'><group>Fr\u00e9unde</group></item></query></iq>");
                // In UTF-8, é is 0xC3 then 0xA9. Splitting just after 0xC3 leaves half a character
                // at the end of the first send.
                int split = Array.IndexOf(push, (byte)0xC3) + 1;
                peer.Send(push.Take(split).ToArray());
                // The pause makes it likely the two halves arrive as separate reads.
                System.Threading.Thread.Sleep(200);
                peer.Send(push.Skip(split).ToArray());
                WaitEvent("add dave@localhost");
                Assert.Equal("Fr\u00e9unde", ((JabberBuddy)client.BuddyList["dave@localhost"]).Group);

                // Subscription remove in a roster push deletes the buddy and raises OnDeleteBuddy.
                peer.Send("<iq type='set' id='p2'><query xmlns='jabber:iq:roster'><item jid='bob@localhost' subscription='remove'/></query></iq>");
                WaitEvent("delete bob@localhost");
                Assert.False(client.BuddyList.ContainsKey("bob@localhost"));

                // An iq of type error becomes an OnError text starting with "Error: " and holding
                // the condition name.
                peer.Send("<iq type='error' id='p3'><error type='cancel'><item-not-found/></error></iq>");
                Waiter.Until(() => events.Any(e => e.StartsWith("error Error: ") && e.Contains("item-not-found")), "iq error");
            }
        }

        [Fact]
        public void BuddyAndStatusCallsWriteTheirStanzas()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = LoggedIn(peer);
                client.AddBuddy("dave@localhost");
                // AddBuddy sends subscribe, then subscribed, then a roster set with the new item.
                Assert.Contains("<presence xmlns='jabber:client' to='dave@localhost' type='subscribe'/><presence xmlns='jabber:client' to='dave@localhost' type='subscribed' />",
                    peer.WaitFor("<item jid='dave@localhost'/></query></iq>"));
                client.DeleteBuddy("dave@localhost");
                Assert.Contains("<iq type='set' id='roster_remove'><query xmlns='jabber:iq:roster'>", peer.WaitFor("<item jid='dave@localhost' subscription='remove'/></query></iq>"));

                client.Status = JabberStatus.jsAway;
                peer.WaitFor("<presence xmlns='jabber:client'><show>away</show></presence>");
                // The message is set first; it is sent with the status changes that follow.
                client.StatusMessage = "in a call";
                client.Status = JabberStatus.jsCustom;
                // jsCustom goes out as show dnd, with the spaces of the message written as '+'.
                peer.WaitFor("<show>dnd</show><status>in+a+call</status></presence>");
                client.Status = JabberStatus.jsInvisible;
                peer.WaitFor("<presence xmlns='jabber:client' type='invisible'/>");
                client.Status = JabberStatus.jsOnline;
                // Online goes out as show chat and keeps the status message set earlier.
                peer.WaitFor("<show>chat</show><status>in+a+call</status></presence>");
                // One own-status event comes from login and one from each of the four Status sets
                // above.
                Assert.Equal(5, events.Count(e => e == "own status"));

                client.Status = JabberStatus.jsOffline;
                // Setting Offline closes the connection rather than sending a presence.
                peer.WaitClosed();
            }
        }

        [Fact]
        public void MessagesReachTheTrialLimit()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = LoggedIn(peer);
                // The trial limit cannot read its hidden limit and throws, so a roster buddy's text
                // is never raised unmarked; the stream goes on with the next stanza.
                peer.Send("<message from='bob@localhost/home' type='chat'><body>hello</body></message>");
                // The pause and the later status event show that the message was handled before
                // the presence.
                System.Threading.Thread.Sleep(200);
                peer.Send("<presence from='bob@localhost/home'><priority>1</priority></presence>");
                WaitEvent("status bob@localhost");
                Assert.DoesNotContain(events, e => e.StartsWith("message "));

                // Sending to a roster buddy runs into the same trial limit and throws.
                Assert.ThrowsAny<Exception>(() => client.SendMessage("bob@localhost", "hi"));
                // A stranger gets nothing, with no limit to reach.
                client.SendMessage("zed@localhost", "hi");
            }
        }

        [Fact]
        public void LogoutClearsListsAndRaisesOnLogout()
        {
            using (TcpPeer peer = new TcpPeer())
            {
                JabberClient client = LoggedIn(peer);
                client.Logout();
                Assert.False(client.Logined);
                // Logout empties both lists and resets the status to offline.
                Assert.Empty(client.BuddyList);
                Assert.Empty(client.GroupList);
                Assert.Equal(JabberStatus.jsOffline, client.Status);
                Assert.Contains("logout", events);
            }
        }

        [Fact]
        public void ParserHandlesSplitReadsAndStreamRestart()
        {
            XmlStreamParser parser = new XmlStreamParser();
            ConcurrentQueue<XmlElement> elements = new ConcurrentQueue<XmlElement>();
            parser.OnXmlFromBot += (s, el) => elements.Enqueue(el);

            byte[] first = Encoding.UTF8.GetBytes(ServerHeader +
                "<stream:features><mechanisms xmlns='urn:ietf:params:xml:ns:xmpp-sasl'><mechanism>PLAIN</mechanism></mechanisms></stream:features>" +
                "<message from='a' title='x>y'><body>caf\u00e9 <![CDATA[<b>]]></body></message>");
            // Feeding one byte per call splits every token, and the two bytes of é, across calls.
            foreach (byte b in first)
                parser.Parse(new[] { b });
            // The leading space, the success element, and a second stream header (the restart) all
            // arrive in a single call.
            parser.Parse(Encoding.UTF8.GetBytes(" <success xmlns='urn:ietf:params:xml:ns:xmpp-sasl'/>" + ServerHeader + "<iq type='result' id='1'/><iq type='result' id='2'/>"));

            XmlElement[] got = elements.ToArray();
            // The title attribute holds a '>' inside quotes and the body holds CDATA with markup.
            // The message still comes out as one element, so neither ends a token early.
            Assert.Equal(new[] { "stream:features", "message", "success", "iq", "iq" }, got.Select(e => e.Name).ToArray());
            Assert.Equal("PLAIN", got[0].InnerText);
            // The message has no xmlns of its own and takes jabber:client from the stored stream
            // header.
            Assert.Equal("jabber:client", got[1].NamespaceURI);
            Assert.Equal("caf\u00e9 <b>", got[1].InnerText);
            // Both iq elements from one read are raised in order.
            Assert.Equal("2", got[4].GetAttribute("id"));
        }
    }
}
