/*
 * Accepts connections in a loop and handles each on the thread pool, so a paused download does not
 * hold up other requests. Each request is read up to the blank line that ends its headers, counted
 * in Requests, and answered with one response before the connection closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    // The tests' web server on 127.0.0.1, on a free port: serves Files by name, 404 for the rest.
    // With a Pause, the body goes out in 64 KB pieces with that pause after each.
    sealed class WebHost : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads the chosen one back.
        /// </summary>
        readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public int PauseMilliseconds;
        public int Requests;

        public WebHost()
        {
            m_listener.Start();
            _ = Accept();
        }

        public string Url(string name) => "http://127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port + "/" + name;

        async Task Accept()
        {
            while (true)
            {
                var client = await m_listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // From "GET /some.file HTTP/1.1" the second token is "/some.file", and trimming
                // the slash gives the key "some.file".
                string name = reader.ReadLine().Split(' ')[1].TrimStart('/');
                while (reader.ReadLine() != "")
                {
                }
                // Counted before the lookup, so 404 answers count too.
                Interlocked.Increment(ref Requests);

                bool found = Files.TryGetValue(name, out byte[] body);
                // An exact Content-Length with Connection: close tells the client where the body
                // ends.
                byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                                                      "\r\nContent-Length: " + (found ? body.Length : 0) + "\r\nConnection: close\r\n\r\n");
                try
                {
                    stream.Write(head, 0, head.Length);
                    // With 3 MB the loop writes 48 full pieces; Min shortens the last piece when
                    // the length is not a multiple of 64 KB.
                    for (int sent = 0; found && sent < body.Length; sent += 65536)
                    {
                        stream.Write(body, sent, Math.Min(65536, body.Length - sent));
                        Thread.Sleep(PauseMilliseconds);
                    }
                }
                catch (IOException)
                {
                    // The client stopped reading: a cancelled download.
                }
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending accept fail, which ends the Accept loop.
        /// </summary>
        public void Dispose() => m_listener.Stop();
    }
}
