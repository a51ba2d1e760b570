/*
 * Stores cookies grouped by domain, fills the store from raw response header text, and builds a
 * Cookie request header value for a URL. AddCookieByResponseHeaders parses each Set-Cookie line
 * with a regex and hands one cookie per line to AddCookie. AddCookie lowercases the domain and
 * path, finds or creates the domain group, and updates a same-named cookie in place. GetCookies
 * strips the scheme and port from a URL, picks groups by exact host, parent-domain suffix or the
 * "*" wildcard, and joins the unexpired cookies whose path fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
 
namespace RouterChangeIP
{
    /// <summary>
    /// WinHttp使用的Cookie组
    /// </summary>
    public class WinHttpCookieCollection
    {
        /// <summary>
        /// Holds one group per lowercased domain string, with "*" for cookies bound to no host.
        /// AddCookie only adds a group when no group with that domain exists yet. If the list is
        /// set to null, AddCookie does nothing and GetCookies throws.
        /// </summary>
        public List<WinHttpDomain> DomainList = null;
 
        /// <summary>
        /// WinHttp使用的Cookie容器
        /// </summary>
        public WinHttpCookieCollection()
        {
            DomainList = new List<WinHttpDomain>();
        }
 
        /// <summary>
        /// 通过HTTP返回头部自动添加Cookie（WinHttpRequestClass.GetAllResponseHeaders()方法）
        /// </summary>
        /// <param name="ResponseHeaders">HTTP返回头部</param>
        /// <param name="URL">返回这些头部的网址：未指定Domain的Cookie只属于它的主机（为空时属于任意域名）</param>
        public void AddCookieByResponseHeaders(string ResponseHeaders, string URL = null)
        {
            // Splitting on CRLF with RemoveEmptyEntries gives one header per element. A null
            // ResponseHeaders throws here.
            string[] headers = ResponseHeaders.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Each match is one name=value pair ending at "; ", ";" or the end of the string. A
            // bare HttpOnly or Secure flag at the very end is swallowed by the last optional
            // group. For example, "SID=abc; path=/; HttpOnly" yields two matches: SID=abc and
            // path=/.
            Regex regex = new Regex(@"(.*?)=(.*?)(; ?|$)((HttpOnly|Secure)$)?");
            string tname, tvalue, tdomain, tpath;
            DateTime texpires;
            long tage;
            foreach (string header in headers)
            {
                if (header.StartsWith("Set-Cookie: "))
                {
                    string value = header.Substring(12);
                    if (regex.IsMatch(value))
                    {
                        // These are the defaults for each header. The domain is the host of URL,
                        // or "*" when no URL is given, and a non-absolute URL throws in the Uri
                        // constructor. The path defaults to "/", and a cookie without an expiry
                        // gets DateTime.MaxValue, so it never expires in this store.
                        tname = ""; tvalue = ""; tdomain = string.IsNullOrEmpty(URL) ? "*" : new Uri(URL).Host; tpath = "/"; texpires = DateTime.MaxValue;
                        foreach (Match match in regex.Matches(value))
                        {
                            switch (match.Groups[1].Value.ToUpper())
                            {
                                case "DOMAIN":
                                    // ".example.com" is stored as "example.com". GetCookies still
                                    // matches its subdomains through the suffix check.
                                    tdomain = match.Groups[2].Value.StartsWith(".") ? match.Groups[2].Value.Substring(1) : match.Groups[2].Value;
                                    break;
                                case "PATH":
                                    tpath = match.Groups[2].Value;
                                    break;
                                case "EXPIRES":
                                    // The date is parsed with the current culture. An unparseable
                                    // value leaves the cookie without an expiry.
                                    try { texpires = Convert.ToDateTime(match.Groups[2].Value); }
                                    catch { texpires = DateTime.MaxValue; }
                                    break;
                                case "MAX-AGE":
                                case "MAXAGE":
                                    try
                                    {
                                        tage = Convert.ToInt64(match.Groups[2].Value);
                                        // Max-Age is taken as seconds from now in local time, so
                                        // "Max-Age=3600" expires one hour after parsing. If both
                                        // Expires and Max-Age appear, whichever comes later in the
                                        // header wins.
                                        texpires = DateTime.Now.AddSeconds(tage);
                                    }
                                    catch { texpires = DateTime.MaxValue; }
                                    break;
                                case "VERSION":
                                    break;
                                default:
                                    // Only the pair at index 0 becomes the cookie's name and
                                    // value. Unknown attributes later in the header are ignored.
                                    if (match.Index > 0) break;
                                    tname = match.Groups[1].Value;
                                    tvalue = match.Groups[2].Value;
                                    break;
                            }
                        }
                        // If the first pair was itself an attribute name such as "Path", tname
                        // stays empty and AddCookie discards the cookie.
                        AddCookie(new WinHttpCookie() { Name = tname,Value = tvalue,Domain = tdomain,Path = tpath,Expires = texpires});
                    }
                }
            }
        }
 
        /// <summary>
        /// 添加新的Cookie到Cookie容器
        /// </summary>
        /// <param name="AddItem"></param>
        public void AddCookie(WinHttpCookie AddItem)
        {
            int DomainIndex, CookieIndex;
            // Null items, nameless cookies and a null DomainList are skipped without any error.
            if (AddItem != null && !string.IsNullOrEmpty(AddItem.Name) && DomainList != null)
            {
                // Domain and path are lowercased here, and GetCookies lowercases the URL, so
                // matching ignores case.
                AddItem.Domain = (string.IsNullOrEmpty(AddItem.Domain) ? "*" : AddItem.Domain).ToLower();
                AddItem.Path = (string.IsNullOrEmpty(AddItem.Path) ? "/" : AddItem.Path).ToLower();
 
                DomainIndex = DomainList.FindIndex(delegate(WinHttpDomain Item) { return Item.Domain == AddItem.Domain; });
                if (DomainIndex > -1)
                {
                    // A cookie is identified by domain plus name only. A same-named cookie with
                    // another path overwrites the stored one. Its fields are copied into the
                    // existing object, and AddItem itself is not kept.
                    CookieIndex = DomainList[DomainIndex].Cookies.FindIndex(delegate(WinHttpCookie Item) { return Item.Name == AddItem.Name; });
                    if (CookieIndex > -1)
                    {
                        DomainList[DomainIndex].Cookies[CookieIndex].Value = AddItem.Value;
                        DomainList[DomainIndex].Cookies[CookieIndex].Domain = AddItem.Domain;
                        DomainList[DomainIndex].Cookies[CookieIndex].Path = AddItem.Path;
                        DomainList[DomainIndex].Cookies[CookieIndex].Expires = AddItem.Expires;
                    }
                    else
                    {
                        DomainList[DomainIndex].Cookies.Add(AddItem);
                    }
                }
                else
                {
                    WinHttpDomain NewItem = new WinHttpDomain() { Domain = AddItem.Domain };
                    NewItem.Cookies.Add(AddItem);
                    DomainList.Add(NewItem);
                }
            }
        }
 
        /// <summary>
        /// 通过URL获取Cookie字符串
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public string GetCookies(string URL)
        {
            List<String> ret = new List<String>();
 
            // Lowercasing the whole URL makes it compare against the lowercased stored domains and
            // paths.
            URL = URL.ToLower();
            if (URL.StartsWith("http://"))
                URL = URL.Substring(7);
            else if (URL.StartsWith("https://"))
                URL = URL.Substring(8);
            string tdomain, tpath;
            // The first '/' after the scheme splits host[:port] from the path.
            // "example.com:8080/a/b" gives "example.com:8080" and "/a/b". With no slash, the path
            // is "/".
            int linkIndex = URL.IndexOf('/');
            if (linkIndex > -1)
            {
                tdomain = URL.Substring(0, linkIndex);
                tpath = URL.Substring(linkIndex);
            }
            else
            {
                tdomain = URL;
                tpath = "/";
            }
            int portIndex = tdomain.LastIndexOf(':');
            // The port is cut only when the last ':' follows the last ']'. "[::1]" keeps its
            // colons, while "[::1]:80" loses ":80". A plain host gives -1 for both, so nothing is
            // cut.
            if (portIndex > tdomain.LastIndexOf(']')) tdomain = tdomain.Substring(0, portIndex);
            foreach (WinHttpDomain domain in DomainList)
            {
                // "a.example.com" matches the group "example.com" through the "." prefix, but
                // "badexample.com" does not.
                if (domain.Domain == "*" || domain.Domain == tdomain || tdomain.EndsWith("." + domain.Domain))
                {
                    foreach (WinHttpCookie cookie in domain.Cookies)
                    {
                        // Expired cookies are skipped but stay in the list. The path check is a
                        // plain prefix test on the request path, query included.
                        if (cookie.Expires > DateTime.Now && (cookie.Path == "/" || tpath.StartsWith(cookie.Path)))
                        {
                            ret.Add(string.Format("{0}={1}", cookie.Name, cookie.Value));
                        }
                    }
                }
            }
            // The result looks like "a=1; b=2". It is an empty string when nothing matches, which
            // callers treat as no Cookie header.
            return string.Join("; ", ret.ToArray());
        }
    }
}
