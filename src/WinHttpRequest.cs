/*
 * Wraps the WinHttp COM request object for GET and POST calls, following redirects by hand so that
 * every hop both sends and stores cookies. On the instance path, Create sets the URI, referer,
 * method and optional default headers. ResponseText or ResponseBody then loops: open, add headers
 * and the cookie string, send, store Set-Cookie headers, and resolve a 3xx Location against the
 * current URL for the next round. The static Get and Post methods run the same loop with timeouts
 * and caller options, turn failures into a status -1 response, and raise OutResponseLog with the
 * final response. The cookie collection passed in is changed in place, so one collection can carry
 * a session across calls.
 */
using System;
using System.Text;
using System.Net;
 
namespace RouterChangeIP
{
    /// <summary>
    /// 配置WinHTTP选项
    /// </summary>
    public struct WinHttpRequestOptionConfig
    {
        /// <summary>
        /// 配置项
        /// </summary>
        public WinHttp.WinHttpRequestOption Option;
        /// <summary>
        /// 配置到的值
        /// </summary>
        public object Value;
    }
 
    /// <summary>
    /// 发送到WinHTTP的头部配置
    /// </summary>
    public struct WinHttpRequestHeaderConfig
    {
        /// <summary>
        /// 头部属性
        /// </summary>
        public string Header;
        /// <summary>
        /// 头部属生到的值
        /// </summary>
        public string Value;
    }
 
    /// <summary>
    /// WinHTTP的返回数据
    /// </summary>
    public struct WinHttpResponseConfig
    {
        /// <summary>
        /// 返回状态码
        /// </summary>
        public int Status;
        /// <summary>
        /// 返回状态描述
        /// </summary>
        public string StatusText;
        /// <summary>
        /// 返回头部
        /// </summary>
        public string Headers;
        /// <summary>
        /// 返回正文
        /// </summary>
        public byte[] Body;
    }
 
    /// <summary>
    /// 微软网络HTTP客户端调用类
    /// </summary>
    public class WinHttpRequest
    {
        #region 声明委托、事件、变量
 
        /// <summary>
        /// 日志输出委托
        /// </summary>
        /// <param name="Response">WinHTTP数据返回集</param>
        public delegate void DOutResponseLog(WinHttpResponseConfig Response);
 
        /// <summary>
        /// 日志输出事件
        /// </summary>
        public static event DOutResponseLog OutResponseLog;
 
        /// <summary>
        /// Only Create sets this field. When it is null, ResponseText and ResponseBody throw before
        /// any request.
        /// </summary>
        private Uri m_RequestUri = null;  //请求的地址URI
        private Uri m_Referer = null;  //来源地址
        private string m_Method = "GET";  //请求方式
        /// <summary>
        /// Header values that are empty are skipped when sending, so setting a header to "" removes
        /// it from requests.
        /// </summary>
        private WebHeaderCollection m_RequestHeaders = new WebHeaderCollection();  //请求头部
        /// <summary>
        /// While this is null, no Cookie header is sent and response cookies are not kept.
        /// </summary>
        private WinHttpCookieCollection m_CookieCollection = null;  //请求Cookie
 
        #endregion
 
        #region 声明属性
 
        /// <summary>
        /// 请求方式（GET或POST）
        /// </summary>
        public string Method
        {
            get { return m_Method; }
            set
            {
                // The setter normalizes to upper case, so "post" is stored as "POST". Any other
                // verb is rejected.
                if (string.IsNullOrEmpty(value)) throw new ArgumentNullException("Method");
                string newMethod = value.ToUpper();
                if (newMethod != "GET" && newMethod != "POST") throw new ArgumentOutOfRangeException("Method", "只能为GET或POST");
                m_Method = newMethod;
            }
        }
 
        /// <summary>
        /// 请求头部
        /// </summary>
        public WebHeaderCollection RequestHeaders { get { return m_RequestHeaders; } }
 
        /// <summary>
        /// 请求Cookie
        /// </summary>
        public WinHttpCookieCollection CookieCollection
        {
            set { m_CookieCollection = value; }
            get { return m_CookieCollection; }
        }
 
        #endregion
 
        #region 实例方法
 
        /// <summary>
        /// 执行请求，获取返回文本
        /// </summary>
        /// <returns>HTTP网页的内容</returns>
        public string ResponseText()
        { return ResponseText(null); }
 
        /// <summary>
        /// 执行请求，获取返回文本
        /// </summary>
        /// <param name="PostData">POST的数据</param>
        /// <param name="Encode">字符编码</param>
        /// <returns>HTTP网页的内容</returns>
        public string ResponseText(string PostData, Encoding Encode)
        { return ResponseText(Encode.GetBytes(PostData)); }
 
        /// <summary>
        /// 执行请求，获取返回文本
        /// </summary>
        /// <param name="PostData">POST的数据</param>
        /// <returns>HTTP网页的内容</returns>
        public string ResponseText(byte[] PostData)
        {
            // There is no fallback when no URI is set; the call fails before a COM object is
            // created.
            if (m_RequestUri == null) throw new Exception("未设置正确的网络地址");
 
            // One COM object is reopened for every hop of the redirect chain.
            WinHttp.WinHttpRequestClass httpRequest = new WinHttp.WinHttpRequestClass();
            // Automatic redirects are off, so the loop below sees each 3xx response and handles
            // cookies and the next URL itself.
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableRedirects, false);
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableHttp1_1, true);
            string requestUrl = m_RequestUri.AbsoluteUri;
            // The loop ends when a response is not 3xx or has no Location header.
            while (!string.IsNullOrEmpty(requestUrl))
            {
                // The same method is used on every hop, and PostData is sent again after a
                // redirect.
                httpRequest.Open(m_Method, requestUrl, Type.Missing);
                if (m_Referer != null) httpRequest.SetRequestHeader("Referer", m_Referer.AbsoluteUri);
                if (m_CookieCollection != null)
                {
                    // Cookies are looked up for the current hop's URL, so a redirect to another
                    // host sends that host's cookies.
                    string cookie = m_CookieCollection.GetCookies(requestUrl);
                    if (!string.IsNullOrEmpty(cookie)) httpRequest.SetRequestHeader("Cookie", cookie);
                }
                // Custom headers are set after Referer and Cookie. Empty values are skipped.
                foreach (string itemKey in m_RequestHeaders.AllKeys)
                {
                    string itemVal = m_RequestHeaders[itemKey];
                    if (!string.IsNullOrEmpty(itemVal))
                        httpRequest.SetRequestHeader(itemKey, itemVal);
                }
                // An empty array counts as no body.
                if (PostData == null || PostData.Length < 1)
                    httpRequest.Send(Type.Missing);
                else
                    httpRequest.Send(PostData);
                // Passing requestUrl binds cookies without a Domain attribute to the host of this
                // hop.
                if (m_CookieCollection != null) m_CookieCollection.AddCookieByResponseHeaders(httpRequest.GetAllResponseHeaders(), requestUrl);
                // Status / 100 == 3 covers 300 to 399; for example, 302 / 100 is 3.
                string location = httpRequest.Status / 100 == 3 ? httpRequest.GetResponseHeader("Location") : "";
                requestUrl = string.IsNullOrEmpty(location) ? "" : new Uri(new Uri(requestUrl), location).AbsoluteUri;
            }
            // The text comes only from the last response in the chain.
            return httpRequest.ResponseText;
        }
 
        /// <summary>
        /// 执行请求，获取返回数据
        /// </summary>
        /// <returns>HTTP网页的内容</returns>
        public byte[] ResponseBody()
        { return ResponseBody(null); }
 
        /// <summary>
        /// 执行请求，获取返回数据
        /// </summary>
        /// <param name="PostData">POST的数据</param>
        /// <param name="Encode">字符编码</param>
        /// <returns>HTTP网页的内容</returns>
        public byte[] ResponseBody(string PostData, Encoding Encode)
        { return ResponseBody(Encode.GetBytes(PostData)); }
 
        /// <summary>
        /// 执行请求，获取返回数据
        /// </summary>
        /// <param name="PostData">POST的数据</param>
        /// <returns>HTTP网页的内容</returns>
        public byte[] ResponseBody(byte[] PostData)
        {
            if (m_RequestUri == null) throw new Exception("未设置正确的网络地址");
 
            // This runs the same redirect loop as ResponseText; only the returned value differs.
            WinHttp.WinHttpRequestClass httpRequest = new WinHttp.WinHttpRequestClass();
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableRedirects, false);
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableHttp1_1, true);
            string requestUrl = m_RequestUri.AbsoluteUri;
            while (!string.IsNullOrEmpty(requestUrl))
            {
                httpRequest.Open(m_Method, requestUrl, Type.Missing);
                if (m_Referer != null) httpRequest.SetRequestHeader("Referer", m_Referer.AbsoluteUri);
                if (m_CookieCollection != null)
                {
                    string cookie = m_CookieCollection.GetCookies(requestUrl);
                    if (!string.IsNullOrEmpty(cookie)) httpRequest.SetRequestHeader("Cookie", cookie);
                }
                foreach (string itemKey in m_RequestHeaders.AllKeys)
                {
                    string itemVal = m_RequestHeaders[itemKey];
                    if (!string.IsNullOrEmpty(itemVal))
                        httpRequest.SetRequestHeader(itemKey, itemVal);
                }
 
                if (PostData == null || PostData.Length < 1)
                    httpRequest.Send(Type.Missing);
                else
                    httpRequest.Send(PostData);
                // As in ResponseText, each hop's Set-Cookie headers are stored before the next URL
                // is chosen.
                if (m_CookieCollection != null) m_CookieCollection.AddCookieByResponseHeaders(httpRequest.GetAllResponseHeaders(), requestUrl);
                string location = httpRequest.Status / 100 == 3 ? httpRequest.GetResponseHeader("Location") : "";
                requestUrl = string.IsNullOrEmpty(location) ? "" : new Uri(new Uri(requestUrl), location).AbsoluteUri;
            }
            // ResponseBody comes back as a COM variant and is cast to a byte array.
            return (byte[])httpRequest.ResponseBody;
        }
 
        /// <summary>
        /// 设置请头部
        /// </summary>
        /// <param name="HeaderName">属性名</param>
        /// <param name="HeaderValue">属性值</param>
        public void SetRequestHeader(string HeaderName, string HeaderValue)
        { m_RequestHeaders.Set(HeaderName, HeaderValue); }
 
        /// <summary>
        /// 设置请求头部
        /// </summary>
        /// <param name="HeaderName">属性名</param>
        /// <param name="HeaderValue">属性值</param>
        public void SetRequestHeader(HttpRequestHeader HeaderName, string HeaderValue)
        { m_RequestHeaders.Set(HeaderName, HeaderValue); }
 
        /// <summary>
        /// 创建以GET方式请求指定或网址，自动指定accept等属性
        /// </summary>
        /// <param name="RequestURL">要请求到的网址（URL地址）</param>
        /// <param name="RefererURL">来源网址（URL地址）</param>
        /// <returns></returns>
        public static WinHttpRequest Create(string RequestURL, string RefererURL)
        {
            // Neither URL is checked here. An empty RequestURL leaves the URI null, so the later
            // request throws. No default headers are added, and the method stays GET.
            WinHttpRequest newRequest = new WinHttpRequest()
            {
                m_RequestUri = !string.IsNullOrEmpty(RequestURL) ? new Uri(RequestURL) : null,
                m_Referer = !string.IsNullOrEmpty(RefererURL) ? new Uri(RefererURL) : null,
            };
            return newRequest;
        }
 
        /// <summary>
        /// 创建以GET方式请求指定或网址，自动指定accept等属性
        /// </summary>
        /// <param name="RequestUri">要请求到的网址（URL地址）</param>
        /// <param name="RefererUri">来源网址（URL地址）</param>
        /// <returns></returns>
        public static WinHttpRequest Create(Uri RequestUri, Uri RefererUri)
        {
            // The Uri objects are stored as given, and null is allowed.
            WinHttpRequest newRequest = new WinHttpRequest()
            {
                m_RequestUri = RequestUri,
                m_Referer = RefererUri,
            };
            return newRequest;
        }
 
        /// <summary>
        /// 创建以GET方式请求指定或网址，自动指定accept等属性
        /// </summary>
        /// <param name="RequestURL">要请求到的网址（URL地址）</param>
        /// <param name="Method">请求方式（GET或POST）</param>
        /// <param name="RefererURL">来源网址（URL地址）</param>
        /// <returns></returns>
        public static WinHttpRequest Create(string RequestURL, string Method, string RefererURL)
        {
            // Unlike the other overloads, this one checks its arguments at once and accepts only
            // GET or POST.
            if (string.IsNullOrEmpty(RequestURL)) throw new ArgumentNullException("RequestURL");
            if (string.IsNullOrEmpty(Method)) throw new ArgumentNullException("Method");
            string newMethod = Method.ToUpper();
            if (newMethod != "GET" && newMethod != "POST") throw new ArgumentOutOfRangeException("Method", "只能为GET或POST");
 
            WinHttpRequest newRequest = new WinHttpRequest()
            {
                m_RequestUri = !string.IsNullOrEmpty(RequestURL) ? new Uri(RequestURL) : null,
                m_Referer = !string.IsNullOrEmpty(RefererURL) ? new Uri(RefererURL) : null,
                m_Method = newMethod,
            };
            // These browser-like defaults can be replaced through SetRequestHeader before sending.
            // "identity" asks the server for an uncompressed body.
            newRequest.RequestHeaders.Add(HttpRequestHeader.Accept, "text/html, application/xhtml+xml, */*");
            newRequest.RequestHeaders.Add(HttpRequestHeader.AcceptLanguage, "zh-Hans-CN,zh-Hans;q=0.5");
            newRequest.RequestHeaders.Add(HttpRequestHeader.AcceptCharset, "utf-8,GBK;q=0.7,*;q=0.3");
            newRequest.RequestHeaders.Add(HttpRequestHeader.AcceptEncoding, "identity");
            newRequest.RequestHeaders.Add(HttpRequestHeader.UserAgent, "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)");
            // A form Content-Type is added only for POST.
            if (newMethod == "POST")
                newRequest.RequestHeaders.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
            return newRequest;
        }
 
        #endregion
 
        #region 静态方法
 
        /// <summary>
        /// 执行GET请求
        /// </summary>
        /// <param name="url">请求URL地址</param>
        /// <param name="Cookies">请求Cookie</param>
        /// <param name="Option">WinHTTP配置增加的属性配置</param>
        /// <param name="Header">WinHTTP配置增加的HTTP头部属性</param>
        /// <returns></returns>
        public static WinHttpResponseConfig Get(string url, WinHttpCookieCollection Cookies, WinHttpRequestOptionConfig[] Option, WinHttpRequestHeaderConfig[] Header)
        {
            Uri tURL = null;
            // A null or malformed URL makes the Uri constructor throw. That exception is swallowed
            // and replaced by the generic one below.
            try { tURL = new Uri(url); } catch { }
            if (tURL == null) throw new Exception("未设置正确的网络地址");
 
            WinHttp.WinHttpRequestClass httpRequest = new WinHttp.WinHttpRequestClass();
            // The arguments are resolve, connect, send and receive timeouts in milliseconds: 2,
            // 10, 20 and 30 seconds.
            httpRequest.SetTimeouts(2000, 10000, 20000, 30000);
            // Caller options are applied first. The two set_Option calls after them override any
            // caller value for HTTP/1.1 and redirects, so the manual loop always runs.
            if (Option != null) foreach (WinHttpRequestOptionConfig item in Option) httpRequest.set_Option(item.Option, item.Value);
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableHttp1_1, true);
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableRedirects, false);
            WinHttpResponseConfig Response = new WinHttpResponseConfig();
            string requestUrl = tURL.AbsoluteUri;
            while (!string.IsNullOrEmpty(requestUrl))
            {
                httpRequest.Open("GET", requestUrl, Type.Missing);
                if (Cookies != null)
                {
                    string cookie = Cookies.GetCookies(requestUrl);
                    if (!string.IsNullOrEmpty(cookie)) httpRequest.SetRequestHeader("Cookie", cookie);
                }
                if (Header != null) foreach (WinHttpRequestHeaderConfig item in Header) httpRequest.SetRequestHeader(item.Header, item.Value);
                // A failed send is not reported here. If reading the status then throws, the catch
                // below records the failure.
                try { httpRequest.Send(Type.Missing); }
                catch { }
                // The response is rebuilt on each hop, so only the final hop's data is returned.
                Response = new WinHttpResponseConfig();
 
                try
                {
                    Response.Status = httpRequest.Status;
                    Response.StatusText = httpRequest.StatusText;
                    Response.Headers = httpRequest.GetAllResponseHeaders();
                    Response.Body = (byte[])httpRequest.ResponseBody;
 
                    // Cookies are stored before the Location check, so cookies set by a 3xx
                    // response go with the next hop.
                    if (Cookies != null) Cookies.AddCookieByResponseHeaders(httpRequest.GetAllResponseHeaders(), requestUrl);
                    string location = httpRequest.Status / 100 == 3 ? httpRequest.GetResponseHeader("Location") : "";
                    requestUrl = string.IsNullOrEmpty(location) ? "" : new Uri(new Uri(requestUrl), location).AbsoluteUri;
                }
                catch
                {
                    // The values -1 and "Timerout" mark any failure in the block above, including
                    // a bad Location URL. The failure also ends the loop.
                    Response.Status = -1;
                    Response.StatusText = "Timerout";
                    Response.Headers = null;
                    Response.Body = null;
                    requestUrl = "";
                }
 
            }
            // The static event fires once per call with the final response. Handlers receive every
            // Get and Post made by any caller, but not the instance methods.
            if (OutResponseLog != null) OutResponseLog(Response);
            return Response;
        }
 
        /// <summary>
        /// 执行POST请求
        /// </summary>
        /// <param name="url">请求URL地址</param>
        /// <param name="data">POST值的字符集</param>
        /// <param name="Cookies">请求Cookie</param>
        /// <param name="Option">WinHTTP配置增加的属性配置</param>
        /// <param name="Header">WinHTTP配置增加的HTTP头部属性</param>
        /// <returns></returns>
        public static WinHttpResponseConfig Post(string url, byte[] data, WinHttpCookieCollection Cookies, WinHttpRequestOptionConfig[] Option, WinHttpRequestHeaderConfig[] Header)
        {
            Uri tURL = null;
            try { tURL = new Uri(url); } catch { }
            if (tURL == null) throw new Exception("未设置正确的网络地址");
 
            WinHttp.WinHttpRequestClass httpRequest = new WinHttp.WinHttpRequestClass();
            httpRequest.SetTimeouts(2000, 10000, 20000, 30000);
            if (Option != null) foreach (WinHttpRequestOptionConfig item in Option) httpRequest.set_Option(item.Option, item.Value);
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableHttp1_1, true);
            httpRequest.set_Option(WinHttp.WinHttpRequestOption.WinHttpRequestOption_EnableRedirects, false);
            WinHttpResponseConfig Response = new WinHttpResponseConfig();
            string requestUrl = tURL.AbsoluteUri;
            while (!string.IsNullOrEmpty(requestUrl))
            {
                // Each redirect hop is sent as POST again, and data is resent.
                httpRequest.Open("POST", requestUrl, Type.Missing);
                // The form Content-Type is set on every hop, even when no data is sent.
                httpRequest.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                if (Cookies != null)
                {
                    string cookie = Cookies.GetCookies(requestUrl);
                    if (!string.IsNullOrEmpty(cookie)) httpRequest.SetRequestHeader("Cookie", cookie);
                }
                if (Header != null) foreach (WinHttpRequestHeaderConfig item in Header) httpRequest.SetRequestHeader(item.Header, item.Value);
                try
                {
                    // Null or empty data sends no body.
                    if (data != null && data.Length > 0) httpRequest.Send(data);
                    else httpRequest.Send(Type.Missing);
                }
                catch { }
                Response = new WinHttpResponseConfig();
 
                try
                {
                    Response.Status = httpRequest.Status;
                    Response.StatusText = httpRequest.StatusText;
                    Response.Headers = httpRequest.GetAllResponseHeaders();
                    Response.Body = (byte[])httpRequest.ResponseBody;
 
                    // Cookies are stored per hop, as in Get, before the Location decides the next
                    // URL.
                    if (Cookies != null) Cookies.AddCookieByResponseHeaders(httpRequest.GetAllResponseHeaders(), requestUrl);
                    string location = httpRequest.Status / 100 == 3 ? httpRequest.GetResponseHeader("Location") : "";
                    requestUrl = string.IsNullOrEmpty(location) ? "" : new Uri(new Uri(requestUrl), location).AbsoluteUri;
                }
                catch
                {
                    // As in Get, any read or redirect failure becomes status -1 and ends the loop.
                    Response.Status = -1;
                    Response.StatusText = "Timerout";
                    Response.Headers = null;
                    Response.Body = null;
                    requestUrl = "";
                }
            }
            // Post raises the same static event as Get, once per call.
            if (OutResponseLog != null) OutResponseLog(Response);
            return Response;
        }
 
        #endregion
    }
}
