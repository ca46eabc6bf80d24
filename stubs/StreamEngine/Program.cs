// Stand-in for the Stream Studio broadcast engine, which can't be had here: a plain HTTP server
// on 127.0.0.1:8088 that answers the launcher's pages with a short page naming the page and the
// query it was asked for. It has no scoring or overlay logic.
using System.Net;
using System.Text;

namespace StreamEngine
{
    internal static class Program
    {
        static void Main()
        {
            HttpListener listener = new HttpListener();
            // Both names resolve to the loopback address, so this listens on 127.0.0.1:8088 alone.
            listener.Prefixes.Add("http://127.0.0.1:8088/");
            listener.Prefixes.Add("http://localhost:8088/");
            listener.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string page = PageName(context.Request.Url.AbsolutePath);
                if (page == null) context.Response.StatusCode = 404;
                page = page ?? "Not Found";
                string html = "<html><head><title>" + page + "</title></head><body><h1>"
                    + page + "</h1><p>Query: " + WebUtility.HtmlEncode(context.Request.Url.Query) + "</p></body></html>";
                byte[] body = Encoding.UTF8.GetBytes(html);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string PageName(string path)
        {
            switch (path.TrimEnd('/'))
            {
                case "": return "Control Panel";
                case "/mobile": return "Mobile Remote Scorer";
                case "/overlay": return "OBS Score Overlay";
                default: return null;
            }
        }
    }
}
