using System;

namespace RouterChangeIP
{
    /// <summary>
    /// WinHttp使用的单个Cookie
    /// </summary>
    public class WinHttpCookie
    {
        /// <summary>
        /// Cookie名称
        /// </summary>
        public string Name = null;
        /// <summary>
        /// Cookie值
        /// </summary>
        public string Value = null;
        /// <summary>
        /// 所属域名（“*”表示任意域名）
        /// </summary>
        public string Domain = null;
        /// <summary>
        /// 所属路径
        /// </summary>
        public string Path = null;
        /// <summary>
        /// 过期时间（未设置时永不过期）
        /// </summary>
        public DateTime Expires = DateTime.MaxValue;
    }
}
