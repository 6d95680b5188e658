/*
 * Builds the runtime downloader, which uses the default temporary cache and a factory that creates
 * each web request.
 */
using System;
using Brivonix.Web;
using Brivonix.Utils;
using System.Net;

namespace FetchRuntime
{
    static class Request
    {
        public static Downloader Init()
        {
            var dl = new Downloader(Create, DownloaderOptions.UseCache);
            dl.SetCacheDir(DownloaderManager.DefaultTempDir, "");
            return dl;
        }

        static WebRequest Create()
        {
            // The request URL combines the process architecture with the operating system's
            // architecture.
            var arch = ArchHelpers.From(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            var osArch = ArchHelpers.FromOS();

            var url = "https://client.corvalo.example/api/AnonClient/ClientRuntime/" + arch.ToString() +
                "?osarch=" + osArch.ToString();

            return WebRequest.Create(new Uri(url));
        }
    }
}
