/*
 * Command-line demo that drives one of four IM clients through their common IMBase interface. The
 * switch builds the network-specific client and wraps its particular send call in a sendMessage
 * delegate. After that, every network shares the same setup: account, password, console handlers
 * for the base events, and an OnLogin handler that sends one greeting. The program logs in, gives
 * the session a fixed five seconds, logs out, and exits with 0. Bad arguments or an unknown
 * network exit with 2.
 */
using System;
using System.Threading;
using Synoren.IM;
using Synoren.IM.Jabber;
using Synoren.IM.MSN;
using Synoren.IM.Skype;
using Synoren.IM.Yahoo;

namespace Example
{
    /// <summary>
    /// Logs in to one network, prints the client's events, sends one message once logged in,
    /// waits a few seconds and logs out.
    /// Usage: Example jabber|msn|yahoo|skype account password buddy [server [port]]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: Example jabber|msn|yahoo|skype account password buddy [server [port]]");
                return 2;
            }
            string network = args[0], account = args[1], password = args[2], buddy = args[3];
            // An empty server and a port of 0 both mean "not given"; only the Jabber branch reads
            // them.
            string server = args.Length > 4 ? args[4] : "";
            int port = args.Length > 5 ? int.Parse(args[5]) : 0;

            IMBase client;
            Action sendMessage;
            switch (network)
            {
                case "jabber":
                    JabberClient jabber = new JabberClient();
                    jabber.Server = account.Substring(account.IndexOf('@') + 1);
                    jabber.ConnectServer = server == "" ? jabber.Server : server;
                    jabber.ServerPort = port == 0 ? 5222 : port;
                    // The handler only prints; it leaves accept as the client passed it in.
                    jabber.OnBuddyAddYouRequest += (object s, string who, ref bool accept) => Console.WriteLine("add request from " + who);
                    // Each branch captures its own typed client in sendMessage, because the send
                    // call differs by network. MSN, for instance, takes a TextMessage object
                    // instead of a buddy and a text.
                    sendMessage = () => jabber.SendMessage(buddy, "Hello from the example");
                    client = jabber;
                    break;
                case "msn":
                    MSNClient msn = new MSNClient();
                    msn.OnChatSessionStart += (s, session) => Console.WriteLine("chat with " + session.ChatPartner);
                    sendMessage = () =>
                    {
                        TextMessage message = new TextMessage();
                        message.Buddy = buddy;
                        message.Text = "Hello from the example";
                        msn.SendMessage(message);
                    };
                    client = msn;
                    break;
                case "yahoo":
                    YahooClient yahoo = new YahooClient();
                    sendMessage = () => yahoo.SendMessage(buddy, "Hello from the example");
                    client = yahoo;
                    break;
                case "skype":
                    SkypeClient skype = new SkypeClient();
                    sendMessage = () => skype.SendMessage(buddy, "Hello from the example");
                    client = skype;
                    break;
                default:
                    Console.WriteLine("unknown network: " + network);
                    return 2;
            }

            // These are set after the switch so that every network shares one code path from here
            // on.
            client.Account = account;
            client.Password = password;
            client.OnLog += (s, text) => Console.WriteLine("log: " + text);
            client.OnError += (s, text) => Console.WriteLine("error: " + text);
            client.OnReceiveBuddyList += (s, e) => Console.WriteLine("buddy list: " + client.BuddyList.Count + " buddies");
            client.OnMessage += (s, who, text) => Console.WriteLine("message from " + who + ": " + text);
            client.OnBuddyStatusChanged += (s, who) => Console.WriteLine("status changed: " + who);
            // The greeting is sent from inside OnLogin, so it only goes out once the client
            // reports it is logged in. A failed send is caught here and just printed.
            client.OnLogin += (s, e) =>
            {
                Console.WriteLine("logged in");
                try
                {
                    sendMessage();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("send failed: " + ex.Message);
                }
            };

            try
            {
                // Login may return before OnLogin fires. The sleep below is all the time the
                // session gets to log in and send.
                client.Login();
            }
            catch (Exception ex)
            {
                Console.WriteLine("login failed: " + ex.Message);
            }
            Thread.Sleep(5000);
            // Logout runs even when Login threw.
            client.Logout();
            Console.WriteLine("logged out");
            if (client is SkypeClient)
            {
                // Its two threads are foreground threads that only Exit stops.
                ((SkypeClient)client).Exit();
            }
            // The exit code is 0 even if the login failed; only argument errors return 2.
            return 0;
        }
    }
}
