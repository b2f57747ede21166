// Part of the stand-ins for the outside services: a small JSON-over-HTTP server on loopback.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    /// <summary>Serves POST requests with a JSON body under http://127.0.0.1:{port}{root} and http://localhost:{port}{root}.</summary>
    public abstract class JsonServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        protected JsonServer(int port, string root)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}{root}");
            listener.Prefixes.Add($"http://localhost:{port}{root}");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public int Port { get; }
        /// <summary>Every call served, in order: the method and the request body.</summary>
        public System.Collections.Generic.List<(string method, JObject body)> Requests { get; } = new System.Collections.Generic.List<(string, JObject)>();

        /// <summary>Answers one call: the status code and the object to send back as JSON.</summary>
        protected abstract (int status, object body) Handle(string path, JObject request);

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            int status;
            object body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                var method = path.Substring(path.LastIndexOf('/') + 1);
                var request = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                lock (this)
                {
                    Requests.Add((method, request));
                    (status, body) = Handle(method, request);
                }
            }
            catch (Exception e)
            {
                (status, body) = (500, new { success = false, error_description = e.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();

        public static int FreePort()
        {
            var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
