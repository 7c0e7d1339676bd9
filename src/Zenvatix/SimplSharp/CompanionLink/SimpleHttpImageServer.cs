using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Zenvatix.SimplSharp.CompanionLink
{
    /// <summary>
    /// Serves now-playing artwork over HTTP, one path per name, several names on one port. Each
    /// request gets the bytes that the name's source returns at that moment (404 while it returns
    /// null). The URL's host is the ZENVATIX_IMAGE_HOST environment variable, else this machine's
    /// host name.
    /// </summary>
    public static class SimpleHttpImageServer
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<int, HttpListener> Listeners = new Dictionary<int, HttpListener>();
        private static readonly Dictionary<string, Func<byte[]>> Sources = new Dictionary<string, Func<byte[]>>();

        /// <summary>
        /// Serves the name's image on the port and returns its key: the port and the path.
        /// </summary>
        public static string BeginSimpleHttpServer(string name, ushort basePort, Func<byte[]> getImage)
        {
            string key = basePort + "/" + Uri.EscapeDataString(name) + "/artwork";
            lock (Sync)
            {
                if (!Listeners.ContainsKey(basePort))
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add("http://+:" + basePort + "/");
                    listener.Start();
                    Listeners.Add(basePort, listener);
                    new Thread(() => Serve(listener, basePort)) { IsBackground = true }.Start();
                }

                Sources[key] = getImage;
            }

            return key;
        }

        public static string GetHttpImageAddress(string key)
        {
            string host = Environment.GetEnvironmentVariable("ZENVATIX_IMAGE_HOST");
            return "http://" + (string.IsNullOrEmpty(host) ? Dns.GetHostName() : host) + ":" + key;
        }

        /// <summary>
        /// Stops serving the key's name, and closes its port when no name is left on it.
        /// </summary>
        public static void StopSimpleHttpServer(string key)
        {
            lock (Sync)
            {
                Sources.Remove(key);
                int port = int.Parse(key.Substring(0, key.IndexOf('/')));
                HttpListener listener;
                if (!new List<string>(Sources.Keys).Exists(k => k.StartsWith(port + "/")) && Listeners.TryGetValue(port, out listener))
                {
                    Listeners.Remove(port);
                    listener.Close();
                }
            }
        }

        private static void Serve(HttpListener listener, int port)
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

                Func<byte[]> source;
                lock (Sync)
                {
                    Sources.TryGetValue(port + context.Request.Url.AbsolutePath, out source);
                }

                byte[] image = source == null ? null : source();
                try
                {
                    context.Response.StatusCode = image == null ? 404 : 200;
                    if (image != null)
                    {
                        context.Response.ContentLength64 = image.Length;
                        context.Response.OutputStream.Write(image, 0, image.Length);
                    }

                    context.Response.Close();
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }
    }
}
