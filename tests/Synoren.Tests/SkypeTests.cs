/*
 * Runs the Skype client against a local HTTP peer that plays the web gateway, using trial licence
 * data that the licence check refuses. The first test follows the login requests up to that
 * refusal. The second feeds messages as though the account were signed on, then checks buddy list,
 * status and request handling and what the client sends back. Gateway holds queued messages for
 * the client's empty polls and records every other request as "method ssid cookies data" for
 * WaitRequest to find.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json.Linq;
using Synoren.IM.Skype;
using Xunit;

namespace Synoren.Tests
{
    public class SkypeTests
    {
        /// <summary>
        /// Plays the web gateway on a routed local port: cookies on the first page, a session id
        /// for rest_rpc, and the queued messages for the client's ack polls.
        /// </summary>
        sealed class Gateway : IDisposable
        {
            readonly HttpPeer http;
            /// <summary>
            /// toClient holds messages waiting for a poll; Requests holds what the client sent, in
            /// arrival order.
            /// </summary>
            readonly ConcurrentQueue<string> toClient = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

            public Gateway()
            {
                http = new HttpPeer(Answer);
                http.Route("https://imo.im");
            }

            /// <summary>
            /// A GET sets two cookies. A rest_rpc POST receives session ss1. A POST with an empty
            /// messages array is a poll and receives at most one queued message, or "{}" when none
            /// wait. Any other POST has each message recorded.
            /// </summary>
            string Answer(HttpListenerContext context, string body)
            {
                if (context.Request.HttpMethod == "GET")
                {
                    context.Response.AppendHeader("Set-Cookie", "xid=x1; path=/");
                    context.Response.AppendHeader("Set-Cookie", "iat=i1; path=/");
                    return "";
                }
                string method = HttpUtility.ParseQueryString(body)["method"];
                JObject data = JObject.Parse(HttpUtility.ParseQueryString(body)["data"]);
                if (method == "rest_rpc")
                    return "{\"method\": \"rest_rpc\", \"data\": {\"new_ssid\": \"ss1\"}}";
                JArray sent = (JArray)data["messages"];
                if (sent.Count == 0)
                {
                    string message;
                    return toClient.TryDequeue(out message)
                        ? "{\"method\":\"forward_to_client\",\"data\":{\"messages\":[" + message + "]}}"
                        : "{}";
                }
                foreach (JToken request in sent)
                    Requests.Enqueue(request["data"]["method"] + " " + data["ssid"] + " " + context.Request.Headers["Cookie"] + " " + request["data"]["data"]);
                return "{}";
            }

            public void Deliver(string type, string method, string edata, string extra = "")
            {
                // seq comes from the queue length at enqueue time: with two messages still
                // waiting, the next gets 3. extra is raw JSON placed before edata, so it must
                // begin with a comma.
                toClient.Enqueue("{\"seq\":" + (toClient.Count + 1) + ",\"data\":{\"type\":\"" + type + "\",\"method\":\"" + method + "\"" + extra + ",\"edata\":" + edata + "}}");
            }

            public string WaitRequest(string method)
            {
                string found = null;
                // The assignment inside the condition keeps the match so it can be returned; the
                // trailing space stops one method name from matching another that it prefixes.
                Waiter.Until(() => (found = Requests.FirstOrDefault(r => r.StartsWith(method + " "))) != null, "request " + method);
                return found;
            }

            public void Dispose()
            {
                http.Dispose();
            }
        }

        /// <summary>Carries licence data of the trial form, which the licence check refuses.</summary>
        class TrialSkypeClient : SkypeClient
        {
            public TrialSkypeClient()
            {
                LicenseUser = "x;trial;pass;127.0.0.1";
            }
        }

        readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        SkypeClient NewClient()
        {
            SkypeClient client = new TrialSkypeClient();
            client.Account = "me";
            client.Password = "secret";
            client.OnError += (s, text) => events.Enqueue("error " + text);
            client.OnLogin += (s, e) => events.Enqueue("login");
            client.OnReceiveBuddyList += (s, e) => events.Enqueue("buddylist");
            client.OnBuddyStatusChanged += (s, buddy) => events.Enqueue("status " + buddy);
            client.OnAddBuddy += (s, buddy) => events.Enqueue("add " + buddy);
            client.OnDeleteBuddy += (s, buddy) => events.Enqueue("delete " + buddy);
            client.OnStatusChanged += (s, e) => events.Enqueue("own status");
            // The handler answers through the ref action: "spam" is denied and anyone else
            // accepted, which leads to auth_deny and auth_add below.
            client.OnBuddyAddYouRequest += (object s, string buddy, string text, ref SkypeBuddyAddYouRequestAction action) =>
            {
                events.Enqueue("request " + buddy);
                action = buddy == "spam" ? SkypeBuddyAddYouRequestAction.Deny : SkypeBuddyAddYouRequestAction.Accept;
            };
            return client;
        }

        void WaitEvent(string name)
        {
            Waiter.Until(() => events.Contains(name), name);
        }

        [Fact]
        public void LoginGetsCookiesAndSessionThenTheLicenceRefuses()
        {
            using (Gateway gateway = new Gateway())
            {
                SkypeClient client = NewClient();
                try
                {
                    client.Login();
                    // The refusal comes after cookies and session are set: log_event carries ss1
                    // and both cookies, and set_remember_me is still sent, but account_login never
                    // is.
                    Waiter.Until(() => events.Any(e => e.StartsWith("error Error: Invalid license")), "licence refusal");
                    string logEvent = gateway.WaitRequest("log_event");
                    Assert.True(logEvent.Contains(" ss1 xid=x1; iat=i1 "), logEvent);
                    gateway.WaitRequest("set_remember_me");
                    Assert.DoesNotContain(gateway.Requests, r => r.StartsWith("account_login"));
                    Assert.False(client.Logined);
                }
                finally
                {
                    // Exit in finally stops the client even when an assertion fails.
                    client.Exit();
                }
            }
        }

        [Fact]
        public void GatewayMessagesDriveTheClient()
        {
            using (Gateway gateway = new Gateway())
            {
                SkypeClient client = NewClient();
                try
                {
                    client.Login();
                    Waiter.Until(() => events.Any(e => e.StartsWith("error Error:")), "licence refusal");

                    // Behind the licence check, the gateway plays a signed-on session.
                    gateway.Deliver("account", "account_state", "{\"alias\":\"Me\"}", ",\"response\":\"signed_on\"");
                    // account_state with signed_on raises login, takes the alias as Nickname and
                    // makes the client send set_status available.
                    WaitEvent("login");
                    Assert.Equal("Me", client.Nickname);
                    Assert.Contains("\"primitive\": \"available\"", gateway.WaitRequest("set_status"));

                    gateway.Deliver("blist", "buddy_added", "[{\"buid\":\"bob\",\"alias\":\"Bob\",\"primitive\":\"available\",\"group\":\"Friends\"},{\"buid\":\"carol\",\"alias\":\"Carol\",\"primitive\":\"offline\",\"group\":\"Work\"}]");
                    // The first buddy_added list fills buddies and two groups and raises
                    // buddylist, not an add event per buddy.
                    WaitEvent("buddylist");
                    Assert.Equal(2, client.BuddyList.Count);
                    Assert.Equal(2, client.GroupList.Count);
                    Assert.DoesNotContain("add bob", events);

                    gateway.Deliver("blist", "buddy_status", "[{\"buid\":\"bob\",\"alias\":\"Bobby\",\"primitive\":\"busy\"}]");
                    // busy maps to Busy, idle to Away, invisible to Invisible. Waiting for carol's
                    // event is enough because both entries come in one message.
                    WaitEvent("status bob");
                    Assert.Equal(SkypeStatus.Busy, ((SkypeBuddy)client.BuddyList["bob"]).Status);
                    gateway.Deliver("blist", "buddy_status", "[{\"buid\":\"bob\",\"alias\":\"Bobby\",\"primitive\":\"idle\"},{\"buid\":\"carol\",\"alias\":\"Carol\",\"primitive\":\"invisible\"}]");
                    WaitEvent("status carol");
                    Assert.Equal(SkypeStatus.Away, ((SkypeBuddy)client.BuddyList["bob"]).Status);
                    Assert.Equal(SkypeStatus.Invisible, ((SkypeBuddy)client.BuddyList["carol"]).Status);

                    gateway.Deliver("blist", "buddy_request", "{\"buid\":\"dave\",\"msg\":\"hi\"}");
                    gateway.WaitRequest("auth_add");
                    gateway.Deliver("blist", "buddy_request", "{\"buid\":\"spam\",\"msg\":\"buy\"}");
                    gateway.WaitRequest("auth_deny");

                    gateway.Deliver("blist", "buddy_removed", "{\"buid\":\"carol\"}");
                    // After the first list, buddy_removed raises delete and a later buddy_added
                    // raises add for each buddy.
                    WaitEvent("delete carol");
                    gateway.Deliver("blist", "buddy_added", "[{\"buid\":\"eve\",\"alias\":\"Eve\",\"primitive\":\"available\",\"group\":\"Friends\"}]");
                    WaitEvent("add eve");

                    // Each call sends its request, and the delete event is already queued by the
                    // time del_buddy reaches the gateway.
                    client.AddBuddy("Friends", "frank");
                    Assert.Contains("\"buid\": \"frank\"", gateway.WaitRequest("add_buddy"));
                    client.DeleteBuddy("bob");
                    Assert.Contains("\"buid\": \"bob\"", gateway.WaitRequest("del_buddy"));
                    Assert.Contains("delete bob", events);
                    client.Status = SkypeStatus.Invisible;
                    Waiter.Until(() => gateway.Requests.Any(r => r.StartsWith("set_status") && r.Contains("\"invisible\"")), "invisible status");

                    // Text both ways reaches the trial limit, which stays in force.
                    Assert.ThrowsAny<Exception>(() => client.SendMessage("eve", "hello"));
                    int errors = events.Count(e => e.StartsWith("error "));
                    gateway.Deliver("conv", "recv_im", "{\"buid\":\"eve\",\"msg\":\"hello\",\"index\":\"1\"}");
                    // Incoming text is refused too, reported as an error from its send_ack step,
                    // and no send_im ever reaches the gateway.
                    Waiter.Until(() => events.Count(e => e.StartsWith("error send_ack")) > 0, "trial limit on incoming text");
                    Assert.DoesNotContain(gateway.Requests, r => r.StartsWith("send_im"));
                }
                finally
                {
                    client.Exit();
                }
            }
        }
    }
}
