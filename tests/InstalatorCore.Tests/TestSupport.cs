/*
 * Shared helpers for the tests. LocalServer is a minimal HTTP/1.1 server on the loopback address
 * that serves one connection at a time on a background thread and records each request. TestFiles
 * supplies unique temp folders, a port that nothing listens on, and a polling wait for work that
 * the code under test starts in the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests share the registry, the current folder and ProgramMode, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstalatorCore.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers every request with the text that respond gives,
    /// and records what it was sent. It also takes requests sent to it as a proxy.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// One recorded request. Url is the target exactly as it appears on the request line, which
        /// is a full URL when the server is used as a proxy.
        /// </summary>
        internal class Request
        {
            public string Method, Url, Authorization, Body;
        }

        /// <summary>
        /// Port 0 lets the operating system pick a free port; the constructor reads it back into
        /// Url.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public string Url { get; }
        public List<Request> Requests { get; } = new List<Request>();

        public LocalServer(Func<Request, string> respond)
        {
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            // A background thread does not keep the test process alive. The loop stops when
            // Dispose stops the listener.
            new Thread(() => Serve(respond)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Handles one connection at a time: it reads the headers, answers 100-continue, then reads
        /// exactly Content-Length body bytes and records the request before responding. Stopping
        /// the listener makes AcceptTcpClient throw SocketException, which ends the loop.
        /// </summary>
        private void Serve(Func<Request, string> respond)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                using (client)
                using (var stream = client.GetStream())
                {
                    var head = new StringBuilder();
                    // Each byte becomes one char, so the header block is read up to and including
                    // the blank line that ends it.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                        head.Append((char)stream.ReadByte());
                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // The request line is skipped. Header names match without regard to case, and
                    // only the first match is returned, trimmed. A missing header gives null.
                    string Header(string name) => lines.Skip(1).Where(p => p.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                        .Select(p => p.Substring(name.Length + 1).Trim()).FirstOrDefault();
                    // Clients that send Expect: 100-continue hold back the body until they get
                    // this interim reply.
                    if (Header("Expect") == "100-continue")
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    // Without a Content-Length header the body is taken as empty.
                    var body = new byte[int.Parse(Header("Content-Length") ?? "0")];
                    for (var read = 0; read < body.Length;)
                        read += stream.Read(body, read, body.Length - read);
                    var request = new Request
                    {
                        Method = lines[0].Split(' ')[0],
                        Url = lines[0].Split(' ')[1],
                        Authorization = Header("Authorization"),
                        Body = Encoding.UTF8.GetString(body)
                    };
                    lock (Requests)
                        Requests.Add(request);
                    var answer = Encoding.UTF8.GetBytes(respond(request));
                    // Every reply is 200 with a JSON content type, and Connection: close tells the
                    // client not to reuse the socket.
                    Write(stream, $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => listener.Stop();
    }

    internal static class TestFiles
    {
        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "InstalatorCore.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The port is released before it is returned, so connecting to it normally fails; the
        /// WindowsTests use this as an address where nothing answers.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// For work that the code starts and does not wait for, such as netsh.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            // The condition is tried up to 100 times, sleeping 100 ms after each failure, so it
            // gives up after about ten seconds. It returns true as soon as one check passes.
            for (var i = 0; i < 100; i++, Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }
    }
}
