// A stand-in for the workshop site, not the site itself: it serves the browse pages and item pages
// that Program.Parse reads, built to its XPaths, from a tab-separated file of items
// (id, title, author, type, size), on http://localhost/ (port 80).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace WorkshopStub
{
    public class WorkshopServer
    {
        private readonly string[][] items;
        private readonly HttpListener listener = new HttpListener();

        public WorkshopServer(string file)
        {
            items = File.ReadAllLines(file).Where(line => line != "").Select(line => line.Split('\t')).ToArray();
            listener.Prefixes.Add("http://localhost/");
        }

        private static void Main(string[] args)
        {
            new WorkshopServer(args[0]).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var request = context.Request;
                string page = null;
                if (request.Url.AbsolutePath == "/workshop/browse/")
                {
                    // The appid in the query is ignored, so every item in the file is listed
                    // whatever game is asked for, whereas the real workshop lists only that app's
                    // items.
                    page = Browse(int.Parse(request.QueryString["p"] ?? "1"));
                }
                else if (request.Url.AbsolutePath == "/sharedfiles/filedetails/")
                {
                    var item = items.FirstOrDefault(i => i[0] == request.QueryString["id"]);
                    page = item == null ? null : Details(item);
                }
                context.Response.StatusCode = page == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes("<html><body>" + page + "</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // profileBlock/div: div[2]/div[2] holds the range, div[3] to div[12] hold three cells each.
        private string Browse(int p)
        {
            int first = (p - 1) * 30;
            var page = items.Skip(first).Take(30).ToArray();
            var html = new StringBuilder("<div id=\"profileBlock\"><div><div></div><div><div></div><div>Showing "
                + (first + 1) + "-" + (first + page.Length) + " of " + items.Length + " entries</div></div>");
            for (int i = 0; i < page.Length; i += 3)
            {
                html.Append("<div>");
                foreach (var item in page.Skip(i).Take(3))
                {
                    string link = "http://localhost/sharedfiles/filedetails/?id=" + item[0];
                    html.Append("<div><a href=\"" + link + "\"><div><img src=\"http://localhost/preview/" + item[0] + ".jpg\"></div></a>"
                        + "<a href=\"" + link + "\"><div>" + Text(item[1]) + "</div></a><div></div><div><a>" + Text(item[2]) + "</a></div></div>");
                }
                html.Append("</div>");
            }
            return html.Append("</div></div>").ToString();
        }

        // mainContents/div[11]/div/div[2]: div[2]/div/a the type, then the size at div[4]/div[2]/div[1],
        // or at div[3] when the item has no type.
        private static string Details(string[] item)
        {
            string type = item[3] == "" ? "" : "<div><div><a>" + Text(item[3]) + "</a></div></div>";
            return "<div id=\"mainContents\">" + string.Concat(Enumerable.Repeat("<div></div>", 10))
                + "<div><div><div></div><div><div></div>" + type + "<div></div><div><div></div><div><div>" + Text(item[4])
                + "</div></div></div></div></div></div></div>";
        }

        private static string Text(string text)
        {
            return text.Replace("&", "&amp;").Replace("\"", "&quot;");
        }
    }
}
