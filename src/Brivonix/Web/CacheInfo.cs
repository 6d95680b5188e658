using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace Brivonix.Web
{
    /// <summary>
    /// One cached variant of a URL: where its file lies, its validators and how long it stays
    /// fresh. Stored in cache.db by CacheDatabase.
    /// </summary>
    [DataContract]
    public class CacheInfo
    {
        /// <summary>
        /// The cache folder; set again after each load, so not stored.
        /// </summary>
        [IgnoreDataMember]
        public string CacheLocation { get; set; }

        /// <summary>
        /// The cached file's path relative to the cache folder.
        /// </summary>
        [DataMember]
        public string LocalFile { get; private set; }

        /// <summary>
        /// The response's ETag.
        /// </summary>
        [DataMember]
        public string Entity { get; private set; }

        [DataMember]
        public DateTime LastModified { get; private set; }

        [DataMember]
        public long ContentLength { get; set; }

        /// <summary>
        /// Local time until which the entry is fresh.
        /// </summary>
        [DataMember]
        public DateTime Expires { get; private set; }

        /// <summary>
        /// The request header values that the response's Vary header named.
        /// </summary>
        [DataMember]
        Dictionary<string, string> VaryHeaders { get; set; }

        /// <summary>
        /// Raised by Update, so that what it refreshed can be stored.
        /// </summary>
        public event EventHandler Modified;

        internal void Init(WebRequest req, WebResponse res, DownloadedArgs args)
        {
            var file = Path.Combine(args.LocalDir, DownloaderManager.CalculateFilename(res));
            var root = Path.GetFullPath(CacheLocation) + Path.DirectorySeparatorChar;
            LocalFile = file.StartsWith(root, StringComparison.Ordinal) ? file.Substring(root.Length) : file;

            VaryHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var vary = res.Headers["Vary"];
            if (vary != null)
            {
                foreach (var name in vary.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
                {
                    VaryHeaders[name] = req.Headers[name];
                }
            }
        }

        internal void Update(WebRequest req, WebResponse res, DownloadedArgs args)
        {
            var httpRes = res as HttpWebResponse;
            var status = httpRes != null ? httpRes.StatusCode : HttpStatusCode.OK;

            var etag = res.Headers["ETag"];
            if (!String.IsNullOrEmpty(etag))
            {
                Entity = etag;
            }
            if (httpRes != null && res.Headers["Last-Modified"] != null)
            {
                LastModified = httpRes.LastModified;
            }

            if (status == HttpStatusCode.PartialContent)
            {
                // "bytes 4000-9999/10000": the whole length stands after the slash
                var range = res.Headers["Content-Range"];
                long total;
                if (range != null && long.TryParse(range.Substring(range.IndexOf('/') + 1), NumberStyles.None, CultureInfo.InvariantCulture, out total))
                {
                    ContentLength = total;
                }
            }
            else if (status != HttpStatusCode.NotModified)
            {
                ContentLength = res.ContentLength;
            }

            Expires = FreshUntil(res, args);

            if (Modified != null)
            {
                Modified(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Cache-Control max-age, else the Expires header, else the downloader's default age.
        /// </summary>
        static DateTime FreshUntil(WebResponse res, DownloadedArgs args)
        {
            var cacheControl = res.Headers["Cache-Control"];
            if (cacheControl != null)
            {
                foreach (var directive in cacheControl.Split(','))
                {
                    var parts = directive.Split('=');
                    int maxAge;
                    if (parts.Length == 2 && parts[0].Trim().Equals("max-age", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(parts[1].Trim().Trim('"'), NumberStyles.None, CultureInfo.InvariantCulture, out maxAge))
                    {
                        return DateTime.Now.AddSeconds(maxAge);
                    }
                }
            }

            DateTime expires;
            var expiresHeader = res.Headers["Expires"];
            if (expiresHeader != null && DateTime.TryParse(expiresHeader, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
            {
                return expires.ToLocalTime();
            }

            return DateTime.Now.AddSeconds(args.DefaultAge);
        }

        internal bool Matches(WebRequest req)
        {
            return VaryHeaders == null || VaryHeaders.All(kvp => req.Headers[kvp.Key] == kvp.Value);
        }
    }

    /// <summary>
    /// The cached variants of one URL.
    /// </summary>
    [CollectionDataContract]
    public class CacheInfoList : IEnumerable<CacheInfo>
    {
        List<CacheInfo> items_ = new List<CacheInfo>();

        public void Add(CacheInfo info)
        {
            if (!items_.Contains(info))
            {
                items_.Add(info);
            }
        }

        /// <summary>
        /// The entry whose recorded Vary values match the request's headers, or null.
        /// </summary>
        public CacheInfo Find(WebRequest req)
        {
            return items_.FirstOrDefault(i => i.Matches(req));
        }

        /// <summary>
        /// Removes the entries kept in the given file; true when any went.
        /// </summary>
        public bool RemoveLocalFile(string relativePath)
        {
            return items_.RemoveAll(i => i.LocalFile == relativePath) > 0;
        }

        /// <summary>
        /// After a load: each entry's cache folder, and its changes passed to flush.
        /// </summary>
        public void SetupInfo(string cacheLocation, Action flush)
        {
            foreach (var info in items_)
            {
                info.CacheLocation = cacheLocation;
                info.Modified += (sender, e) => flush();
            }
        }

        public IEnumerator<CacheInfo> GetEnumerator()
        {
            return items_.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
