/*
 * Carries the result of one download to event handlers: the URL, the local file location and
 * response metadata. SetResponse fills the metadata from a live HTTP response or, when there is
 * none, from the cached entry.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;

namespace Brivonix.Web
{
    public class DownloadedArgs : EventArgs
    {
        public Uri Url { get; internal set; }

        /// <summary>
        /// Joins the last two path segments. For example, /a/b/file.zip gives "b/file.zip". A URL
        /// with a single segment returns its absolute path, "/".
        /// </summary>
        public string LocationInfo
        { 
            get 
            {
                if (Url == null)
                {
                    return null;
                }
                var segments = Url.Segments;
                var size = segments.Count();
                if (size < 2)
                {
                    return Url.AbsolutePath;
                }
                return segments[size - 2] + segments[size - 1];
            }
        }
        public string LocalDir { get; internal set; }
        public string LocalFile { get; private set; }
        public DateTime? LastModified { get; private set; }
        public Int64 ContentLength { get; internal set; }
        public string ETag { get; private set; }
        public WebResponse Response { get; internal set; }
        public HttpStatusCode? ResultCode { get; internal set; }

        /// <summary>
        /// Without a response the metadata comes from cacheInfo, so at least one of the two must be
        /// non-null.
        /// </summary>
        internal void SetResponse(HttpWebResponse resp, CacheInfo cacheInfo)
        {
            if (resp != null)
            {
                Response = resp;
                ContentLength = resp.ContentLength;
                LastModified = resp.LastModified;
                ETag = resp.Headers["ETag"];
            }
            else
            {
                ContentLength = cacheInfo.ContentLength;
                LastModified = cacheInfo.LastModified;
                ETag = cacheInfo.Entity;
            }
            // LocalFile is set only when a target directory is known. The cached entry's file name
            // takes precedence over one computed from the response.
            if (!String.IsNullOrEmpty(LocalDir))
            {
                if (cacheInfo != null)
                {
                    LocalFile = Path.Combine(LocalDir, Path.GetFileName(cacheInfo.LocalFile));
                }
                else
                {
                    LocalFile = Path.Combine(LocalDir, DownloaderManager.CalculateFilename(resp));
                }
            }
        }

        internal void ForceFilename(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                LocalFile = null;
                return;
            }
            // A relative path is resolved against the process's current directory.
            LocalFile = Path.GetFullPath(path);
        }

        public int DefaultAge { get; internal set; }

        /// <summary>
        /// Copies only the directory, file, URL and response. Length, dates, ETag, status and age
        /// keep the target's values.
        /// </summary>
        public void CopyTo(DownloadedArgs args)
        {
            args.LocalDir = LocalDir;
            args.LocalFile = LocalFile;
            args.Url = Url;
            args.Response = Response;
        }
    }
}
