using System;

namespace Brivonix.Web
{
    /// <summary>
    /// Options for a Downloader; Downloader.SetOptions adds them to those already set.
    /// </summary>
    [Flags]
    public enum DownloaderOptions
    {
        /// <summary>Keep the download in the cache folder and revalidate it there.</summary>
        UseCache = 1,
        /// <summary>Hand the body to the stream handler instead of writing a file.</summary>
        StreamOnly = 2,
        /// <summary>Send Accept-Language from the current cultures.</summary>
        SetLanguage = 4,
        /// <summary>The body's length must match Content-Length, so no automatic decompression.</summary>
        ContentLengthRequired = 8,
        /// <summary>Ask the server again, bypassing what the cache holds.</summary>
        CacheReload = 16,
    }
}
