/*
 * Downloads args[0] into the cache folder args[1] with a caching Downloader. It prints the
 * announced length, then the sum of Progress byte counts, the result code and the local file.
 * Returns 2 on wrong usage, 1 when the task faults or is cancelled, and 0 otherwise.
 */
using System;
using System.Net;
using Brivonix.Utils;
using Brivonix.Web;

namespace Fetch
{
    /// <summary>
    /// Downloads URL into the cache folder FOLDER the way FetchRuntime's Request does.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Fetch URL FOLDER");
                return 2;
            }

            Log.AddLogger(new ConsoleLogger());

            long bytes = 0;
            var dl = new Downloader(() => WebRequest.Create(args[0]), DownloaderOptions.UseCache);
            dl.SetCacheDir(args[1], "");
            dl.DownloadStart += (sender, e) => Console.WriteLine("Length: " + e.ContentLength);
            dl.Progress += (sender, e) => bytes += e.ByteCount;

            var task = dl.Run();
            try
            {
                // Wait wraps either a fault or a cancellation in AggregateException, so both reach
                // the catch, where task.IsCanceled tells them apart.
                task.Wait();
            }
            catch (AggregateException e)
            {
                Console.WriteLine(task.IsCanceled ? "Cancelled" : "Error: " + e.Flatten().GetBaseException().Message);
                return 1;
            }

            Console.WriteLine("Bytes: " + bytes);
            Console.WriteLine("Result: " + task.Result.ResultCode);
            Console.WriteLine("File: " + task.Result.LocalFile);
            return 0;
        }
    }
}
