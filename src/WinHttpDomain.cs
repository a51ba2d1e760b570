using System.Collections.Generic;

namespace RouterChangeIP
{
    /// <summary>
    /// WinHttp使用的域名Cookie组
    /// </summary>
    public class WinHttpDomain
    {
        /// <summary>
        /// 域名（“*”表示任意域名）
        /// </summary>
        public string Domain = null;
        /// <summary>
        /// 该域名下的Cookie
        /// </summary>
        public List<WinHttpCookie> Cookies = null;

        /// <summary>
        /// WinHttp使用的域名Cookie组
        /// </summary>
        public WinHttpDomain()
        {
            Cookies = new List<WinHttpCookie>();
        }
    }
}
