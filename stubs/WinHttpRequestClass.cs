// 替身（stand-in）：Windows的“Microsoft WinHTTP Services 5.1”COM组件在本机（Linux）上不存在，
// 这里只给出本库调用到的成员，经由.NET自带的System.Net.Http.HttpClient真实收发HTTP请求。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace WinHttp
{
    /// <summary>
    /// WinHTTP请求选项（仅本库用到的项）
    /// </summary>
    public enum WinHttpRequestOption
    {
        /// <summary>
        /// 是否自动跟随3xx重定向
        /// </summary>
        WinHttpRequestOption_EnableRedirects,
        /// <summary>
        /// 是否使用HTTP/1.1（否则为HTTP/1.0）
        /// </summary>
        WinHttpRequestOption_EnableHttp1_1,
    }

    /// <summary>
    /// WinHTTP请求对象的替身，以HttpClient完成请求
    /// </summary>
    public class WinHttpRequestClass
    {
        private bool m_EnableRedirects = true;  //自动跟随重定向
        private bool m_EnableHttp1_1 = true;  //使用HTTP/1.1
        private TimeSpan? m_ConnectTimeout = null;  //连接超时
        private TimeSpan? m_RequestTimeout = null;  //整个请求的超时
        private string m_Method = null;  //请求方式
        private string m_Url = null;  //请求地址
        private List<KeyValuePair<string, string>> m_RequestHeaders = new List<KeyValuePair<string, string>>();  //请求头部
        private int m_Status = 0;  //返回状态码
        private string m_StatusText = null;  //返回状态描述
        private List<KeyValuePair<string, string>> m_ResponseHeaders = null;  //返回头部（服务器发送的原值）
        private byte[] m_ResponseBody = null;  //返回正文

        static WinHttpRequestClass()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// 设置请求选项
        /// </summary>
        /// <param name="Option">选项</param>
        /// <param name="Value">选项的值</param>
        public void set_Option(WinHttpRequestOption Option, object Value)
        {
            // Any other option is ignored in this stub, whereas WinHTTP accepts and applies many
            // more options.
            if (Option == WinHttpRequestOption.WinHttpRequestOption_EnableRedirects) m_EnableRedirects = Convert.ToBoolean(Value);
            else if (Option == WinHttpRequestOption.WinHttpRequestOption_EnableHttp1_1) m_EnableHttp1_1 = Convert.ToBoolean(Value);
        }

        /// <summary>
        /// 设置超时（毫秒，0或负数为不限）：连接超时用于建立连接，四项之和为整个请求的超时
        /// </summary>
        /// <param name="ResolveTimeout">域名解析超时</param>
        /// <param name="ConnectTimeout">连接超时</param>
        /// <param name="SendTimeout">发送超时</param>
        /// <param name="ReceiveTimeout">接收超时</param>
        public void SetTimeouts(int ResolveTimeout, int ConnectTimeout, int SendTimeout, int ReceiveTimeout)
        {
            // Only the connect timeout is applied on its own here; the resolve, send and receive
            // values count only toward the overall limit, whereas WinHTTP applies each of the four
            // to its own phase.
            m_ConnectTimeout = ConnectTimeout > 0 ? TimeSpan.FromMilliseconds(ConnectTimeout) : (TimeSpan?)null;
            int total = 0;
            foreach (int item in new int[] { ResolveTimeout, ConnectTimeout, SendTimeout, ReceiveTimeout }) if (item > 0) total += item;
            m_RequestTimeout = total > 0 ? TimeSpan.FromMilliseconds(total) : (TimeSpan?)null;
        }

        /// <summary>
        /// 开始一个新的请求（清除上一次的头部与返回数据）
        /// </summary>
        /// <param name="Method">请求方式</param>
        /// <param name="Url">请求地址</param>
        /// <param name="Async">是否异步（替身中忽略，总是同步）</param>
        public void Open(string Method, string Url, object Async)
        {
            m_Method = Method;
            m_Url = new Uri(Url).AbsoluteUri;
            m_RequestHeaders = new List<KeyValuePair<string, string>>();
            m_ResponseHeaders = null;
            m_ResponseBody = null;
        }

        /// <summary>
        /// 设置请求头部（同名的头部被替换）
        /// </summary>
        /// <param name="Header">属性名</param>
        /// <param name="Value">属性值</param>
        public void SetRequestHeader(string Header, string Value)
        {
            m_RequestHeaders.RemoveAll(delegate(KeyValuePair<string, string> Item) { return string.Equals(Item.Key, Header, StringComparison.OrdinalIgnoreCase); });
            m_RequestHeaders.Add(new KeyValuePair<string, string>(Header, Value));
        }

        /// <summary>
        /// 发送请求并读取全部返回数据；没有应答或无法连接时抛出异常
        /// </summary>
        /// <param name="Body">Type.Missing或byte[]正文</param>
        public void Send(object Body)
        {
            m_ResponseBody = null;
            // Only a byte array becomes a body in this stub, so a string passed to Send is
            // dropped, whereas WinHTTP also sends a string body.
            byte[] data = Body as byte[];
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(m_Method), m_Url);
            request.Version = m_EnableHttp1_1 ? HttpVersion.Version11 : HttpVersion.Version10;
            ByteArrayContent content = new ByteArrayContent(data ?? new byte[0]);
            bool hasContent = data != null;
            foreach (KeyValuePair<string, string> item in m_RequestHeaders)
            {
                if (request.Headers.TryAddWithoutValidation(item.Key, item.Value)) continue;
                content.Headers.TryAddWithoutValidation(item.Key, item.Value);
                hasContent = true;
            }
            if (hasContent) request.Content = content;

            SocketsHttpHandler handler = new SocketsHttpHandler() { AllowAutoRedirect = m_EnableRedirects, UseCookies = false, UseProxy = false };
            if (m_ConnectTimeout.HasValue) handler.ConnectTimeout = m_ConnectTimeout.Value;
            using (HttpClient client = new HttpClient(handler))
            {
                if (m_RequestTimeout.HasValue) client.Timeout = m_RequestTimeout.Value;
                using (HttpResponseMessage response = client.Send(request))
                {
                    List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
                    foreach (HttpHeaders source in new HttpHeaders[] { response.Headers, response.Content.Headers })
                        foreach (KeyValuePair<string, HeaderStringValues> header in source.NonValidated)
                            foreach (string value in header.Value) headers.Add(new KeyValuePair<string, string>(header.Key, value));
                    MemoryStream body = new MemoryStream();
                    response.Content.ReadAsStream().CopyTo(body);

                    m_Status = (int)response.StatusCode;
                    m_StatusText = response.ReasonPhrase;
                    m_ResponseHeaders = headers;
                    m_ResponseBody = body.ToArray();
                }
            }
        }

        /// <summary>
        /// 返回状态码
        /// </summary>
        public int Status { get { CheckResponse(); return m_Status; } }

        /// <summary>
        /// 返回状态描述
        /// </summary>
        public string StatusText { get { CheckResponse(); return m_StatusText; } }

        /// <summary>
        /// 获取指定的返回头部（多个值以“, ”连接，没有时为空字符串）
        /// </summary>
        /// <param name="Header">属性名</param>
        /// <returns>属性值</returns>
        public string GetResponseHeader(string Header)
        {
            CheckResponse();
            // A header the response lacks gives an empty string in this stub, whereas WinHTTP
            // raises a header-not-found error.
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, string> item in m_ResponseHeaders)
                if (string.Equals(item.Key, Header, StringComparison.OrdinalIgnoreCase)) values.Add(item.Value);
            return string.Join(", ", values.ToArray());
        }

        /// <summary>
        /// 获取全部返回头部，每行一个“名称: 值”，以CRLF分隔
        /// </summary>
        /// <returns>返回头部</returns>
        public string GetAllResponseHeaders()
        {
            CheckResponse();
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> item in m_ResponseHeaders) lines.Add(item.Key + ": " + item.Value);
            return string.Join("\r\n", lines.ToArray());
        }

        /// <summary>
        /// 返回正文的文本（按Content-Type中的charset解码，否则为UTF-8）
        /// </summary>
        public string ResponseText
        {
            get
            {
                CheckResponse();
                Encoding encode = Encoding.UTF8;
                MediaTypeHeaderValue contentType;
                if (MediaTypeHeaderValue.TryParse(GetResponseHeader("Content-Type"), out contentType) && !string.IsNullOrEmpty(contentType.CharSet))
                {
                    try { encode = Encoding.GetEncoding(contentType.CharSet.Trim('"')); }
                    catch (ArgumentException) { }
                }
                return encode.GetString(m_ResponseBody);
            }
        }

        /// <summary>
        /// 返回正文（object中为byte[]）
        /// </summary>
        public object ResponseBody { get { CheckResponse(); return m_ResponseBody; } }

        /// <summary>
        /// 没有返回数据（未发送或发送失败）时抛出异常
        /// </summary>
        private void CheckResponse()
        {
            if (m_ResponseBody == null) throw new InvalidOperationException("没有可用的返回数据");
        }
    }
}
