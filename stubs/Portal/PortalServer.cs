// Replacement for the servers the app names: the portal, the lesson catalog, the content and
// file hosts, the help site and the connectivity check. It listens on 127.0.0.1 only, as an HTTP
// proxy: the app's URLs stay as written and http_proxy points them here, so each request names
// its full URL. Every reply is a lookup in a data folder:
//   users.json             the portal's profiles, each as the portal gives it, with its "password"
//   lessons/<id>.json      each lesson as the catalog gives it (absolute URLs of its files)
//   files/<host>/<path>    any other file, by the host and path of its URL
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Portal
{
    public class PortalServer : IDisposable
    {
        readonly TcpListener _listener;
        readonly string _dataFolder;

        public PortalServer(string dataFolder, int port = 0)
        {
            _dataFolder = dataFolder;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Serve);
        }

        public int Port { get; }
        public string ProxyUrl => $"http://127.0.0.1:{Port}";

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(client));
            }
        }

        // One request a connection: "METHOD <full URL> HTTP/1.1", headers, no body.
        void Handle(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var requestLine = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                var method = requestLine[0];
                var status = 200;
                var headers = "";
                byte[] body;
                try
                {
                    Console.WriteLine(string.Join(" ", requestLine));
                    (status, headers, body) = Reply(new Uri(requestLine[1]));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    (status, body) = (400, Encoding.UTF8.GetBytes("bad request"));
                }
                var head = $"HTTP/1.1 {status} {(status < 300 ? "OK" : status < 400 ? "Found" : "Error")}\r\n{headers}" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head));
                if (method != "HEAD")
                    stream.Write(body);
            }
        }

        (int, string, byte[]) Reply(Uri url)
        {
            var query = HttpUtility.ParseQueryString(url.Query);
            var path = url.AbsolutePath;

            if (url.Host == "connectivity-check.example")
                return (200, "", Text("ok"));
            if (path == "/security/login")
            {
                var user = FindUser("email", query["User"]);
                if (user != null && (string)user["password"] == query["Pin"])
                    return (200, "", Text("{\"result\":\"visa\"}"));
                return (403, "", Text("{\"result\":\"denied\"}"));
            }
            if (path == "/panama/login" && FindUser("passport", query["id"]) != null)
                return (302, $"Location: http://{url.Host}/panama/profile?id={Uri.EscapeDataString(query["id"])}\r\n" +
                    $"Set-Cookie: session={Guid.NewGuid():N}; Path=/\r\n", Text(""));
            if (path.StartsWith("/panama/profile") && FindUser("passport", query["id"]) is JObject found)
            {
                var profile = (JObject)found.DeepClone();
                profile.Remove("password");
                return (200, "", Text(new JArray(profile).ToString()));
            }
            var lessonFile = DataFile("lessons", path.Split('/').Last() + ".json");
            if (path.Contains("/download/") && File.Exists(lessonFile))
                return (200, "", Text("[" + File.ReadAllText(lessonFile) + "]"));
            var file = DataFile("files", url.Host + path);
            if (File.Exists(file))
                return (200, "", File.ReadAllBytes(file));
            return (404, "", Text("not found"));
        }

        static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

        string DataFile(string folder, string relativePath)
        {
            var root = Path.GetFullPath(Path.Combine(_dataFolder, folder)) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(relativePath).TrimStart('/')));
            return full.StartsWith(root, StringComparison.Ordinal) ? full : root;
        }

        JToken FindUser(string field, string value)
        {
            var usersFile = Path.Combine(_dataFolder, "users.json");
            if (value == null || !File.Exists(usersFile))
                return null;
            return JArray.Parse(File.ReadAllText(usersFile)).FirstOrDefault(u => (string)u[field] == value);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
