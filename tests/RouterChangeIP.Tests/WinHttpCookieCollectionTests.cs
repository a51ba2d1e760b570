/*
 * Checks the cookie collection. Set-Cookie lines parsed from a raw header block keep their Domain
 * and Path, cookies that are already expired are dropped, and lookups match by host and path.
 * Adding a cookie with the same name and a domain differing only in case replaces the earlier one.
 */
using Xunit;

namespace RouterChangeIP.Tests
{
    public class WinHttpCookieCollectionTests
    {
        [Fact]
        public void AddCookieByResponseHeaders_KeepsAttributes_AndGetCookiesMatchesHostAndPath()
        {
            WinHttpCookieCollection jar = new WinHttpCookieCollection();
            jar.AddCookieByResponseHeaders("HTTP/1.1 200 OK\r\n"
                + "Set-Cookie: sid=abc; SameSite=Lax; Domain=.example.com; Path=/admin; HttpOnly\r\n"
                + "Set-Cookie: old=1; Expires=Thu, 01 Jan 1970 00:00:00 GMT\r\n"
                + "Set-Cookie: gone=2; Max-Age=0\r\n"
                + "Set-Cookie: lang=zh; Max-Age=3600\r\n"
                + "Content-Type: text/html\r\n");

            // sid has Domain=.example.com and Path=/admin, so it is sent only under /admin; lang
            // has no Domain and is sent to every host, even notexample.com.
            Assert.Equal("sid=abc; lang=zh", jar.GetCookies("http://www.example.com/admin/page"));
            Assert.Equal("lang=zh", jar.GetCookies("http://www.example.com/"));
            // notexample.com ends with example.com but not with .example.com, so sid is left out.
            Assert.Equal("lang=zh", jar.GetCookies("https://notexample.com/admin"));

            // 域名匹配不含端口
            Assert.Equal("sid=abc; lang=zh", jar.GetCookies("http://example.com:8080/admin/x"));
            Assert.Equal("sid=abc; lang=zh", jar.GetCookies("http://www.example.com:8080/admin"));
        }

        [Fact]
        public void AddCookie_ReplacesSameName_AndNeverExpiresByDefault()
        {
            WinHttpCookieCollection jar = new WinHttpCookieCollection();
            jar.AddCookie(new WinHttpCookie() { Name = "token", Value = "1", Domain = "Router.LAN" });
            // Domains are compared without case, so this replaces the first cookie rather than
            // adding a second.
            jar.AddCookie(new WinHttpCookie() { Name = "token", Value = "2", Domain = "router.lan" });

            Assert.Equal("token=2", jar.GetCookies("http://router.lan/index.htm"));
            Assert.Equal("", jar.GetCookies("http://other.lan/"));
        }
    }
}
