/*
 * Runs a prosody XMPP server as a child process for one test and stops it on Dispose. The
 * constructor takes a free port and writes a config and data folder under a unique temp directory.
 * It then starts prosody with that config and blocks until the port accepts connections. Dispose
 * kills the process if it still runs, waits for it, and deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Synoren.Tests
{
    /// <summary>
    /// A private prosody on 127.0.0.1 for one test: own config, port, data folder and pid file;
    /// no TLS, since the client has none.
    /// </summary>
    sealed class ProsodyServer : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps servers started at the same time from sharing config,
        /// data, log or pid files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "prosody-" + Guid.NewGuid().ToString("N"));
        readonly Process process;
        public readonly int Port;

        public ProsodyServer()
        {
            Port = TcpPeer.FreePort();

            Directory.CreateDirectory(Path.Combine(folder, "data"));
            string config = Path.Combine(folder, "prosody.cfg.lua");
            // Only the localhost virtual host listens, for client connections on Port, with every
            // other port list empty. Plain authentication is allowed without encryption so a
            // client can sign in without TLS.
            File.WriteAllText(config,
                "pidfile = \"" + folder + "/prosody.pid\"\n" +
                "data_path = \"" + folder + "/data\"\n" +
                "run_as_root = true\n" +
                "log = { info = \"" + folder + "/prosody.log\" }\n" +
                "interfaces = { \"127.0.0.1\" }\n" +
                "c2s_ports = { " + Port + " }\n" +
                "s2s_ports = { }\ncomponent_ports = { }\nhttp_ports = { }\nhttps_ports = { }\n" +
                "c2s_require_encryption = false\n" +
                "allow_unencrypted_plain_auth = true\n" +
                "authentication = \"internal_plain\"\n" +
                "modules_enabled = { \"roster\"; \"saslauth\"; \"disco\"; \"ping\"; \"posix\" }\n" +
                "modules_disabled = { \"s2s\"; \"tls\" }\n" +
                "VirtualHost \"localhost\"\n");
            process = Process.Start(new ProcessStartInfo("prosody", "--config " + config + " -F")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Blocks until a connection to Port succeeds, so tests start only once prosody is
            // accepting clients.
            Waiter.Until(Listening, "prosody on port " + Port);
        }

        /// <summary>
        /// Connects and closes at once; a refused connection counts as not yet listening.
        /// </summary>
        bool Listening()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            // Waits up to five seconds for the process to end before its folder is deleted.
            process.WaitForExit(5000);
            Directory.Delete(folder, true);
        }
    }
}
