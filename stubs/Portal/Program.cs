// Starts the server replacement (PortalServer.cs) on a data folder: Portal <data folder> [port]
using System;
using System.Threading;

var server = new Portal.PortalServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"Listening as an HTTP proxy: http_proxy={server.ProxyUrl} https_proxy={server.ProxyUrl}");
Console.WriteLine($"Its root certificate: SSL_CERT_FILE={server.CaFile}");
Thread.Sleep(Timeout.Infinite);
