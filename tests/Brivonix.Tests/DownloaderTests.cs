/*
 * Integration tests that run Downloader against a local TestServer, plus one file URL. They cover
 * naming, caching and revalidation, Vary, cookies, resume, eviction, retries, login, slow
 * transfers, cancel, pause and streamed POST replies. Each instance gets its own TempDir, removed
 * in Dispose, and first clears DownloaderManager's static state and credentials, so nothing cached
 * by an earlier test is reused. Tests run one at a time because that state is static. Most tests
 * go through Cached, which joins a downloader to the temp cache folder, and Run, which waits up to
 * a minute for the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Brivonix.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivonix.Tests
{
    /// <summary>
    /// Serialized as a data contract, so only members marked DataMember, here Name, reach the JSON
    /// body in the streamed POST test.
    /// </summary>
    [DataContract]
    public class Payload
    {
        [DataMember]
        public string Name { get; set; }
    }

    public sealed class DownloaderTests : IDisposable
    {
        /// <summary>
        /// 50000 bytes whose values vary: the byte cast keeps the low eight bits, so i = 40 gives
        /// 280, stored as 24. A block written at the wrong offset is therefore likely to change the
        /// compared contents.
        /// </summary>
        static readonly byte[] Body = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();

        readonly TempDir dir_ = new TempDir();

        public DownloaderTests()
        {
            // Clears in-memory cache data and stored logins; CacheAndCookiesComeBackFromCacheDb
            // uses the same call to force a reload from cache.db.
            DownloaderManager.ClearState();
            DownloaderManager.ClearCredentials();
        }

        public void Dispose()
        {
            dir_.Dispose();
        }

        /// <summary>
        /// A downloader joined as FetchRuntime's Request joins it.
        /// </summary>
        Downloader Cached(Func<WebRequest> requester, DownloaderOptions opts = DownloaderOptions.UseCache)
        {
            var dl = new Downloader(requester, opts);
            dl.SetCacheDir(dir_.Path, "");
            return dl;
        }

        Downloader Cached(string url, DownloaderOptions opts = DownloaderOptions.UseCache)
        {
            return Cached(() => WebRequest.Create(url), opts);
        }

        static DownloadedArgs Run(Downloader dl)
        {
            var task = dl.Run();
            // The timeout turns a hung download into a failed assertion instead of a stuck run;
            // Result then rethrows a fault as AggregateException.
            Assert.True(task.Wait(60000), "download timed out");
            return task.Result;
        }

        [Fact]
        public void DownloadsIntoFolderUnderTheServersName()
        {
            using (var server = new TestServer(ctx =>
            {
                // The file name comes from Content-Disposition, not from the URL path "get"; this
                // test uses SetDownloadDir instead of a cache folder.
                ctx.Response.Headers["Content-Disposition"] = "attachment; filename=\"runtime.msi\"";
                TestServer.Send(ctx, Body);
            }))
            {
                var dl = new Downloader(() => WebRequest.Create(server.Url + "get"), DownloaderOptions.UseCache);
                dl.SetDownloadDir(dir_.Path);
                long started = 0, progress = 0;
                dl.DownloadStart += (s, e) => started = e.ContentLength;
                dl.Progress += (s, e) => progress += e.ByteCount;

                var result = Run(dl);

                Assert.Equal(Path.Combine(dir_.Path, "runtime.msi"), result.LocalFile);
                Assert.Equal(Body, File.ReadAllBytes(result.LocalFile));
                // DownloadStart reports the announced Content-Length, and the Progress counts must
                // add up to the whole body.
                Assert.Equal(Body.Length, started);
                Assert.Equal(Body.Length, progress);
            }
        }

        [Fact]
        public void SecondRunRevalidatesTheCachedFile()
        {
            using (var server = new TestServer(ctx => TestServer.SendFile(ctx, Body)))
            {
                // The first run writes cache.db and names the file after the last URL segment.
                var first = Run(Cached(server.Url + "runtime.msi"));
                Assert.True(File.Exists(Path.Combine(dir_.Path, "cache.db")));
                Assert.Equal(Path.Combine(dir_.Path, "runtime.msi"), first.LocalFile);

                var second = Run(Cached(server.Url + "runtime.msi"));

                // The second run revalidates: the server's 304 ends with NotModified and the same
                // cached file.
                Assert.Equal(HttpStatusCode.NotModified, second.ResultCode);
                Assert.Equal(first.LocalFile, second.LocalFile);
                Assert.Equal(Body, File.ReadAllBytes(second.LocalFile));
                // Requests[1] is the revalidation; its If-None-Match and If-Modified-Since echo
                // the ETag and Last-Modified from the first response.
                var conditional = server.Requests[1];
                Assert.Equal("\"v1\"", conditional["If-None-Match"]);
                Assert.Equal("Mon, 01 Jun 2026 10:00:00 GMT", conditional["If-Modified-Since"]);
            }
        }

        [Fact]
        public void FreshEntryIsServedWithoutRequest()
        {
            using (var server = new TestServer(ctx =>
            {
                // max-age=3600 makes CacheInfo.FreshUntil set Expires an hour ahead, so the second
                // run is answered from the cache.
                ctx.Response.Headers["Cache-Control"] = "public, max-age=3600";
                TestServer.SendFile(ctx, Body);
            }))
            {
                Run(Cached(server.Url + "runtime.msi"));
                var second = Run(Cached(server.Url + "runtime.msi"));

                // Only the first run reached the server, yet the cached answer still reports
                // NotModified.
                Assert.Single(server.Requests);
                Assert.Equal(HttpStatusCode.NotModified, second.ResultCode);
                Assert.Equal(Body, File.ReadAllBytes(second.LocalFile));
            }
        }

        [Fact]
        public void CacheReloadAsksAgainWithoutValidators()
        {
            using (var server = new TestServer(ctx => TestServer.SendFile(ctx, Body)))
            {
                Run(Cached(server.Url + "runtime.msi"));
                // CacheReload sends Cache-Control: no-cache without validators, so the server
                // returns the full body with OK.
                var reload = Run(Cached(server.Url + "runtime.msi", DownloaderOptions.UseCache | DownloaderOptions.CacheReload));

                Assert.Equal(HttpStatusCode.OK, reload.ResultCode);
                Assert.Equal("no-cache", server.Requests[1]["Cache-Control"]);
                Assert.Null(server.Requests[1]["If-None-Match"]);
                Assert.Null(server.Requests[1]["If-Modified-Since"]);
            }
        }

        [Fact]
        public void NotModifiedKeepsWhatItDoesNotCarry()
        {
            int attempts = 0;
            using (var server = new TestServer(ctx =>
            {
                // Counts requests atomically across handler calls; the first request gets the
                // file, and later ones get a bare 304 with no validators.
                if (Interlocked.Increment(ref attempts) == 1)
                    TestServer.SendFile(ctx, Body);
                else
                    ctx.Response.StatusCode = 304;
            }))
            {
                var url = server.Url + "runtime.msi";
                Run(Cached(url));
                Assert.Equal(HttpStatusCode.NotModified, Run(Cached(url)).ResultCode);

                // With no Vary header, CacheInfo.Init leaves VaryHeaders empty, so Matches is true
                // for any request and Find returns the single entry.
                var entry = CacheDatabase.LoadCacheInfo(dir_.Path).Find(WebRequest.Create(url));
                // The 304 carries no ETag, Last-Modified or length, and CacheInfo.Update changes
                // each only when the response has it, so the first response's values survive.
                Assert.Equal("\"v1\"", entry.Entity);
                // HttpWebResponse.LastModified is in local time, hence the comparison in UTC.
                Assert.Equal(new DateTime(2026, 6, 1, 10, 0, 0, DateTimeKind.Utc), entry.LastModified.ToUniversalTime());
                Assert.Equal(Body.Length, entry.ContentLength);
            }
        }

        [Fact]
        public void VaryKeepsVariantsApart()
        {
            using (var server = new TestServer(ctx =>
            {
                // Every response varies by X-Edition, so each cache entry records that request
                // header's value.
                ctx.Response.Headers["Vary"] = "X-Edition";
                TestServer.SendFile(ctx, Body);
            }))
            {
                Func<string, Downloader> edition = name => Cached(() =>
                {
                    var req = WebRequest.Create(server.Url + "runtime.msi");
                    req.Headers["X-Edition"] = name;
                    return req;
                });
                Run(edition("home"));
                Run(edition("pro"));
                Run(edition("home"));

                // "pro" matches no stored entry, whose recorded X-Edition is "home", so request
                // two goes out unconditional; the third request, "home" again, finds the first
                // entry and sends its ETag.
                Assert.Null(server.Requests[1]["If-None-Match"]);
                Assert.Equal("\"v1\"", server.Requests[2]["If-None-Match"]);
            }
        }

        [Fact]
        public void CacheAndCookiesComeBackFromCacheDb()
        {
            using (var server = new TestServer(ctx =>
            {
                ctx.Response.Headers["Set-Cookie"] = "session=abc; Path=/";
                TestServer.SendFile(ctx, Body);
            }))
            {
                Run(Cached(server.Url + "runtime.msi"));
                // Dropping in-memory state makes the next run read entries and cookies back from
                // cache.db.
                DownloaderManager.ClearState();

                var second = Run(Cached(server.Url + "runtime.msi"));

                Assert.Equal(HttpStatusCode.NotModified, second.ResultCode);
                Assert.Equal("\"v1\"", server.Requests[1]["If-None-Match"]);
                // The cookie set by the first response is sent again after the reload.
                Assert.Contains("session=abc", server.Requests[1]["Cookie"]);
            }
        }

        [Fact]
        public void CutDownloadIsResumedWithRange()
        {
            int attempts = 0;
            using (var server = new TestServer(ctx =>
            {
                if (Interlocked.Increment(ref attempts) == 1)
                {
                    // The first reply promises the full length and an ETag, flushes 20000 bytes,
                    // waits so they reach the client, then drops the connection.
                    ctx.Response.Headers["ETag"] = "\"v1\"";
                    ctx.Response.ContentLength64 = Body.Length;
                    ctx.Response.OutputStream.Write(Body, 0, 20000);
                    ctx.Response.OutputStream.Flush();
                    Thread.Sleep(200);
                    TestServer.Cut(ctx);
                    return;
                }
                TestServer.SendFile(ctx, Body);
            }))
            {
                var result = Run(Cached(server.Url + "runtime.msi"));

                // A resumed download ends with PartialContent; CacheInfo.Update then takes the
                // entry's length from the total after the slash in Content-Range.
                Assert.Equal(HttpStatusCode.PartialContent, result.ResultCode);
                Assert.Equal(Body, File.ReadAllBytes(result.LocalFile));
                var resumed = server.Requests.Last();
                // The resume asks from a nonzero offset and sends If-Range with the stored ETag,
                // so under HTTP rules a changed file would come back whole.
                Assert.StartsWith("bytes=", resumed["Range"]);
                Assert.NotEqual("bytes=0-", resumed["Range"]);
                Assert.Equal("\"v1\"", resumed["If-Range"]);
            }
        }

        [Fact]
        public void OldestFileLeavesAFullCache()
        {
            using (var server = new TestServer(ctx => TestServer.SendFile(ctx, Body)))
            {
                var old = Run(Cached(server.Url + "old.bin")).LocalFile;
                // An access time one day back makes this the older of the two files.
                File.SetLastAccessTime(old, DateTime.Now.AddDays(-1));
                // A limit of 100000 bytes, twice one body, which the test expects the second
                // download to push the cache past.
                DownloaderManager.SetMaximumCacheSize(dir_.Path, 2 * Body.Length);

                var recent = Run(Cached(server.Url + "recent.bin")).LocalFile;

                // The older file is deleted and its entry dropped from cache.db, while the newer
                // one stays.
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
                var db = CacheDatabase.LoadCacheInfo(dir_.Path);
                Assert.Null(db.Find(WebRequest.Create(server.Url + "old.bin")));
                Assert.NotNull(db.Find(WebRequest.Create(server.Url + "recent.bin")));
            }
        }

        [Fact]
        public void NotFoundCompletesWithoutFile()
        {
            using (var server = new TestServer(ctx => ctx.Response.StatusCode = 404))
            {
                // A 404 completes rather than faults, with no local file and nothing written.
                var result = Run(Cached(server.Url + "missing.msi"));

                Assert.Equal(HttpStatusCode.NotFound, result.ResultCode);
                Assert.Null(result.LocalFile);
                Assert.False(File.Exists(Path.Combine(dir_.Path, "missing.msi")));
            }
            using (var server = new TestServer(ctx => ctx.Response.StatusCode = 202))
            {
                // A 202 likewise completes, reporting its own status code.
                Assert.Equal(HttpStatusCode.Accepted, Run(Cached(server.Url + "later.msi")).ResultCode);
            }
        }

        [Fact]
        public void ServerErrorIsRetriedWithinMaxRetries()
        {
            int attempts = 0;
            using (var server = new TestServer(ctx =>
            {
                if (Interlocked.Increment(ref attempts) == 1)
                    ctx.Response.StatusCode = 500;
                else
                    TestServer.SendFile(ctx, Body);
            }))
            {
                var dl = Cached(server.Url + "runtime.msi");
                // One retry is allowed, so the 500 is retried and the second attempt succeeds.
                dl.MaxRetries = 1;

                var result = Run(dl);

                Assert.Equal(HttpStatusCode.OK, result.ResultCode);
                Assert.Equal(Body, File.ReadAllBytes(result.LocalFile));
            }
        }

        [Fact]
        public void ServerErrorPastMaxRetriesFaults()
        {
            using (var server = new TestServer(ctx => ctx.Response.StatusCode = 500))
            {
                var dl = Cached(server.Url + "runtime.msi");
                // With no retries, the first 500 faults the task with a WebException after a
                // single request.
                dl.MaxRetries = 0;

                var task = dl.Run();

                var e = Assert.Throws<AggregateException>(() => task.Wait(60000));
                Assert.IsType<WebException>(e.InnerException);
                Assert.Single(server.Requests);
            }
        }

        static TestServer LoginServer()
        {
            return new TestServer(ctx =>
            {
                // Only the expected Basic login passes; any other request gets a 401 with a Basic
                // challenge for realm "runtime".
                if (ctx.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("user:pass")))
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"runtime\"";
                    return;
                }
                TestServer.SendFile(ctx, Body);
            });
        }

        [Fact]
        public void LoginFromAuthErrorIsRetried()
        {
            using (var server = LoginServer())
            {
                var dl = Cached(server.Url + "runtime.msi");
                string realm = null;
                dl.AuthError += (s, e) =>
                {
                    // The handler sees the realm parsed from the challenge and supplies a
                    // credential, which the downloader uses on its next request.
                    realm = e.Realm.Realm;
                    e.Realm.Credential = new NetworkCredential("user", "pass");
                };

                var result = Run(dl);

                Assert.Equal("runtime", realm);
                Assert.Equal(HttpStatusCode.OK, result.ResultCode);
                Assert.Equal(Body, File.ReadAllBytes(result.LocalFile));
            }
        }

        [Fact]
        public void LoginRefusedWithoutHandlerFaults()
        {
            using (var server = LoginServer())
            {
                var task = Cached(server.Url + "runtime.msi").Run();

                var e = Assert.Throws<AggregateException>(() => task.Wait(60000));
                // Without a handler the task faults, and the WebException still holds the 401
                // response.
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)((WebException)e.InnerException).Response).StatusCode);
            }
        }

        /// <summary>
        /// A server that sends the first part of the body, then waits until release is set.
        /// </summary>
        static TestServer StallingServer(ManualResetEventSlim release)
        {
            return new TestServer(ctx =>
            {
                // Resumed requests carry Range and get SendFile's reply; first requests stall
                // after 10000 bytes.
                if (ctx.Request.Headers["Range"] != null)
                {
                    TestServer.SendFile(ctx, Body);
                    return;
                }
                ctx.Response.Headers["ETag"] = "\"v1\"";
                ctx.Response.ContentLength64 = Body.Length;
                ctx.Response.OutputStream.Write(Body, 0, 10000);
                ctx.Response.OutputStream.Flush();
                // Waits at most 30 s, so a handler whose test never sets release is freed only
                // then.
                release.Wait(30000);
                ctx.Response.OutputStream.Write(Body, 10000, Body.Length - 10000);
            });
        }

        [Fact]
        public void SlowDownloadIsRetriedWithRange()
        {
            using (var release = new ManualResetEventSlim())
            using (var server = StallingServer(release))
            {
                var dl = Cached(server.Url + "runtime.msi");
                // With a 500 timeout and SlowDownloadTrigger 100000, the stalled transfer is given
                // up and requested again.
                dl.Timeout = 500;
                dl.SlowDownloadTrigger = 100000;

                var result = Run(dl);

                Assert.Equal(Body, File.ReadAllBytes(result.LocalFile));
                // 10000 bytes had arrived, so the resume asks for bytes 10000 through 49999, the
                // last index of the 50000-byte body.
                Assert.Equal("bytes=10000-49999", server.Requests.Last()["Range"]);
                // Lets the stalled first handler finish instead of waiting out its 30 s.
                release.Set();
            }
        }

        [Fact]
        public void CancelEndsTheTaskCancelled()
        {
            using (var release = new ManualResetEventSlim())
            using (var server = StallingServer(release))
            {
                var dl = Cached(server.Url + "runtime.msi");
                // Cancel runs on another task, not inside the Progress callback.
                dl.Progress += (s, e) => Task.Run(() => dl.Cancel());

                var task = dl.Run();

                Assert.Throws<AggregateException>(() => task.Wait(60000));
                // Cancellation shows as a Canceled task, not as a fault.
                Assert.True(task.IsCanceled);
                release.Set();
            }
        }

        [Fact]
        public void PauseThenResumeFinishesTheFile()
        {
            using (var release = new ManualResetEventSlim())
            using (var server = StallingServer(release))
            {
                var dl = Cached(server.Url + "runtime.msi");
                int paused = 0;
                dl.Progress += (s, e) =>
                {
                    // Exchange lets only the first Progress event start the pause sequence.
                    if (Interlocked.Exchange(ref paused, 1) == 0)
                        Task.Run(() => { dl.Pause(); release.Set(); Thread.Sleep(500); dl.Resume(); });
                };

                var result = Run(dl);

                Assert.Equal(Body, File.ReadAllBytes(result.LocalFile));
                // The test expects Resume to issue at least one further request.
                Assert.True(server.Requests.Count >= 2);
            }
        }

        [Fact]
        public void StreamOnlyHandsThePostedReplyToTheHandler()
        {
            using (var server = new TestServer(ctx =>
            {
                var posted = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                TestServer.Send(ctx, System.Text.Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.ContentType + " " + posted));
            }))
            {
                var dl = Cached(() =>
                {
                    var req = WebRequest.Create(server.Url + "api");
                    req.Method = "POST";
                    return req;
                }, DownloaderOptions.UseCache | DownloaderOptions.StreamOnly);
                // Payload is sent as JSON with content type application/json, as the server's echo
                // in the assertion shows.
                dl.SetRequestBodyJSON(new Payload { Name = "x64" });
                string reply = null;
                // With StreamOnly, the reply body goes to this handler instead of a file.
                dl.SetStreamHandler(s => reply = new StreamReader(s).ReadToEnd());

                var result = Run(dl);

                Assert.Equal(HttpStatusCode.OK, result.ResultCode);
                Assert.Equal("POST application/json {\"Name\":\"x64\"}", reply);
            }
        }

        [Fact]
        public void FileUrlGivesTheSourcePath()
        {
            var source = Path.Combine(dir_.Path, "source.msi");
            File.WriteAllBytes(source, Body);

            // A file URL completes without a server: for an existing file LocalFile is the source
            // path itself, and for a missing one it is null.
            var found = Run(Cached(new Uri(source).AbsoluteUri));
            var missing = Run(Cached(new Uri(Path.Combine(dir_.Path, "none.msi")).AbsoluteUri));

            Assert.Equal(source, found.LocalFile);
            Assert.Null(missing.LocalFile);
        }
    }
}
