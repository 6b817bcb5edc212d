// A stand-in for the launcher's outside services, which can't be had here: the file server (client/, launcher/),
// the launcher's API (servers/list, launcher/add/<ip>) and the external-IP service (ip), all answered from
// the data folder beside this program on http://127.0.0.1:<port>/. Start: mono PelraRa.Stubs.exe <port>
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PelraRa.Stubs
{
    public class StubServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();

        public StubServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            new StubServer(int.Parse(args[0]), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }
            catch (Exception) when (!listener.IsListening)
            {
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            if (path == "client/manifest.json")
                Send(context, Encoding.UTF8.GetBytes(Manifest()));
            else if (path == "servers/list")
            {
                context.Response.ContentType = "application/json; charset=utf-8";
                SendFile(context, Path.Combine(dataFolder, "servers.json"));
            }
            else if (path == "ip")
                Send(context, Encoding.UTF8.GetBytes(context.Request.RemoteEndPoint.Address.ToString()));
            else if (path.StartsWith("launcher/add/") && context.Request.HttpMethod == "POST")
            {
                string ip = path.Substring("launcher/add/".Length);
                lock (statuses)
                    statuses[ip] = context.Request.QueryString["text"];
                Console.WriteLine($"{ip}: online={context.Request.QueryString["text"]}");
                Send(context, new byte[0]);
            }
            else if (path.StartsWith("client/") || path.StartsWith("launcher/"))
                SendFile(context, Path.Combine(dataFolder, path));
            else
                Send(context, null);
        }

        private string Manifest()
        {
            string client = Path.Combine(dataFolder, "client");
            var manifest = new SortedDictionary<string, object>();
            foreach (string file in Directory.GetFiles(client, "*", SearchOption.AllDirectories))
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.OpenRead(file))
                {
                    string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                    manifest[file.Substring(client.Length + 1).Replace('\\', '/')] = new { md5 = hash, size = stream.Length };
                }
            }
            return JsonConvert.SerializeObject(manifest);
        }

        private static void SendFile(HttpListenerContext context, string filePath)
        {
            Send(context, File.Exists(filePath) ? File.ReadAllBytes(filePath) : null);
        }

        private static void Send(HttpListenerContext context, byte[] body)
        {
            if (body == null)
                context.Response.StatusCode = 404;
            else
                context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
