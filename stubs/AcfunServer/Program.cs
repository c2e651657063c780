// Stand-in for AcFun's servers api.acfun.tv, comment.acfun.tv and www.acfun.tv, which can't be reached here.
// Started as `AcfunServer PORT DATADIR`, it is an HTTP proxy on 127.0.0.1:PORT that answers for those hosts
// from DATADIR: videos/{id}.json, comments/{commentId}.json and accounts (lines "username password").
// www.acfun.tv is served over TLS with the certificate and key of www.acfun.tv.pem beside this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace AcfunServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "www.acfun.tv.pem"));
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client, args[1], certificate));
            }
        }

        static async Task ServeAsync(TcpClient client, string dataDir, X509Certificate2 certificate)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                var (method, target, body) = await ReadRequestAsync(stream);
                if (method == "CONNECT" && target == "www.acfun.tv:443")
                {
                    await WriteAsync(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(certificate);
                    stream = ssl;
                    (method, target, body) = await ReadRequestAsync(stream);
                    target = "https://www.acfun.tv" + target;
                }
                var answer = Answer(method, target, body, dataDir);
                var bytes = Encoding.UTF8.GetBytes(answer ?? "Not Found");
                await WriteAsync(stream, (answer == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
                    + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
            }
        }

        // The body of the answer to a request, or null for 404.
        static string Answer(string method, string target, string body, string dataDir)
        {
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)) return null;
            var path = Uri.UnescapeDataString(uri.AbsolutePath);
            string file = null;
            if (method == "GET" && uri.Scheme == "http" && uri.Host == "api.acfun.tv" && path.StartsWith("/videos/"))
            {
                file = Path.Combine(dataDir, "videos", Path.GetFileName(path) + ".json");
            }
            else if (method == "GET" && uri.Scheme == "http" && uri.Host == "comment.acfun.tv" && path.EndsWith(".json"))
            {
                file = Path.Combine(dataDir, "comments", Path.GetFileName(path));
            }
            else if (method == "POST" && uri.Scheme == "https" && path == "/login.aspx")
            {
                var form = body.Split('&').Select(p => p.Split('=', 2))
                    .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
                var accounts = Path.Combine(dataDir, "accounts");
                var pair = form.GetValueOrDefault("username") + " " + form.GetValueOrDefault("password");
                var success = File.Exists(accounts) && File.ReadLines(accounts).Any(l => l.Trim() == pair);
                return success ? "{\"success\":true}" : "{\"success\":false}";
            }
            return file != null && File.Exists(file) ? File.ReadAllText(file) : null;
        }

        // Reads a request line, its headers and a body of Content-Length bytes.
        static async Task<(string, string, string)> ReadRequestAsync(Stream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
            {
                head.Append((char)one[0]);
            }
            var lines = head.ToString().Split("\r\n");
            var length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(l => int.Parse(l.Substring(15))).FirstOrDefault();
            var body = new byte[length];
            await stream.ReadExactlyAsync(body);
            var request = lines[0].Split(' ');
            return (request[0], request.Length > 1 ? request[1] : "", Encoding.UTF8.GetString(body));
        }

        static async Task WriteAsync(Stream stream, string text)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        }
    }
}
