// Stand-in for the app's web services, which can't be had here: the HTTP proxy the app's HttpClient is pointed at.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Server
{
    /// <summary>
    /// Listens on 127.0.0.1 as an HTTP proxy: absolute-form requests are answered directly,
    /// CONNECT tunnels are answered with TLS for the requested host, signed by our CA.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Services services;
        private readonly List<string> log = new List<string>();
        private readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public int Port { get; private set; }

        /// <summary>A snapshot of the lines printed so far, one per request.</summary>
        public IReadOnlyList<string> Log
        {
            get { lock (log) { return log.ToArray(); } }
        }

        public static WebServer Start(int port, string dataFile, string caFile)
        {
            if (string.IsNullOrEmpty(dataFile)) throw new ArgumentException("A data file is needed.", "dataFile");
            if (string.IsNullOrEmpty(caFile)) throw new ArgumentException("A CA file is needed.", "caFile");
            return new WebServer(port, dataFile, caFile);
        }

        private WebServer(int port, string dataFile, string caFile)
        {
            services = new Services(dataFile);
            string caPath = Path.GetFullPath(caFile);
            Directory.CreateDirectory(Path.GetDirectoryName(caPath));
            File.WriteAllText(caPath + ".tmp", CertificateAuthority.Shared.CaPem());
            File.Move(caPath + ".tmp", caPath, true);

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            if (stopping.IsCancellationRequested) return;
            stopping.Cancel();
            listener.Stop();
            foreach (TcpClient client in clients.Keys) client.Dispose();
        }

        private void Record(string line)
        {
            Console.Out.WriteLine(line);
            lock (log) { log.Add(line); }
        }

        private async Task AcceptLoopAsync()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping.Token); }
                catch (Exception) { return; }
                clients[client] = true;
                _ = Task.Run(() => ServeClientAsync(client));
            }
        }

        private async Task ServeClientAsync(TcpClient client)
        {
            try
            {
                await ServeAsync(client.GetStream(), null);
            }
            catch (Exception)
            {
                // The client went away, gave up on the TLS handshake, or the server stopped.
            }
            finally
            {
                clients.TryRemove(client, out _);
                client.Dispose();
            }
        }

        /// <summary>Serves requests on one connection (or one tunnel) until it closes.</summary>
        private async Task ServeAsync(Stream stream, string tunnelHost)
        {
            RequestReader reader = new RequestReader(stream);
            while (true)
            {
                string requestLine = await reader.ReadLineAsync();
                if (requestLine == null) return;
                if (requestLine.Length == 0) continue;
                string[] parts = requestLine.Split(' ');
                if (parts.Length != 3) return;
                string method = parts[0].ToUpperInvariant(), target = parts[1], version = parts[2];

                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                while ((line = await reader.ReadLineAsync()) != null && line.Length > 0)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                if (line == null) return;

                if (method == "CONNECT" && tunnelHost == null)
                {
                    await TunnelAsync(stream, target);
                    return;
                }

                byte[] body = await reader.ReadBodyAsync(headers);
                string host, pathAndQuery;
                if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Uri uri = new Uri(target);
                    host = uri.Host;
                    pathAndQuery = uri.PathAndQuery;
                }
                else
                {
                    string hostHeader;
                    host = tunnelHost ?? (headers.TryGetValue("Host", out hostHeader) ? hostHeader : "");
                    host = StripPort(host);
                    pathAndQuery = target;
                }
                int question = pathAndQuery.IndexOf('?');
                string path = question < 0 ? pathAndQuery : pathAndQuery.Substring(0, question);
                string query = question < 0 ? "" : pathAndQuery.Substring(question + 1);

                Reply reply = services.Handle(method, tunnelHost != null ? "https" : "http", host, path, ParseQuery(query), Encoding.UTF8.GetString(body));
                Record(reply.LogLine);

                string connection;
                bool close = version == "HTTP/1.0"
                    || (headers.TryGetValue("Connection", out connection) && connection.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0);
                byte[] payload = Encoding.UTF8.GetBytes(reply.Json);
                string head = "HTTP/1.1 " + reply.Status + (reply.Status == 200 ? " OK" : " Not Found") + "\r\n"
                    + "Content-Type: application/json; charset=utf-8\r\n"
                    + "Content-Length: " + payload.Length + "\r\n"
                    + "Connection: " + (close ? "close" : "keep-alive") + "\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(payload);
                await stream.FlushAsync();
                if (close) return;
            }
        }

        private async Task TunnelAsync(Stream stream, string target)
        {
            string host = StripPort(target);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            await stream.FlushAsync();
            using (SslStream tls = new SslStream(stream, true))
            {
                SslServerAuthenticationOptions options = new SslServerAuthenticationOptions
                {
                    ServerCertificate = CertificateAuthority.Shared.ForHost(host),
                    ClientCertificateRequired = false
                };
                await tls.AuthenticateAsServerAsync(options, stopping.Token);
                await ServeAsync(tls, host);
            }
        }

        private static string StripPort(string hostAndPort)
        {
            int colon = hostAndPort.LastIndexOf(':');
            return colon > 0 ? hostAndPort.Substring(0, colon) : hostAndPort;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                values[name] = equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1));
            }
            return values;
        }
    }

    /// <summary>Reads request lines, headers and Content-Length bodies from a stream, with its own buffer.</summary>
    internal sealed class RequestReader
    {
        private readonly Stream stream;
        private byte[] buffer = new byte[16384];
        private int start, end;

        public RequestReader(Stream stream) { this.stream = stream; }

        public async Task<string> ReadLineAsync()
        {
            while (true)
            {
                int newline = Array.IndexOf(buffer, (byte)'\n', start, end - start);
                if (newline >= 0)
                {
                    string line = Encoding.UTF8.GetString(buffer, start, newline - start).TrimEnd('\r');
                    start = newline + 1;
                    return line;
                }
                if (end - start > 1 << 20) throw new IOException("Header line too long.");
                if (!await FillAsync()) return null;
            }
        }

        public async Task<byte[]> ReadBodyAsync(Dictionary<string, string> headers)
        {
            string value;
            int length;
            if (headers.TryGetValue("Content-Length", out value) && int.TryParse(value, out length) && length > 0)
                return await ReadExactAsync(length);
            return new byte[0];
        }

        private async Task<byte[]> ReadExactAsync(int count)
        {
            byte[] result = new byte[count];
            int done = Math.Min(count, end - start);
            Buffer.BlockCopy(buffer, start, result, 0, done);
            start += done;
            if (done < count) await stream.ReadExactlyAsync(result, done, count - done);
            return result;
        }

        private async Task<bool> FillAsync()
        {
            if (start > 0)
            {
                Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                end -= start;
                start = 0;
            }
            if (end == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            int read = await stream.ReadAsync(buffer, end, buffer.Length - end);
            end += read;
            return read > 0;
        }
    }
}
