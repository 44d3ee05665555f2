// Stand-in for the web hosts imgtgr talks to: the file host pomf.se (upload.php), its download host
// a.pomf.se and the image search iqdb.org. Not those services: a small replacement that the program
// reaches as its http_proxy. Uploads are kept in memory; the search compares the image with the
// reference images of REFDIR, each tagged by the words of the .txt file of the same base name.
// usage: hosts.exe PORT REFDIR
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace hosts
{
    class Program
    {
        private static Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private static Encoding bytes = Encoding.GetEncoding(28591); //one char a byte
        private static string refdir;

        static void Main(string[] args)
        {
            refdir = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("hosts listening on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] body = null;
            string host = request.Url.Host;
            if (host == "pomf.se" && request.Url.AbsolutePath == "/upload.php" && request.HttpMethod == "POST")
            {
                response.ContentType = "application/json";
                body = Encoding.UTF8.GetBytes(Upload(request));
            }
            else if (host == "a.pomf.se")
            {
                files.TryGetValue(request.Url.AbsolutePath.TrimStart('/'), out body);
            }
            else if (host == "iqdb.org")
            {
                response.ContentType = "text/html";
                body = Encoding.UTF8.GetBytes(Search(request.QueryString["url"]));
            }
            if (body == null)
            {
                response.StatusCode = 404;
                return;
            }
            response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// keeps the part named files[] of a multipart body, lines ended by \r\n or \n
        /// </summary>
        private static string Upload(HttpListenerRequest request)
        {
            string boundary = "--" + Regex.Match(request.ContentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            string body = new StreamReader(request.InputStream, bytes).ReadToEnd();
            foreach (string part in body.Split(new[] {boundary}, StringSplitOptions.None))
            {
                Match head = Regex.Match(part, "\r?\n\r?\n");
                if (!head.Success || !part.Substring(0, head.Index).Contains("name=\"files[]\""))
                {
                    continue;
                }
                string data = Regex.Replace(part.Substring(head.Index + head.Length), "\r?\n\\z", "");
                string name = Guid.NewGuid().ToString("N").Substring(0, 8) + ".jpg";
                files[name] = bytes.GetBytes(data);
                return "{\"success\":true,\"files\":[{\"url\":\"" + name + "\"}]}";
            }
            return "{\"success\":false}";
        }

        /// <summary>
        /// result page: a table for each reference image at 50% similarity or more, best first
        /// </summary>
        private static string Search(string url)
        {
            byte[] image;
            Uri uri = new Uri(url);
            if (uri.Host != "a.pomf.se" || !files.TryGetValue(uri.AbsolutePath.TrimStart('/'), out image))
            {
                image = new WebClient().DownloadData(url);
            }
            byte[] grey = Grey(image);
            var matches = Directory.GetFiles(refdir).Where(x => Path.GetExtension(x) != ".txt" && File.Exists(Path.ChangeExtension(x, ".txt")))
                .Select(x => new {tags = File.ReadAllText(Path.ChangeExtension(x, ".txt")), similarity = Similarity(grey, Grey(File.ReadAllBytes(x)))})
                .Where(x => x.similarity >= 50).OrderByDescending(x => x.similarity).ToList();

            StringBuilder page = new StringBuilder("<html><body>");
            if (matches.Count == 0)
            {
                page.Append("<table><tr><th>No relevant matches</th></tr></table>");
            }
            for (int i = 0; i < matches.Count; i++)
            {
                string tags = string.Join(" ", matches[i].tags.Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
                page.AppendFormat("<table><tr><th>{0}</th></tr><tr><td><img src=\"thumb.jpg\" alt=\"Tags: {1}\"></td></tr><tr><td>{2}% similarity</td></tr></table>",
                    i == 0 ? "Best match" : "Additional match", WebUtility.HtmlEncode(tags), matches[i].similarity);
            }
            return page.Append("</body></html>").ToString();
        }

        /// <summary>
        /// the image reduced to 16x16 grey levels
        /// </summary>
        private static byte[] Grey(byte[] data)
        {
            using (Image image = Image.FromStream(new MemoryStream(data)))
            using (Bitmap small = new Bitmap(image, 16, 16))
            {
                byte[] grey = new byte[256];
                for (int i = 0; i < grey.Length; i++)
                {
                    Color c = small.GetPixel(i % 16, i / 16);
                    grey[i] = (byte) ((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
                }
                return grey;
            }
        }

        private static int Similarity(byte[] a, byte[] b)
        {
            double difference = a.Zip(b, (x, y) => Math.Abs(x - y)).Average();
            return (int) Math.Round(100 - difference * 100 / 255);
        }
    }
}
