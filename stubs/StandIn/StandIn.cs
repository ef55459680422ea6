// Stand-in for the two hosts that FenreLia talks to, which these machines lack: the device's LEDM web
// server and the harvester template service. An HTTP server on 127.0.0.1 that serves the file at the
// request's path under a folder; a request whose query has productLine=X gets <path>/X.json. 404 where
// there is no such file.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace StandIn
{
    public static class StandInServer
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Serving {0} at http://127.0.0.1:{1}/", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts serving the folder's files at the port; closing the listener stops it
        /// </summary>
        public static HttpListener Start(int port, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener, folder)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, string folder)
        {
            while (listener.IsListening)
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
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                string productLine = context.Request.QueryString["productLine"];
                if (productLine != null)
                {
                    path += "/" + productLine + ".json";
                }
                string file = Path.Combine(folder, path);
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(body, 0, body.Length);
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
