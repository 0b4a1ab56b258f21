// Replacement for the servers the app names: the portal, the lesson catalog, the content and
// file hosts, the help site, the connectivity check and the dashboard server. It listens on
// 127.0.0.1 only, as an HTTP proxy: the app's URLs stay as written and http_proxy points them
// here, so each request names its full URL. An https URL comes as CONNECT host:port; that
// connection is then served with TLS, under a certificate for the host issued by a root that the
// server makes when it starts and writes to portal-ca.pem in the data folder, for the client to
// trust. Every reply is a lookup in a data folder:
//   users.json             the portal's profiles, each as the portal gives it, with its "password"
//   lessons/<id>.json      each lesson as the catalog gives it (absolute URLs of its files)
//   files/<host>/<path>    any other file, by the host and path of its URL
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
        readonly X509Certificate2 _root;
        readonly ConcurrentDictionary<string, X509Certificate2> _hostCertificates = new ConcurrentDictionary<string, X509Certificate2>();

        public PortalServer(string dataFolder, int port = 0)
        {
            _dataFolder = dataFolder;
            var request = new CertificateRequest("CN=Portal replacement root", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            _root = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
            File.WriteAllText(CaFile, _root.ExportCertificatePem());
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Serve);
        }

        public int Port { get; }
        public string ProxyUrl => $"http://127.0.0.1:{Port}";
        public string CaFile => Path.Combine(_dataFolder, "portal-ca.pem");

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

        // One request a connection: "METHOD <full URL> HTTP/1.1", headers, no body; or
        // "CONNECT host:port", then over TLS "METHOD <path> HTTP/1.1", headers, no body.
        void Handle(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                var requestLine = ReadRequest(stream);
                var baseUrl = (Uri)null;
                if (requestLine[0] == "CONNECT")
                {
                    Console.WriteLine(string.Join(" ", requestLine));
                    baseUrl = new Uri("https://" + requestLine[1]);
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    var tls = new SslStream(stream);
                    try
                    {
                        tls.AuthenticateAsServer(_hostCertificates.GetOrAdd(baseUrl.Host, CertificateFor));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        return;
                    }
                    stream = tls;
                    requestLine = ReadRequest(stream);
                }
                var method = requestLine[0];
                var status = 200;
                var headers = "";
                byte[] body;
                try
                {
                    Console.WriteLine(string.Join(" ", requestLine));
                    (status, headers, body) = Reply(baseUrl == null ? new Uri(requestLine[1]) : new Uri(baseUrl, requestLine[1]));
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

        // The request line, split; the headers are read and dropped.
        static string[] ReadRequest(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            return requestLine;
        }

        X509Certificate2 CertificateFor(string host)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var serial = Guid.NewGuid().ToByteArray();
            using (var issued = request.Create(_root, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), serial))
                return issued.CopyWithPrivateKey(key);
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
