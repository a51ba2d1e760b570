/*
 * Runs one HTTP request from the command line: a POST of the second argument as UTF-8 bytes when
 * it is given, otherwise a GET, then prints the headers, the body decoded as UTF-8 and the cookies
 * the shared collection now holds for that URL.
 */
using System;
using System.Text;

namespace RouterChangeIP.Example
{
    /// <summary>
    /// 示例：对命令行给出的URL执行GET，给出第二个参数（表单数据）时执行POST
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("用法: dotnet run --project example -- <URL> [POST数据]");
                return;
            }

            WinHttpCookieCollection cookies = new WinHttpCookieCollection();
            // The log event is static and is raised during the call, so the status line prints
            // before the headers.
            WinHttpRequest.OutResponseLog += delegate(WinHttpResponseConfig Response) { Console.WriteLine("{0} {1}", Response.Status, Response.StatusText); };

            WinHttpResponseConfig response = args.Length > 1
                ? WinHttpRequest.Post(args[0], Encoding.UTF8.GetBytes(args[1]), cookies, null, null)
                : WinHttpRequest.Get(args[0], cookies, null, null);
            Console.WriteLine(response.Headers);
            if (response.Body != null) Console.WriteLine(Encoding.UTF8.GetString(response.Body));
            Console.WriteLine(cookies.GetCookies(args[0]));
        }
    }
}
