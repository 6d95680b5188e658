/*
 * Unit tests for smaller parts: file naming from a response, auth challenge parsing, architecture
 * names, StreamCopy's per-block transform, counting and stopping, cluster rounding in
 * FileSystem.DirSpace, and FileLogger output. FakeResponse supplies only a URI and an optional
 * Content-Disposition, so CalculateFilename runs without a network. Challenge gets a real 401
 * response from a TestServer to build AuthSettingsInfo from.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Brivonix.Utils;
using Brivonix.Web;
using Xunit;

namespace Brivonix.Tests
{
    /// <summary>
    /// Test helper: a response with only the headers and address that a rule reads.
    /// </summary>
    sealed class FakeResponse : WebResponse
    {
        readonly WebHeaderCollection headers_ = new WebHeaderCollection();
        readonly Uri uri_;

        public FakeResponse(string uri, string contentDisposition = null)
        {
            uri_ = new Uri(uri);
            if (contentDisposition != null)
                headers_["Content-Disposition"] = contentDisposition;
        }

        public override WebHeaderCollection Headers { get { return headers_; } }
        public override Uri ResponseUri { get { return uri_; } }
    }

    public sealed class RulesTests
    {
        [Fact]
        public void CalculateFilenameFollowsDispositionThenPath()
        {
            // A quoted filename from the disposition wins over the URL path's last segment "b".
            Assert.Equal("setup.msi", DownloaderManager.CalculateFilename(new FakeResponse("http://h/a/b", "attachment; filename=\"setup.msi\"")));
            // Unquoted names keep their spaces and end at the semicolon.
            Assert.Equal("runtime setup.msi", DownloaderManager.CalculateFilename(new FakeResponse("http://h/a/b", "attachment; filename=runtime setup.msi;")));
            // An empty path gives "root", and a path ending in "/" gives "dir_index".
            Assert.Equal("root", DownloaderManager.CalculateFilename(new FakeResponse("http://h/")));
            Assert.Equal("dir_index", DownloaderManager.CalculateFilename(new FakeResponse("http://h/a/dir/")));
            // Directory parts, whether "../" in the disposition or an encoded %2F in the path, are
            // stripped to the last name, so the file stays in the target folder.
            Assert.Equal("setup.msi", DownloaderManager.CalculateFilename(new FakeResponse("http://h/a/b", "attachment; filename=\"../../setup.msi\"")));
            Assert.Equal("setup.msi", DownloaderManager.CalculateFilename(new FakeResponse("http://h/a/..%2F..%2Fsetup.msi")));
        }

        static AuthSettingsInfo Challenge(params string[] challenges)
        {
            using (var server = new TestServer(ctx =>
            {
                ctx.Response.StatusCode = 401;
                foreach (var c in challenges)
                    ctx.Response.Headers.Add("WWW-Authenticate", c);
            }))
            {
                // GetResponse throws WebException on a 401, and its Response still carries the
                // challenge headers.
                var e = Assert.Throws<WebException>(() => WebRequest.Create(server.Url + "x").GetResponse());
                return new AuthSettingsInfo(e.Response);
            }
        }

        [Fact]
        public void AuthSettingsTakeRealmAndTypeFromChallenge()
        {
            // Given Negotiate and Basic, the expected type and realm are those of the Basic
            // challenge, and Server holds the host and port.
            var basic = Challenge("Negotiate", "Basic realm=\"runtime\"");
            Assert.Equal("Basic", basic.AuthType);
            Assert.Equal("runtime", basic.Realm);
            Assert.StartsWith("127.0.0.1:", basic.Server);

            // A challenge with no realm gives a null Realm.
            var bare = Challenge("Negotiate");
            Assert.Equal("Negotiate", bare.AuthType);
            Assert.Null(bare.Realm);
        }

        [Fact]
        public void ArchFromNames()
        {
            // Names match case-insensitively; unlisted names such as ARM64, and null, give
            // Unknown.
            Assert.Equal(Arch.x64, ArchHelpers.From("AMD64"));
            Assert.Equal(Arch.x64, ArchHelpers.From("x64"));
            Assert.Equal(Arch.x86, ArchHelpers.From("X86"));
            Assert.Equal(Arch.Unknown, ArchHelpers.From("ARM64"));
            Assert.Equal(Arch.Unknown, ArchHelpers.From((string)null));
            Assert.Equal(Arch.x64, ArchHelpers.From(ProcessorArchitecture.Amd64));
            Assert.Equal(Arch.Unknown, ArchHelpers.From(ProcessorArchitecture.Arm));
        }

        [Fact]
        public void StreamCopyModifiesAndCountsEveryBlock()
        {
            var data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            var dest = new MemoryStream();
            // The callback gets the buffer and the count filled in it. With 1000-byte blocks, the
            // 10000 bytes pass through ten calls, each byte XOR 0xff, so 3 becomes 252.
            var copy = new StreamCopy(new MemoryStream(data), dest, (buf, n) =>
            {
                for (int i = 0; i < n; i++) buf[i] ^= 0xff;
            }, 1000);
            long written = 0;
            copy.BytesWritten += (s, e) => written += e.ByteCount;

            // EndCopy waits for the copy started by BeginCopy and rethrows its exception.
            copy.EndCopy(copy.BeginCopy(null, null));

            Assert.Equal(data.Select(b => (byte)(b ^ 0xff)), dest.ToArray());
            Assert.Equal(data.Length, written);
        }

        [Fact]
        public void StreamCopyStopEndsWithCancellation()
        {
            // A null modifier copies the bytes unchanged; Stop from the first BytesWritten ends
            // the copy with OperationCanceledException.
            var copy = new StreamCopy(new MemoryStream(new byte[10000]), new MemoryStream(), null, 1000);
            copy.BytesWritten += (s, e) => copy.Stop();

            Assert.Throws<OperationCanceledException>(() => copy.EndCopy(copy.BeginCopy(null, null)));
        }

        [Fact]
        public void DirSpaceRoundsEachFileUpToTheCluster()
        {
            using (var dir = new TempDir())
            {
                File.WriteAllBytes(Path.Combine(dir.Path, "one"), new byte[1]);
                var fs = new FileSystem(dir.Path);
                // One 1-byte file occupies one cluster, so this measures the cluster size.
                var cluster = fs.DirSpace(".");
                Assert.True(cluster >= 512);

                Directory.CreateDirectory(Path.Combine(dir.Path, "sub"));
                // cluster + 1 bytes need two clusters, giving three in the whole tree and two in
                // "sub"; with 4096-byte clusters, that is 12288 and 8192.
                File.WriteAllBytes(Path.Combine(dir.Path, "sub", "more"), new byte[cluster + 1]);

                Assert.Equal(3 * cluster, fs.DirSpace("."));
                Assert.Equal(2 * cluster, fs.DirSpace("sub"));

                // An absolute path is measured the same whatever the FileSystem's base folder.
                Assert.Equal(3 * cluster, new FileSystem(Path.GetFileName(dir.Path)).DirSpace(dir.Path));
            }
        }

        [Fact]
        public void FileLoggerWritesStampedLines()
        {
            using (var dir = new TempDir())
            {
                var file = Path.Combine(dir.Path, "log.txt");
                var logger = new FileLogger(file);
                Log.AddLogger(logger);
                try
                {
                    Log.Add("first");
                    Log.Add(new AggregateException(new InvalidOperationException("inner one"), new IOException("inner two")));
                }
                finally
                {
                    // Removed in finally so the statically registered logger stops writing to a
                    // file in a folder about to be deleted.
                    Log.RemoveLogger(logger);
                }

                var text = File.ReadAllText(file);
                // Each line starts with a year/month/day time stamp to microseconds, then two
                // spaces and the message.
                Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{6}  first\r?\n\d{4}/\d\d/\d\d ", text);
                // An AggregateException is logged with its type name and each inner exception.
                Assert.Contains("System.AggregateException : ", text);
                Assert.Contains("System.InvalidOperationException: inner one", text);
                Assert.Contains("System.IO.IOException: inner two", text);
            }
        }
    }
}
