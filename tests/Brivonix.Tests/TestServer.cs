/*
 * Provides two disposable test fixtures: a loopback HTTP server and a throwaway temp folder.
 * TestServer picks a free port and starts listening, and a background thread takes each request
 * and runs it on the thread pool. That worker records a copy of the request's headers, calls the
 * test's handler and closes the response. Handlers build replies with Send, SendFile or Cut.
 * Disposing closes the listener, which ends the serving thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Brivonix.Tests
{
    /// <summary>
    /// Test helper: an HttpListener on 127.0.0.1 at a free port that hands each request to the
    /// test's handler and keeps the headers that each request carried.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener_ = new HttpListener();
        readonly Action<HttpListenerContext> handler_;

        public string Url { get; private set; }
        public List<NameValueCollection> Requests { get; } = new List<NameValueCollection>();

        public TestServer(Action<HttpListenerContext> handler)
        {
            handler_ = handler;
            // Port 0 lets the OS pick a free port, and the probe is stopped at once so
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener_.Prefixes.Add(Url);
            listener_.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener_.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    // GetContext blocks until a request arrives; after Dispose closes the listener
                    // it throws, and returning ends the thread.
                    ctx = listener_.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Pool threads may handle several requests at once, so additions to the list
                    // are serialized by locking on it.
                    lock (Requests)
                    {
                        Requests.Add(new NameValueCollection(ctx.Request.Headers));
                    }
                    try
                    {
                        handler_(ctx);
                        ctx.Response.Close();
                    }
                    catch
                    {
                        // If the handler throws, the response is aborted instead of closed; a
                        // failure of Abort itself is ignored.
                        try { ctx.Response.Abort(); } catch { }
                    }
                });
            }
        }

        public static void Send(HttpListenerContext ctx, byte[] body)
        {
            // Setting the length before writing sends a fixed Content-Length rather than chunked
            // encoding.
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Serves body as a cacheable file: ETag and Last-Modified, 304 when the request's
        /// If-None-Match matches, 206 for a Range.
        /// </summary>
        public static void SendFile(HttpListenerContext ctx, byte[] body, string etag = "\"v1\"")
        {
            var res = ctx.Response;
            res.Headers["ETag"] = etag;
            res.Headers["Last-Modified"] = "Mon, 01 Jun 2026 10:00:00 GMT";
            if (ctx.Request.Headers["If-None-Match"] == etag)
            {
                // No body is written; the worker's later Close sends only the headers.
                res.StatusCode = 304;
                return;
            }
            var range = ctx.Request.Headers["Range"];
            if (range != null)
            {
                // Only the start offset is read: for "bytes=10-" Substring(6) gives "10-", so from
                // is 10, and a 100-byte body is answered with bytes 10-99/100, 90 bytes long.
                var from = int.Parse(range.Substring(6).Split('-')[0]);
                res.StatusCode = 206;
                res.Headers["Content-Range"] = "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length;
                var part = new byte[body.Length - from];
                Array.Copy(body, from, part, 0, part.Length);
                body = part;
            }
            Send(ctx, body);
        }

        /// <summary>
        /// Cuts the connection off with a reset, as a failing network does; Mono's listener keeps
        /// its socket in the context's connection.
        /// </summary>
        public static void Cut(HttpListenerContext ctx)
        {
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            var connection = typeof(HttpListenerContext).GetField("cnc", field).GetValue(ctx);
            var socket = (Socket)connection.GetType().GetField("sock", field).GetValue(connection);
            // A zero linger timeout makes Close send a reset instead of a graceful shutdown.
            socket.LingerState = new LingerOption(true, 0);
            socket.Close();
        }

        public void Dispose()
        {
            listener_.Close();
        }
    }

    /// <summary>
    /// Test helper: a fresh folder under the temp folder, removed afterwards.
    /// </summary>
    sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brivonix-" + Guid.NewGuid().ToString("N"));

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            // The delete is recursive, and any failure is swallowed so Dispose does not throw.
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
