using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Synoren.Tests
{
    /// <summary>
    /// A test's own HTTP server on 127.0.0.1, and the route that sends a product's fixed host to
    /// it (WebRequest.RegisterPrefix), so no product code changes.
    /// </summary>
    sealed class HttpPeer : IDisposable, IWebRequestCreate
    {
        static readonly ConcurrentDictionary<string, HttpPeer> routes = new ConcurrentDictionary<string, HttpPeer>();
        readonly HttpListener listener = new HttpListener();
        readonly Func<HttpListenerContext, string, string> answer;
        public readonly string BaseUrl;

        /// <summary>answer gets each request with its body, may set headers, and returns the reply body.</summary>
        public HttpPeer(Func<HttpListenerContext, string, string> answer)
        {
            this.answer = answer;
            BaseUrl = "http://127.0.0.1:" + TcpPeer.FreePort();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Sends requests for prefix (scheme and host) to this server from now on.</summary>
        public void Route(string prefix)
        {
            routes[prefix] = this;
            WebRequest.RegisterPrefix(prefix, this);
        }

        WebRequest IWebRequestCreate.Create(Uri uri)
        {
            HttpPeer target = routes[uri.Scheme + "://" + uri.Host];
            return WebRequest.CreateDefault(new Uri(target.BaseUrl + uri.PathAndQuery));
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes(answer(context, body) ?? "");
                    context.Response.ContentLength64 = reply.Length;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
