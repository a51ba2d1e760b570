/*
 * Runs a small HTTP server on a loopback port for the tests. The constructor picks a port, starts
 * the listener and launches a background loop. The loop accepts each request and handles it on its
 * own task: it reads the body as UTF-8, passes it to the handler and closes the response.
 * Disposing closes the listener, which makes the pending accept fail and ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace RouterChangeIP.Tests
{
    /// <summary>
    /// 测试用HTTP服务器：监听127.0.0.1的空闲端口，每个请求交给处理函数（参数为请求、请求正文、应答）
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly Action<HttpListenerRequest, string, HttpListenerResponse> m_Handler;

        /// <summary>
        /// 服务器地址，以“/”结尾
        /// </summary>
        public readonly string BaseUrl;

        public TestServer(Action<HttpListenerRequest, string, HttpListenerResponse> Handler)
        {
            m_Handler = Handler;
            // HttpListener prefixes must end with a slash, so BaseUrl also serves as the prefix.
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            m_Listener.Prefixes.Add(BaseUrl);
            m_Listener.Start();
            Task.Run(Loop);
        }

        /// <summary>
        /// 取得一个此刻无人监听的本机端口
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the probe is stopped at once so the port
            // is open for the caller to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Loop()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await m_Listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(delegate
                {
                    try
                    {
                        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        m_Handler(context.Request, body, context.Response);
                        // Closing sends the response, so a handler that returns without writing
                        // gives an empty body with whatever status it set.
                        context.Response.Close();
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// 写出应答正文
        /// </summary>
        public static void Write(HttpListenerResponse Response, byte[] Body)
        {
            Response.ContentLength64 = Body.Length;
            Response.OutputStream.Write(Body, 0, Body.Length);
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
