// Stand-in for the update server, which can't be had here: serves the files of a folder by the
// request URL's path (query ignored), 404 for a missing file. Usage: UpdateServer <folder> <port>
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    internal class Program
    {
        static void Main(string[] args)
        {
            var root = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Serving " + root + " on port " + args[1]);
            while (true)
            {
                var context = listener.GetContext();
                var path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
