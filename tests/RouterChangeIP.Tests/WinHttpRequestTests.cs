/*
 * Exercises the request class end to end against TestServer. An instance POST follows a redirect,
 * sends its default headers and the cookies of its collection, stores the new cookie and decodes a
 * compressed GBK page. Further tests check raw byte responses with custom headers and methods that
 * are rejected. The static Get and Post helpers are checked for status, headers, body and the log
 * event, for following redirects with cookies, and for reporting a refused connection as status -1
 * instead of throwing, while a malformed URL still throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace RouterChangeIP.Tests
{
    public class WinHttpRequestTests
    {
        [Fact]
        public void ResponseText_PostsWithRefererHeadersAndCookies_FollowsRedirect_AndKeepsCookies()
        {
            // Headers are kept per path so the login request and the redirected /home request can
            // be checked apart.
            Dictionary<string, NameValueCollection> seen = new Dictionary<string, NameValueCollection>();
            string loginBody = null;
            using (TestServer server = new TestServer(delegate(HttpListenerRequest Request, string Body, HttpListenerResponse Response)
            {
                seen[Request.Url.AbsolutePath] = new NameValueCollection(Request.Headers);
                if (Request.Url.AbsolutePath == "/login")
                {
                    loginBody = Body;
                    Response.StatusCode = 302;
                    Response.RedirectLocation = "/home";
                    // The cookie comes on the 302 itself, and /home expects it, so cookies must be
                    // taken from the redirect response before it is followed.
                    Response.AppendHeader("Set-Cookie", "sid=new; Path=/");
                }
                else
                {
                    Response.ContentType = "text/html; charset=gbk";
                    // Sent as raw bytes under a gbk charset, so the ResponseText assertion checks
                    // decoding by the Content-Type charset.
                    byte[] page = new byte[] { 0xBB, 0xB6, 0xD3, 0xAD };
                    // Compression is applied only if the client advertises deflate; when it does,
                    // ResponseText must inflate the body before decoding.
                    if ((Request.Headers["Accept-Encoding"] ?? "").Contains("deflate"))
                    {
                        MemoryStream packed = new MemoryStream();
                        using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress)) deflate.Write(page, 0, page.Length);
                        page = packed.ToArray();
                        Response.AddHeader("Content-Encoding", "deflate");
                    }
                    TestServer.Write(Response, page);
                }
            }))
            {
                WinHttpCookieCollection jar = new WinHttpCookieCollection();
                // A cookie with no Domain matches any host, so it reaches the test server, as the
                // login Cookie header shows.
                jar.AddCookie(new WinHttpCookie() { Name = "pre", Value = "1" });
                // The third argument becomes the Referer header, as checked below.
                WinHttpRequest request = WinHttpRequest.Create(server.BaseUrl + "login", "POST", server.BaseUrl);
                request.CookieCollection = jar;

                Assert.Equal("欢迎", request.ResponseText("user=admin", Encoding.UTF8));
                Assert.Equal("user=admin", loginBody);
                NameValueCollection login = seen["/login"];
                Assert.Equal(server.BaseUrl, login["Referer"]);
                Assert.Equal("text/html, application/xhtml+xml, */*", login["Accept"]);
                Assert.Equal("Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)", login["User-Agent"]);
                Assert.Equal("application/x-www-form-urlencoded", login["Content-Type"]);
                Assert.Equal("pre=1", login["Cookie"]);
                // Order is kept: the preset cookie first, then the one set on the redirect.
                Assert.Equal("pre=1; sid=new", seen["/home"]["Cookie"]);
                Assert.Equal("pre=1; sid=new", jar.GetCookies(server.BaseUrl));
            }
        }

        [Fact]
        public void ResponseBody_GivesBytes_AndSendsSetHeaders()
        {
            NameValueCollection seen = null;
            using (TestServer server = new TestServer(delegate(HttpListenerRequest Request, string Body, HttpListenerResponse Response)
            {
                seen = new NameValueCollection(Request.Headers);
                TestServer.Write(Response, new byte[] { 0, 1, 2, 255 });
            }))
            {
                WinHttpRequest request = WinHttpRequest.Create(new Uri(server.BaseUrl + "bin"), null);
                request.SetRequestHeader("X-Token", "t1");
                // Both the string-name and the HttpRequestHeader overloads end up as headers the
                // server receives.
                request.SetRequestHeader(HttpRequestHeader.Accept, "application/octet-stream");

                // The body holds 0 and 255, which a text decode could alter; ResponseBody returns
                // the bytes unchanged.
                Assert.Equal(new byte[] { 0, 1, 2, 255 }, request.ResponseBody());
                Assert.Equal("t1", seen["X-Token"]);
                Assert.Equal("application/octet-stream", seen["Accept"]);
            }
        }

        [Fact]
        public void OtherMethodOrMissingUrl_Throws()
        {
            // Only GET and POST are accepted; the lowercase get below passes, so the method check
            // ignores case.
            Assert.Throws<ArgumentOutOfRangeException>(delegate { WinHttpRequest.Create("http://127.0.0.1/", "PUT", null); });
            WinHttpRequest request = WinHttpRequest.Create("http://127.0.0.1/", "get", null);
            Assert.Throws<ArgumentOutOfRangeException>(delegate { request.Method = "PUT"; });
            // Assert.Throws matches the exact type, so the failure must surface as a plain
            // Exception, not a subclass.
            Assert.Throws<Exception>(delegate { WinHttpRequest.Create((string)null, null).ResponseText(); });
        }
    }

    public class WinHttpRequestStaticTests
    {
        [Fact]
        public void Get_FollowsRedirectWithCookie_SendsHeaders_ReturnsResponse_AndRaisesLog()
        {
            NameValueCollection seen = null;
            using (TestServer server = new TestServer(delegate(HttpListenerRequest Request, string Body, HttpListenerResponse Response)
            {
                if (Request.Url.AbsolutePath == "/start")
                {
                    Response.StatusCode = 302;
                    // A relative Location is resolved against /start, giving /end.
                    Response.RedirectLocation = "end";
                    Response.AppendHeader("Set-Cookie", "k=v; Path=/");
                    // Returning early leaves the 302 with an empty body; TestServer still closes
                    // the response.
                    return;
                }
                seen = new NameValueCollection(Request.Headers);
                Response.ContentType = "text/plain";
                TestServer.Write(Response, Encoding.UTF8.GetBytes("ok"));
            }))
            {
                WinHttpCookieCollection jar = new WinHttpCookieCollection();
                WinHttpResponseConfig logged = new WinHttpResponseConfig();
                WinHttpRequest.DOutResponseLog log = delegate(WinHttpResponseConfig Response) { logged = Response; };
                // The event is static, so the handler is removed in finally to keep it from firing
                // during other tests.
                WinHttpRequest.OutResponseLog += log;
                WinHttpResponseConfig response;
                try
                {
                    response = WinHttpRequest.Get(server.BaseUrl + "start", jar, null,
                        new WinHttpRequestHeaderConfig[] { new WinHttpRequestHeaderConfig() { Header = "X-Extra", Value = "1" } });
                }
                finally { WinHttpRequest.OutResponseLog -= log; }

                // Status 200 shows the redirect was followed to /end.
                Assert.Equal(200, response.Status);
                Assert.Equal("OK", response.StatusText);
                // Headers is a single string, so only containment of the line is checked.
                Assert.Contains("Content-Type: text/plain", response.Headers);
                Assert.Equal("ok", Encoding.UTF8.GetString(response.Body));
                Assert.Equal("k=v", seen["Cookie"]);
                Assert.Equal("1", seen["X-Extra"]);
                Assert.Equal("k=v", jar.GetCookies(server.BaseUrl));
                Assert.Equal("", jar.GetCookies("http://other.example/"));
                Assert.Equal(200, logged.Status);
                // The logged response holds the very same body array as the returned one.
                Assert.Same(response.Body, logged.Body);
            }
        }

        [Fact]
        public void Post_SendsBodyAndFormContentType_AlsoWithoutBody()
        {
            using (TestServer server = new TestServer(delegate(HttpListenerRequest Request, string Body, HttpListenerResponse Response)
            {
                TestServer.Write(Response, Encoding.UTF8.GetBytes(Request.HttpMethod + " " + Request.ContentType + " " + Body));
            }))
            {
                // Post adds the form Content-Type itself.
                WinHttpResponseConfig response = WinHttpRequest.Post(server.BaseUrl, Encoding.UTF8.GetBytes("a=1"), null, null, null);
                Assert.Equal("POST application/x-www-form-urlencoded a=1", Encoding.UTF8.GetString(response.Body));

                // With a null body the Content-Type is still sent; in the stub it goes to the
                // content headers, which attaches an empty body.
                response = WinHttpRequest.Post(server.BaseUrl, null, null, null, null);
                Assert.Equal("POST application/x-www-form-urlencoded ", Encoding.UTF8.GetString(response.Body));
            }
        }

        [Fact]
        public void SlowAnswerArrives_ClosedPortGivesTimerout_AndMalformedUrlThrows()
        {
            using (TestServer server = new TestServer(delegate(HttpListenerRequest Request, string Body, HttpListenerResponse Response)
            {
                // The one-second delay checks that Get and Post wait long enough for a slow
                // answer.
                Thread.Sleep(1000);
                TestServer.Write(Response, Encoding.UTF8.GetBytes("ok"));
            }))
            {
                Assert.Equal(200, WinHttpRequest.Get(server.BaseUrl, null, null, null).Status);
                Assert.Equal(200, WinHttpRequest.Post(server.BaseUrl, null, null, null, null).Status);
            }

            // FreePort gives a port with no listener, so the connection is refused; Post reports
            // this as status -1, the text Timerout and a null body instead of throwing.
            WinHttpResponseConfig refused = WinHttpRequest.Post("http://127.0.0.1:" + TestServer.FreePort() + "/", null, null, null, null);
            Assert.Equal(-1, refused.Status);
            Assert.Equal("Timerout", refused.StatusText);
            Assert.Null(refused.Body);

            // A malformed URL is still raised as a plain Exception, unlike a refused connection.
            Assert.Throws<Exception>(delegate { WinHttpRequest.Get("not a url", null, null, null); });
        }
    }
}
