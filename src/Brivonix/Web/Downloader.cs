/*
 * Downloads one resource through a WebRequest built by a caller-supplied factory. The body goes
 * either into a file, optionally through a temp file and a local cache that uses conditional and
 * ranged requests, or into memory that is handed to a stream handler. Run builds a fresh request
 * for each attempt, sets credentials, headers and cache validators, writes any request body, and
 * races the response against a connection timeout. RequestComplete sorts the outcome,
 * ProcessSuccess copies the body through StreamCopy, and each attempt that sends a request ends in
 * CleanUp, which chooses between retrying, pausing, cancelling and completing. State that spans
 * attempts lives in args_, cacheInfo_, retries_ and dataSoFar_, while Reset releases the
 * per-attempt request, response stream, copier and watcher timer. Pause, Resume and Cancel may run
 * on other threads; they set flags and abort the live request so the pending task chain unwinds
 * into CleanUp.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using Brivonix.Utils;

namespace Brivonix.Web
{
    /// <summary>
    /// Implements ICredentials itself so an instance can be handed to each request as its
    /// credential source; see GetCredential below.
    /// </summary>
    public class Downloader : IDisposable, IDownloadEvents, ICredentials
    {
        #region Public Props
        /// <summary>
        /// Raised for successful responses and also for 304, 404 and HTTP error responses that are
        /// not retried; DoResponse swallows handler exceptions.
        /// </summary>
        public event EventHandler<WebResponseArgs> Response;
        /// <summary>
        /// Raised by ProcessSuccess after cache info and response details are stored in the args
        /// and before any body bytes are copied; it is not raised for HEAD requests.
        /// </summary>
        public event EventHandler<DownloadedArgs> DownloadStart;
        /// <summary>
        /// Raised for each chunk StreamCopy reports, after its byte count has been added to
        /// dataSoFar_.
        /// </summary>
        public event EventHandler<DataCountEventArgs> Progress;
        /// <summary>
        /// Raised on a 401 before DownloaderManager's own handler; if a handler fills the realm's
        /// Credential, the request is retried without consulting the manager.
        /// </summary>
        public event EventHandler<AuthErrorArgs> AuthError;
        /// <summary>
        /// Per-instance override; while it is null, the getter falls back to
        /// DownloaderManager.Timeout.
        /// </summary>
        private int? timeout_ = null;                  // milliseconds
        /// <summary>
        /// Serves as the watcher timer's period and as the divisor in its rate check, so a value of
        /// zero or less disables the watcher. The connection timeout in BuildRequestTasks does not
        /// use it.
        /// </summary>
        public int Timeout
        {
            get
            {
                if (timeout_.HasValue)
                {
                    return timeout_.Value;
                }
                else
                {
                    return DownloaderManager.Timeout;
                }
            }
            set
            {
                timeout_ = value;
            }
        }
        /// <summary>
        /// Per-instance minimum acceptable transfer rate in bytes per second; while null,
        /// DownloaderManager supplies it.
        /// </summary>
        private int? slowDownload_ = null;             // bytes per second
        public int SlowDownloadTrigger
        {
            get
            {
                if (slowDownload_.HasValue)
                {
                    return slowDownload_.Value;
                }
                else
                {
                    return DownloaderManager.SlowDownloadTrigger;
                }
            }
            set
            {
                slowDownload_ = value;
            }
        }
        /// <summary>
        /// While null, DownloaderManager supplies the value; TakeRetry compares the already
        /// incremented retries_ against it.
        /// </summary>
        private int? maxRetries_ = null;		        // number of attempt to load a document
        public int MaxRetries
        {
            get
            {
                if (maxRetries_.HasValue)
                {
                    return maxRetries_.Value;
                }
                else
                {
                    return DownloaderManager.MaxRetries;
                }
            }
            set
            {
                maxRetries_ = value;
            }
        }
        /// <summary>
        /// One result object shared by every attempt and returned by each completed task, so its
        /// Url, cache data and local file persist across retries.
        /// </summary>
        DownloadedArgs args_;
        #endregion
        #region Private Props
        /// <summary>
        /// Invoked once per attempt in Run, so each retry sends a newly built request instead of
        /// reusing one that was already sent.
        /// </summary>
        Func<WebRequest> requester_;
        /// <summary>
        /// Applied to each request after this class has set its own headers, just before the
        /// response is requested.
        /// </summary>
        Action<WebRequest> fin_;
        bool withLanguage_ = false;
        bool withContentLength_ = false;

        /// <summary>
        /// The content type is applied only when a body is also present; the body bytes are written
        /// again on every attempt.
        /// </summary>
        string requestBodyType_ = null;
        byte[] requestBody_ = null;

        // Long lived members
        HttpWebRequest httpRequest_;
        /// <summary>
        /// Response stream of the current attempt; Reset or StreamReadComplete closes it.
        /// </summary>
        Stream src_;
        /// <summary>
        /// Copier of the current attempt; CancelAux stops it so an in-progress copy ends early.
        /// </summary>
        StreamCopy copier_;
        /// <summary>
        /// Set only when a cache directory is configured. File downloads then write here and
        /// CopyComplete moves the result onto args_.LocalFile, so a partial file left by a failed
        /// attempt can be resumed with a range request.
        /// </summary>
        string tempFileLoc_;
        bool streamOnly_;
        Action<Stream> streamTask_;

        // Activity watcher
        long dataSoFar_ = 0;
        /// <summary>
        /// Value of dataSoFar_ at the previous watcher tick; the difference is the number of bytes
        /// received during one period.
        /// </summary>
        long lastWatchedData_ = 0;
        System.Threading.Timer dataWatcher_;

        // Cache stuff
        bool useLocalCache_ = false;
        /// <summary>
        /// Can only be true when caching is enabled (see SetOptions); it adds a no-cache header and
        /// skips the cached and conditional handling in Run.
        /// </summary>
        bool reloadCache_ = false;
        string cacheDir_;
        /// <summary>
        /// Looked up once on the first attempt, or created from the first successful response;
        /// later responses update it in place.
        /// </summary>
        CacheInfo cacheInfo_;

        // Cancel/Pause/Resume stuff
        volatile bool cancel_;
        /// <summary>
        /// Volatile because Pause, Resume and Cancel run on threads other than the task chain that
        /// reads these flags.
        /// </summary>
        volatile bool pause_;
        /// <summary>
        /// Exists only while a pause is pending; the paused chain waits on its task, and Resume
        /// completes it once.
        /// </summary>
        System.Threading.Tasks.TaskCompletionSource<bool> pauser_ = null;

        // Retry stuff
        volatile bool retry_;
        /// <summary>
        /// Count of retries taken. Nothing resets it between attempts, so it also lengthens the
        /// connection timeout and the retry delay as it grows.
        /// </summary>
        int retries_;

        // Internal creadentials
        AuthSettingsInfo authInfo_ = null;
        /// <summary>
        /// Credential handed out by GetCredential, kept together with the realm it came from so
        /// that a 401 can clear exactly that credential from the shared realm.
        /// </summary>
        NetworkCredential credentials_ = null;

        bool disposedValue;
        #endregion

        #region Constructors
        /// <summary>
        /// Initialises DownloaderManager first so its defaults and shared state exist before the
        /// options are applied.
        /// </summary>
        public Downloader(Func<WebRequest> requester, DownloaderOptions opts)
        {
            DownloaderManager.Init();

            SetOptions(opts);

            requester_ = requester;
            args_ = new DownloadedArgs();
        }
        #endregion
        #region Options
        /// <summary>
        /// Options only accumulate: each call ORs the new flags into the current ones, so a flag
        /// once set stays set. CacheReload counts only when UseCache is set, now or earlier, so
        /// CacheReload given alone leaves reloadCache_ false.
        /// </summary>
        public void SetOptions(DownloaderOptions opts)
        {
            useLocalCache_ = useLocalCache_ || opts.HasFlag(DownloaderOptions.UseCache);
            streamOnly_ = streamOnly_ || opts.HasFlag(DownloaderOptions.StreamOnly);
            withLanguage_ = withLanguage_ || opts.HasFlag(DownloaderOptions.SetLanguage);
            withContentLength_ = withContentLength_ || opts.HasFlag(DownloaderOptions.ContentLengthRequired);
            reloadCache_ = useLocalCache_ && (reloadCache_ || opts.HasFlag(DownloaderOptions.CacheReload));
        }

        /// <summary>
        /// Sets the cache root that cache info, cookies and temp files use, and makes the download
        /// directory the full path of the root combined with dirStem; an empty stem makes it the
        /// root itself.
        /// </summary>
        public void SetCacheDir(string cacheDir, string dirStem = "")
        {
            cacheDir_ = cacheDir;
            args_.LocalDir = Path.GetFullPath(Path.Combine(cacheDir, dirStem));
        }
        public void SetDefaultAge(int seconds)
        {
            args_.DefaultAge = seconds;
        }
        /// <summary>
        /// Does not set cacheDir_, so on its own it gives a download with no temp file, cache info
        /// or cookie container.
        /// </summary>
        public void SetDownloadDir(string dlDir)
        {
            args_.LocalDir = Path.GetFullPath(dlDir);
        }
        /// <summary>
        /// Needed when StreamOnly is set. The handler receives the buffered body, or the opened
        /// source file for file URIs, and must finish with it before returning because the stream
        /// is disposed afterwards.
        /// </summary>
        public void SetStreamHandler(Action<Stream> streamTask)
        {
            streamTask_ = streamTask;
        }
        /// <summary>
        /// Leaves the content type unchanged, so a type set by an earlier JSON or XML call still
        /// applies.
        /// </summary>
        public void SetRequestBody(byte[] body)
        {
            requestBody_ = body;
        }
        /// <summary>
        /// Serialises obj with the data contract JSON serializer, stores the bytes as the body, and
        /// records the content type that Run applies to each request.
        /// </summary>
        public void SetRequestBodyJSON<T>(T obj)
        {
            requestBodyType_ = "application/json";
            using (var s = new MemoryStream())
            {
                var dcs = new DataContractJsonSerializer(typeof(T));
                dcs.WriteObject(s, obj);
                SetRequestBody(s.ToArray());
            }
        }
        /// <summary>
        /// Same as the JSON variant but uses the data contract XML serializer and the XML content
        /// type.
        /// </summary>
        public void SetRequestBodyXML<T>(T obj)
        {
            requestBodyType_ = "application/xml";
            using (var s = new MemoryStream())
            {
                var dcs = new DataContractSerializer(typeof(T));
                dcs.WriteObject(s, obj);
                SetRequestBody(s.ToArray());
            }
        }
        public void SetRequestFinalisation(Action<WebRequest> fin)
        {
            fin_ = fin;
        }

        /// <summary>
        /// Only HTTP requests receive the header. With current culture en-GB and UI culture fr-FR
        /// the value is "en-GB,en;q=0.8,fr-FR;q=0.6,fr;q=0.4", and the first entry carries the
        /// implied weight of 1.
        /// </summary>
        private void AddAcceptLanguage(WebRequest req)
        {
            var httpReq = req as HttpWebRequest;
            if (httpReq != null)
            {
                CultureInfo ci = CultureInfo.CurrentCulture;
                CultureInfo ui = CultureInfo.CurrentUICulture;
                // "en-gb,en;q=0.5" 
                httpReq.Headers[HttpRequestHeader.AcceptLanguage] = ci.Name + "," + ci.TwoLetterISOLanguageName + ";q=0.8," + ui.Name + ";q=0.6," + ui.TwoLetterISOLanguageName + ";q=0.4";
            }
        }
        #endregion

        #region Processing
        /// <summary>
        /// The flag is set before aborting, so whichever continuation runs next sees cancel_ and
        /// the chain ends as cancelled instead of completing.
        /// </summary>
        public void Cancel()
        {
            cancel_ = true;
            CancelAux();
        }
        /// <summary>
        /// Shared by Cancel, Pause and the slow-download watcher. Resuming first wakes a chain
        /// parked on pauser_ so that a paused download can still finish. Aborting the request and
        /// stopping the copier end the pending response or copy task, which lets CleanUp run.
        /// </summary>
        private void CancelAux()
        {
            lock (this)
            {

                if (pauser_ != null)
                {
                    Resume();
                }
                // Abort any active download
                if (httpRequest_ != null)
                {
                    httpRequest_.Abort();
                }
                if (copier_ != null)
                {
                    copier_.Stop();
                }
            }
        }

        /// <summary>
        /// Marks the attempt for retry as well as pause, then aborts it. CleanUp sees retry_
        /// together with pause_ and parks the chain on a new pauser_; after Resume, DoRetry
        /// restarts the download, and a partial temp file lets that restart use a range request.
        /// </summary>
        public void Pause()
        {
            pause_ = true;
            retry_ = true;
            CancelAux();
        }
        /// <summary>
        /// Clears the pause flag and completes the waiting task at most once; with no pending
        /// pauser_, it only affects the next check of pause_.
        /// </summary>
        public void Resume()
        {
            pause_ = false;
            if (pauser_ != null)
            {
                pauser_.TrySetResult(true);
                pauser_ = null;
            }
        }

        /// <summary>
        /// Returns a single statistic labelled with the URL scheme, or null until the first attempt
        /// has recorded the URL.
        /// </summary>
        public IEnumerable<TrafficStat> CollectStats()
        {
            // If we haven't estabished location yet then give up
            if (args_.Url == null)
            {
                return null;
            }

            TrafficStat tstat = new TrafficStat();
            tstat.Source = args_.Url.Scheme;
            // DownloadedBytes keeps its default while no bytes have arrived.
            if (dataSoFar_ != 0)
            {
                tstat.DownloadedBytes = dataSoFar_;
            }

            return new TrafficStat[] { tstat };
        }

        /// <summary>
        /// Public entry point. If Pause was called before the first start, it waits on a new
        /// pauser_ and calls the private Run only after Resume completes that task.
        /// </summary>
        public Task<DownloadedArgs> Run()
        {
            if (pause_)
            {
                if (string.IsNullOrEmpty(args_.LocationInfo))
                {
                    Log.Add("Web: Paused before started (for unknown)");
                }
                else
                {
                    Log.Add("Web: Paused " + args_.LocationInfo);
                }
                pauser_ = new TaskCompletionSource<bool>();
                // ContinueWith passes the completed pauser task to Run(Task), and Unwrap makes the
                // nested task the download's own task.
                return pauser_.Task.ContinueWith(Run).Unwrap();
            }
            return Run(null);
        }
        /// <summary>
        /// Builds and sends one attempt; its argument exists only to fit a continuation and is not
        /// read. DoRetry and the pause path re-enter here, so all request setup is repeated on
        /// every attempt.
        /// </summary>
        private Task<DownloadedArgs> Run(Task t)
        {
            // A cancelled download sends nothing and returns an already cancelled task.
            if (cancel_)
            {
                TaskCompletionSource<DownloadedArgs> tcs = new TaskCompletionSource<DownloadedArgs>();
                tcs.TrySetCanceled();
                return tcs.Task;
            }

           WebRequest req = requester_.Invoke();

            // For a URL path ending in data.tar.gz, this produces data_tar_gz.tmp inside
            // args_.LocalDir.
            if (!string.IsNullOrWhiteSpace(cacheDir_))
            {
                var filename = Path.GetFileName(req.RequestUri.LocalPath);
                filename = filename.Replace('.', '_') + ".tmp";
                tempFileLoc_ = Path.Combine(args_.LocalDir, filename);
            }
            // Applies only when the caller set no credentials. The downloader then supplies them
            // through its own GetCredential, and PreAuthenticate lets later requests send them
            // without waiting for a challenge.
            if (req.Credentials == null)
            {
                req.Credentials = this;
                req.PreAuthenticate = true;
            }

            // Proxy credentials always come from DownloaderManager, replacing any already on the
            // proxy.
            var proxy = req.Proxy;
            if (proxy != null)
            {
                proxy.Credentials = DownloaderManager.ProxyCredentials;
            }

            if (withLanguage_)
            {
                AddAcceptLanguage(req);
            }
            // The framework's own HTTP cache is bypassed; caching is handled here through
            // cacheInfo_ and the cache directory.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

            httpRequest_ = req as HttpWebRequest;
            if (httpRequest_ != null)
            {
                // Automatic gzip and deflate decompression is requested only when
                // ContentLengthRequired was not given.
                if (!withContentLength_)
                {
                    httpRequest_.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                if (reloadCache_)
                {
                    httpRequest_.Headers["Cache-Control"] = "no-cache";
                }
                // The default agent string is used only when the caller's request has none.
                if (String.IsNullOrWhiteSpace(httpRequest_.UserAgent))
                {
                    httpRequest_.UserAgent = "Brivonix.Web";
                }

                // Do we use/update a local cookie container
                if (!String.IsNullOrEmpty(cacheDir_))
                {
                    // Requests that share a cache directory share the cookie container
                    // DownloaderManager holds for it.
                    httpRequest_.CookieContainer = DownloaderManager.GetCookies(cacheDir_);
                }
            }

            // Only on the first attempt: the URL and cache info are fixed then, and later retries
            // keep them.
            if (args_.Url == null)
            {
                args_.Url = req.RequestUri;
                // Find any new cache info
                if (!String.IsNullOrEmpty(cacheDir_))
                {
                    cacheInfo_ = DownloaderManager.FindCacheInfo(cacheDir_, req);
                }
            }

            if (retries_ != 0)
            {
                Log.Add("Web: Retrying " + args_.LocationInfo);
            }
            else
            {
                Log.Add("Web: Trying " + args_.LocationInfo);
            }

            // Cache validation applies only to HTTP requests that have existing cache info and no
            // forced reload.
            if ((httpRequest_ != null) && (cacheInfo_ != null) && !reloadCache_)
            {
                // If we think we really have the data then send conditional request
                var cacheLoc = new FileInfo(Path.Combine(cacheDir_, cacheInfo_.LocalFile));

                FileInfo cacheTmp = null;
                if (!String.IsNullOrEmpty(tempFileLoc_))
                {
                    cacheTmp = new FileInfo(tempFileLoc_);
                }

                // With a cached file present, unexpired data is returned without contacting the
                // server. Expired data is revalidated with the entity tag and modification date,
                // and a 304 reply is handled in RequestComplete's faulted branch.
                if (useLocalCache_ && cacheLoc.Exists)
                {
                    if (cacheInfo_.Expires > DateTime.Now)
                    {
                        // Treat this info as read from cache
                        args_.ResultCode = HttpStatusCode.NotModified;
                        args_.SetResponse(null, cacheInfo_);
                        // Cleared so a later Cancel has no request to abort; this early return
                        // also bypasses CleanUp.
                        httpRequest_ = null;

                        return Task.Run(() =>
                        {
                            Log.Add("Web: Success for " + args_.LocationInfo + " - From Cache");
                            return args_;
                        });
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(cacheInfo_.Entity))
                        {
                            httpRequest_.Headers["If-None-Match"] = cacheInfo_.Entity; // Last-Modified will be using this too
                        }
                        httpRequest_.IfModifiedSince = cacheInfo_.LastModified;
                    }
                }
                else if ((cacheTmp != null) && cacheTmp.Exists)
                {
                    // With no cached file but a partly written temp file, only the rest is
                    // requested: a 4000-byte temp file and a ContentLength of 10000 give the range
                    // 4000-9999. A temp file that is already full length sends no range, but
                    // If-Range is still set.
                    if (cacheTmp.Length < cacheInfo_.ContentLength)
                    {
                        httpRequest_.AddRange(cacheTmp.Length, cacheInfo_.ContentLength-1);
                        Log.Add("Web: Restarting existing download for " + args_.LocationInfo);
                    }
                    // ConditionalRange refused by Apache if etag does not match
                    // Also need to avoid compressed content (If we made content dynamic then that would be a problem)
                    if (!String.IsNullOrEmpty(cacheInfo_.Entity))
                    {
                        httpRequest_.Headers["If-Range"] = cacheInfo_.Entity;
                    }
                    else
                    {
                        // Without an entity tag, the stored modification date is converted to UTC
                        // and sent in RFC 1123 form.
                        httpRequest_.Headers["If-Range"] = cacheInfo_.LastModified.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
                    }
                }

            }

            Task<DownloadedArgs> tNext = null;
            if ((requestBody_ != null) && !string.IsNullOrWhiteSpace(requestBodyType_))
            {
                req.ContentType = requestBodyType_;
            }
            // With a body, the request stream is obtained and written first, and FillBody then
            // calls BuildRequestTasks, so both paths reach the same response handling.
            if (requestBody_ != null)
            {
                tNext = req.GetRequestStreamAsync().ContinueWith((Task<Stream> tStream) =>
                {
                    return FillBody(tStream, req);
                }).Unwrap();
            }
            else
            {
                tNext = BuildRequestTasks(req);
            }

            // Every outcome of this attempt, including faults and cancellations, passes through
            // CleanUp, which may start another attempt.
            return tNext.ContinueWith(CleanUp).Unwrap();
        }

        /// <summary>
        /// Runs the caller's finalisation hook last, so the hook sees, and may override, everything
        /// Run has set.
        /// </summary>
        private Task<DownloadedArgs> BuildRequestTasks(WebRequest req)
        {
            if (fin_ != null)
            {
                fin_(req);
            }

            // "file" giving problems on Android
            if (req.RequestUri.Scheme == "file")
            {
                // File requests wait on the response alone, with no timeout race.
                return req.GetResponseAsync().ContinueWith(RequestComplete).Unwrap();
            }
            else
            {
                // A delay that completes with a null response races the real request, and
                // ContinueWhenAny passes whichever finishes first to RequestComplete. The limit
                // grows with retries: 30 seconds when retries_ is 0 and 90 seconds when it is 2.
                var d = Task.Delay(new TimeSpan(0, 0, 30 * (retries_ + 1))).ContinueWith<WebResponse>((t) =>
                {
                    return null;
                });

                return Task.Factory.ContinueWhenAny(new[] { req.GetResponseAsync(), d }, RequestComplete).Unwrap();
            }
        }

        /// <summary>
        /// Continues from obtaining the request stream: on success it writes the body and proceeds,
        /// otherwise it passes the fault or cancellation on.
        /// </summary>
        private Task<DownloadedArgs> FillBody(Task<Stream> t, WebRequest req)
        {
            var tcs = new TaskCompletionSource<DownloadedArgs>();
            if (t.Status == TaskStatus.RanToCompletion)
            {
                // Write the body
                t.Result.Write(requestBody_, 0, requestBody_.Length);
                // Closing the request stream completes the body before the response is requested.
                t.Result.Close();

                return BuildRequestTasks(req);
            }
            else if (t.IsFaulted)
            {
                tcs.TrySetException(t.Exception);
            }
            else if (t.Status == TaskStatus.Canceled)
            {
                tcs.TrySetCanceled();
            }
            else
            {
                tcs.TrySetResult(args_);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Sorts one response outcome. A null result is the timeout from BuildRequestTasks, a
        /// successful HTTP status leads to ProcessSuccess, and a file URI completes in place. A
        /// faulted task is examined exception by exception for cache confirmations, missing
        /// resources, authentication and cancellation.
        /// </summary>
        private Task<DownloadedArgs> RequestComplete(Task<WebResponse> t)
        {
            if (t.Status == TaskStatus.RanToCompletion)
            {
                WebResponse res = t.Result;

                if (res == null)
                {
                    // Timeout!
                    Log.Add("Web: Connection timeout - canceling");
                    // Aborting stops the still-pending real request; MightRetry treats the
                    // resulting ConnectFailure as retryable while retries remain.
                    if (httpRequest_ != null)
                    {
                        httpRequest_.Abort();
                    }
                    Reset();
                    var tcsTE = new TaskCompletionSource<DownloadedArgs>();
                    tcsTE.TrySetException(new WebException("Connection timeout", WebExceptionStatus.ConnectFailure));
                    return tcsTE.Task;
                }
                // The Response event fires before the status is examined, so handlers also see
                // replies this method leaves unhandled.
                DoResponse(res);

                var httpRes = res as HttpWebResponse;
                if (httpRes != null)
                {
                    // The code is recorded even for statuses that are not handled below, and
                    // CleanUp later logs by it.
                    args_.ResultCode = httpRes.StatusCode;
                    switch (httpRes.StatusCode)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.NoContent:
                        case HttpStatusCode.Created:
                        case HttpStatusCode.PartialContent:
                            {
                                return ProcessSuccess(httpRes);
                            }
                        default:
                            Log.Add("Web: Unhandled response for " + args_.LocationInfo + " - " + httpRes.StatusCode);
                            break;
                    }
                }
                else
                {
                    // For file URIs no copy is made: the local file name points at the source path
                    // itself, unescaped so that sequences such as %20 become spaces.
                    if (res.ResponseUri.Scheme == "file")
                    {
                        args_.ForceFilename(Uri.UnescapeDataString(args_.Url.AbsolutePath));
                        res.Close();

                        if (streamOnly_)
                        {
                            // read the file and call stream handler
                            using (var fs = File.OpenRead(args_.LocalFile))
                            {
                                streamTask_(fs);
                            }
                        }

                        var tcsF = new TaskCompletionSource<DownloadedArgs>();
                        tcsF.TrySetResult(args_);
                        return tcsF.Task;
                    }
                    else
                    {
                        Log.Add("Web: Unhandled response for " + args_.LocationInfo + " unknown URI scheme");
                    }
                }
                res.Close();
                // An unhandled response completes with its result code and no file.
                var tcsU = new TaskCompletionSource<DownloadedArgs>();
                tcsU.TrySetResult(args_);
                return tcsU.Task;
            }
            else if (t.Status == TaskStatus.Faulted)
            {
                var tcs = new TaskCompletionSource<DownloadedArgs>();

                ReadOnlyCollection<Exception> flattened = t.Exception.Flatten().InnerExceptions;

                if (flattened.Any())
                {
                    foreach (Exception e in flattened)
                    {
                        var we = e as WebException;
                        if (we != null)
                        {
                            // An aborted request arrives as RequestCanceled and becomes a
                            // cancellation, unless its inner exception is NotSupportedException,
                            // which is passed on as a fault.
                            if (we.Status == WebExceptionStatus.RequestCanceled)
                            {
                                if ((we.InnerException != null) && (we.InnerException is NotSupportedException))
                                {
                                    tcs.TrySetException(we.InnerException);
                                    return tcs.Task;
                                }
                                else
                                {
                                    tcs.TrySetCanceled();
                                    return tcs.Task;
                                }
                            }

                            var he = we.Response as HttpWebResponse;
                            bool really_retry = false;
                            if (he != null)
                            {
                                args_.ResultCode = he.StatusCode;
                                // A 304 is a successful outcome. With caching enabled, the args
                                // take their data from the cached entry and the entry's validators
                                // are refreshed from the reply.
                                if (he.StatusCode == HttpStatusCode.NotModified)
                                {
                                    if (useLocalCache_)
                                    {
                                        // Record etag as use this file because server says we have perfectly good one
                                        args_.Response = he;
                                        if (cacheInfo_ != null)
                                        {
                                            args_.SetResponse(null, cacheInfo_);
                                            cacheInfo_.Update(httpRequest_, he, args_);
                                        }
                                    }
                                    DoResponse(he);
                                    tcs.TrySetResult(args_); // Don't treat this as an error
                                    he.Close();
                                    return tcs.Task;
                                }
                                else if (he.StatusCode == HttpStatusCode.NotFound)
                                {
                                    // A 404 completes normally with ResultCode 404 and no file;
                                    // CleanUp then logs it as a failure because the code is 400 or
                                    // above.
                                    DoResponse(he);
                                    tcs.TrySetResult(args_); // Don't treat this as an error
                                    he.Close();
                                    return tcs.Task;
                                }
                                else if (he.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                {
                                    // A retry follows only if the proxy handler leaves a
                                    // credential on the realm.
                                    really_retry = CallProxyAuthError(he);
                                }
                                else if (he.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    // Only a credential this downloader handed out is discarded,
                                    // and it is removed from the shared realm only if the realm
                                    // still holds that same object.
                                    if (credentials_ != null)
                                    {
                                        // Try to chuck out bad auth entity - note that creds may disappear if we are trying to forcibly invalidate them all when user selects
                                        // new settings - so if they have then forget bit.
                                        lock (authInfo_)
                                        {
                                            if (authInfo_.Credential == credentials_)
                                            {
                                                authInfo_.Credential = null;
                                            }
                                        }
                                        credentials_ = null;
                                        authInfo_ = null;
                                    }
                                    really_retry = CallAuthError(he);
                                }
                            }
                            else
                            {
                                // A missing file or directory behind a file URI completes without
                                // a file instead of faulting.
                                if (args_.Url.Scheme == "file")
                                {
                                    var ex = we.GetBaseException();
                                    var exType = ex.GetType();
                                    if (exType == typeof(FileNotFoundException) || exType == typeof(DirectoryNotFoundException))
                                    {
                                        tcs.TrySetResult(args_); // Don't treat this as an error
                                        return tcs.Task;
                                    }
                                }
                            }

                            // A prompt produced a credential, so the error response is closed and
                            // the request is sent again through DoRetry; this does not consume a
                            // retry count.
                            if (really_retry)
                            {
                                if (he != null)
                                {
                                    he.Close();
                                }
                                return DoRetry();
                            }

                            // HTTP errors that are not retried are still reported through the
                            // Response event before the exception is passed on.
                            if (he != null)
                            {
                                DoResponse(he);
                            }
                        }

                    }

                    // A single exception is passed on by itself rather than as a list, and CleanUp
                    // then inspects it.
                    if (flattened.Count == 1)
                    {
                        var  e = flattened.First();
                        tcs.TrySetException(e);
                    }
                    else
                    {
                        tcs.TrySetException(flattened);
                    }
                }
                return tcs.Task;
            }
            // Reached when the response task was cancelled; Unwrap turns a null inner task into a
            // cancelled task.
            return null;
        }
        private void DoResponse(WebResponse r)
        {
            try
            {
                if (Response != null)
                {
                    Response(this, new WebResponseArgs(r));
                }
            }
            catch
            {
                // Issues with callbacks cause exceptions - need to swallow
            }
        }

        /// <summary>
        /// Cache info is updated before SetResponse so the args see the current cache entry.
        /// </summary>
        private Task<DownloadedArgs> ProcessSuccess(HttpWebResponse httpRes)
        {
            UpdateCacheInfo(httpRes);
            args_.SetResponse(httpRes, cacheInfo_);

            // A HEAD reply has no body, so it completes once the headers are recorded.
            if (httpRes.Method == "HEAD")
            {
                httpRes.Close();
                var tcs = new TaskCompletionSource<DownloadedArgs>();
                tcs.TrySetResult(args_);
                return tcs.Task;
            }
            
            try
            {
                if (DownloadStart != null)
                {
                    DownloadStart(this, args_);
                }
            }
            catch
            {
                // Issues with callbacks cause exceptions - need to swallow
            }

            // With nothing to copy, an explicit zero length, a 204 or a 201 completes without
            // opening the response stream. An unknown length of -1 still goes on to copy.
            if ((httpRes.ContentLength == 0) || (httpRes.StatusCode == HttpStatusCode.NoContent) || (httpRes.StatusCode == HttpStatusCode.Created))
            {
                var tcs = new TaskCompletionSource<DownloadedArgs>();
                tcs.TrySetResult(args_);
                return tcs.Task;
            }

            src_ = httpRes.GetResponseStream();

            if (streamOnly_)
            {
                return ProcessStream(httpRes);
            }
            else
            {
                return ProcessFileDownload(httpRes);
            }
        }

        /// <summary>
        /// With no entry yet and a cache directory set, it creates one unless the reply carries
        /// no-store; an existing entry is instead updated from the new request and response.
        /// </summary>
        private void UpdateCacheInfo(HttpWebResponse httpRes)
        {
            if (cacheInfo_ == null)
            {
                if (!string.IsNullOrEmpty(cacheDir_))
                {
                    bool newCacheData = true;
                    try
                    {
                        var ccHeader = httpRes.GetResponseHeader("Cache-Control");
                        if (!string.IsNullOrWhiteSpace(ccHeader) && ccHeader.Contains("no-store"))
                        {
                            newCacheData = false;
                        }
                    }
                    catch
                    {
                        // On platforms were this fails we don't know whether the cache control
                        // is present or not - don't break but take the risk
                        newCacheData = true;
                    }
                    if (newCacheData)
                    {
                        // At this point we "know" the httpRequest and response are "true"
                        // However there are still cases where we have fresh data successfully recieved
                        // but headers like Cache Control rules against it being cached.
                        // If that is the case then we will update the cookies, but not cache the data
                        cacheInfo_ = DownloaderManager.CreateCacheInfo(cacheDir_, httpRequest_, httpRes, args_);
                    }
                    else
                    {
                        // Still need to update cookies as they are part of the cache
                        if (httpRes.Cookies.Count > 0)
                        {
                            // Cookies received with an uncacheable reply are still persisted by
                            // flushing the cache database.
                            DownloaderManager.FlushCacheDatabase(cacheDir_);
                        }
                    }
                }
            }
            else
            {
                cacheInfo_.Update(httpRequest_, httpRes, args_);
            }
        }

        private Task<DownloadedArgs> ProcessFileDownload(HttpWebResponse httpRes)
        {
            Log.Add("Web: Downloading " + httpRes.ResponseUri);

            FileStream outFs = null;
            // A 206 reply resumes into the existing temp file at the offset the server reports.
            // For Content-Range "bytes 4000-9999/10000", the text after the six-character prefix
            // is "4000-9999/10000", the dash is at index 4, and writing resumes at byte 4000.
            if (httpRes.StatusCode == HttpStatusCode.PartialContent)
            {
                // Partial content
                var cr = httpRes.Headers["Content-Range"];
                if (!cr.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Invalid partial content response");
                }

                string fromVal = cr.Substring(6);
                int dashPos = fromVal.IndexOf('-');
                var from = long.Parse(fromVal.Substring(0, dashPos), CultureInfo.InvariantCulture);
                outFs = File.Open(tempFileLoc_, FileMode.Open, FileAccess.Write);
                outFs.Seek(from, SeekOrigin.Begin);
            }
            else
            { 
                // A full reply overwrites the target: the temp file when caching is configured,
                // otherwise the final local file. The target directory is created if it is
                // missing.
                if (!String.IsNullOrEmpty(tempFileLoc_))
                {
                    var dir = Path.GetDirectoryName(tempFileLoc_);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    outFs = File.Open(tempFileLoc_, FileMode.Create, FileAccess.Write);
                }
                else
                {
                    var dir = Path.GetDirectoryName(args_.LocalFile);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    outFs = File.Open(args_.LocalFile, FileMode.Create, FileAccess.Write);
                }
            }
            copier_ = new StreamCopy(src_, outFs, null, BufferSizes.FromNetwork);

            copier_.BytesWritten += DownloadProgress;

            // The watcher starts only when Timeout is positive; its first check comes one Timeout
            // after the copy starts and repeats every Timeout after that.
            if (Timeout > 0)
            {
                dataWatcher_ = new Timer(Watcher, null, Timeout, Timeout);
            }

            // FromAsync wraps the copier's Begin and End pair; CopyComplete runs whatever the
            // outcome and then moves, stamps or removes the file.
            return Task.Factory.FromAsync(copier_.BeginCopy, copier_.EndCopy, copier_).ContinueWith<DownloadedArgs>((Task t) =>
            {
                return CopyComplete(t);
            });
        }

        /// <summary>
        /// Buffers the whole body in memory and hands it to the stream handler once the copy
        /// finishes.
        /// </summary>
        private Task<DownloadedArgs> ProcessStream(HttpWebResponse httpRes)
        {
            Stream outStream = null;
            // ContentLength is -1 when the length is unknown; only a positive length presizes the
            // buffer, and otherwise the buffer grows as needed.
            int actualSize = (int)httpRes.ContentLength;

            if (actualSize > 0)
            {
                outStream = new MemoryStream(actualSize);
            }
            else
            {
                outStream = new MemoryStream();
            }
            copier_ = new StreamCopy(src_, outStream, null, BufferSizes.FromNetwork);

            copier_.BytesWritten += DownloadProgress;

            if (Timeout > 0)
            {
                dataWatcher_ = new Timer(Watcher, null, Timeout, Timeout);
            }

            return Task.Factory.FromAsync(copier_.BeginCopy, copier_.EndCopy, copier_).ContinueWith<DownloadedArgs>((Task t) =>
            {
                return StreamReadComplete(t);
            });

        }

        /// <summary>
        /// Releases the current attempt's resources, then waits retries_ times 5 seconds before
        /// running a fresh attempt: no wait while retries_ is 0, and 15 seconds when it is 3.
        /// </summary>
        private Task<DownloadedArgs> DoRetry()
        {
            Reset();

            // Retry in a bit - allow transient issues to end
            return Task.Delay(TimeSpan.FromMilliseconds(retries_ * 5000)).ContinueWith(Run).Unwrap();
        }
        /// <summary>
        /// Final step of each attempt that sent a request. It first honours retry_, which Pause or
        /// the slow-download watcher sets; otherwise it maps the attempt's outcome to a
        /// cancellation, a result or a fault, and retries qualifying IO and web errors.
        /// </summary>
        private Task<DownloadedArgs> CleanUp(Task<DownloadedArgs> t)
        {
            if (retry_)
            {
                if (t.Exception != null)
                {
                    t.Exception.Handle((e) =>
                    {
                        // Handle it so unobserved exceptions to persist
                        return true;
                    });
                }
                Reset();
                // A paused download waits here, holding no request, until Resume completes
                // pauser_.
                if (pause_)
                {
                    Log.Add("Web: Paused " + args_.LocationInfo);
                    pauser_ = new TaskCompletionSource<bool>();
                    // After Resume, the download restarts through DoRetry and can reuse any
                    // partial temp file.
                    return pauser_.Task.ContinueWith((dummy) => DoRetry()).Unwrap();
                }
                else if (((dataSoFar_ == 0) && TakeRetry()) || (dataSoFar_ > 0))
                {
                    // Once any bytes have arrived, a flagged retry does not consume MaxRetries;
                    // before that, each one counts. With no retries left, the attempt falls
                    // through and completes with its own outcome.
                    return DoRetry();
                }
            }

            var tcs = new TaskCompletionSource<DownloadedArgs>();

            if (cancel_)
            {
                tcs.TrySetCanceled();
                if (t.IsFaulted)
                {
                    t.Exception.Handle((e) =>
                    {
                        // Handle it so unobserved exceptions to persist
                        return true;
                    });
                }
            }
            else if (t.Status == TaskStatus.RanToCompletion)
            {
                // An HTTP code below 400 is logged as success, and any other code as failure, but
                // both complete with the args as the result.
                if (args_.ResultCode != null)
                {
                    if ((int)args_.ResultCode.Value < 400)
                    {
                        Log.Add("Web: Success for " + args_.LocationInfo + " - " + args_.ResultCode.Value);
                        // The cache size check runs only after a download that stored content in a
                        // cache directory.
                        if ((cacheInfo_ != null) && (args_.ContentLength > 0) && !string.IsNullOrEmpty(cacheDir_))
                        {
                            DownloaderManager.TestCacheSize(cacheDir_);
                        }
                    }
                    else
                    {
                        Log.Add("Web: Failed for " + args_.LocationInfo + " - " + args_.ResultCode.Value);
                    }
                }
                else if (!string.IsNullOrEmpty(args_.LocalFile))
                {
                    // Without an HTTP code, a set local file, as for file URIs, counts as success.
                    Log.Add("Web: Success for " + args_.LocationInfo);
                }
                else
                {
                    Log.Add("Web: Failed for " + args_.LocationInfo);

                }
                tcs.SetResult(t.Result);
            }
            else if (t.Status == TaskStatus.Faulted)
            {
                ReadOnlyCollection<Exception> flattened = t.Exception.Flatten().InnerExceptions;

                var logEx = true;

                foreach (Exception e in flattened) 
                {
                    bool tryAgain = false;

                    if (e is IOException)
                    {
                        // Only exceptions of exactly type IOException are checked for retry;
                        // subclasses such as FileNotFoundException are logged and passed on.
                        if (e.GetType().FullName == "System.IO.IOException")
                        {
                            tryAgain = MightIORetry(e as IOException);
                            logEx = false;
                        }
                    }
                    else if (e is WebException)
                    {
                        var we = e as WebException;
                        // MightRetry logs the exception itself, so the general error log is
                        // suppressed.
                        tryAgain = MightRetry(we);
                        logEx = false;
                        if(!tryAgain && (we.Status == WebExceptionStatus.RequestCanceled))
                        {
                            tcs.TrySetCanceled();
                            Reset();
                            return tcs.Task;
                        }
                    }
                    else if (e is OperationCanceledException)
                    {
                        tcs.TrySetCanceled();
                        Reset();
                        return tcs.Task;
                    }

                    // The first retryable exception decides, and the remaining exceptions are not
                    // examined.
                    if (tryAgain)
                    {
                        return DoRetry();
                    }
                }

                // Only exceptions that no retry check has logged are written out here.
                if (logEx)
                {
                    Log.Add("Web: Download error for " + args_.LocationInfo + " - ");
                    Log.Add(t.Exception.GetBaseException());
                }

                if (flattened.Count == 1)
                {
                    var e = flattened.First();
                    tcs.TrySetException(e);
                }
                else
                {
                    tcs.TrySetException(flattened);
                }
            }
            else if (t.Status == TaskStatus.Canceled)
            {
                tcs.TrySetCanceled();
            }
            Reset();
            return tcs.Task;
        }

        /// <summary>
        /// Releases everything tied to one attempt and clears retry_. It leaves retries_,
        /// dataSoFar_, the args data and cacheInfo_ untouched, so counts and cache state carry into
        /// the next attempt.
        /// </summary>
        void Reset()
        {
            retry_ = false;
            httpRequest_ = null;
            if (args_.Response != null)
            {
                args_.Response.Close();
                args_.Response = null;
            }
            if (copier_ != null)
            {
                copier_.Dispose();
                copier_ = null;
            }
            if (src_ != null)
            {
                src_.Close();
                src_ = null;
            }
            if (dataWatcher_ != null)
            {
                dataWatcher_?.Dispose();
                dataWatcher_ = null;
            }
        }

        /// <summary>
        /// dataSoFar_ accumulates across attempts and feeds the watcher's rate check, the retry
        /// rule in CleanUp and CollectStats.
        /// </summary>
        private void DownloadProgress(Object sender, DataCountEventArgs e)
        {
            dataSoFar_ += e.ByteCount;
            try
            {
                if (Progress != null)
                {
                    Progress(this, e);
                }
            }
            catch
            {
                // Issues with callbacks cause exceptions - need to swallow
            }
        }

        /// <summary>
        /// Runs after every file copy, whatever its outcome. It releases the copier and watcher,
        /// publishes the temp file on success, and removes the local file on failure before
        /// rethrowing the failure.
        /// </summary>
        private DownloadedArgs CopyComplete(Task t)
        {
            copier_.Dispose();
            copier_ = null;
            if (dataWatcher_ != null)
            {
                dataWatcher_?.Dispose();
                dataWatcher_ = null;
            }

            if (t.Status == TaskStatus.RanToCompletion)
            {
                // File.Move does not overwrite an existing file, so the old local file is deleted
                // before the temp file takes its name.
                if (!String.IsNullOrEmpty(tempFileLoc_))
                {
                    File.Delete(args_.LocalFile);
                    File.Move(tempFileLoc_, args_.LocalFile);
                }


                // The file's write time follows the server's Last-Modified, and when the reply
                // gave no length (0 or -1) the file's size is recorded, in the cache entry as
                // well.
                if (args_.Response != null)
                {
                    // Update date/time of file to match?
                    var f = new FileInfo(args_.LocalFile);
                    if (f.Exists)
                    {
                        if (args_.LastModified != null)
                        {
                            f.LastWriteTime = args_.LastModified.Value;
                        }
                        if (args_.ContentLength <= 0)
                        {
                            args_.ContentLength = f.Length;
                            if (cacheInfo_ != null)
                            {
                                cacheInfo_.ContentLength = f.Length;
                            }
                        }
                    }
                }
            }
            
            // After a failed or cancelled copy, or when the local file is missing, the local file
            // is deleted and the args carry no file name. The temp file is left in place, so a
            // later attempt can resume it with a range request.
            if ((t.Status != TaskStatus.RanToCompletion) || !File.Exists(args_.LocalFile))
            {
                try
                {
                    File.Delete(args_.LocalFile);
                }
                catch { } // Ignore failure

                args_.ForceFilename(null);
            }

            if (t.Status == TaskStatus.Canceled)
            {
                // Throwing faults this continuation, and CleanUp maps OperationCanceledException
                // to a cancellation.
                throw new OperationCanceledException();
            }
            else if (t.IsFaulted)
            {
                // Wait rethrows the copy's failure, which faults this continuation; CleanUp then
                // flattens and examines it.
                t.Wait(); // cause exceptions
            }

            return args_;
        }
        /// <summary>
        /// Collects the in-memory body, closes the response stream and stops the watcher before
        /// calling the handler.
        /// </summary>
        private DownloadedArgs StreamReadComplete(Task t)
        {
            var inMem = copier_.DestinationStream;
            copier_ = null;
            if (src_ != null)
            {
                src_.Close();
                src_ = null;
            }
            if (dataWatcher_ != null)
            {
                dataWatcher_?.Dispose();
                dataWatcher_ = null;
            }

            if (t.Status == TaskStatus.RanToCompletion)
            {
                // Rewinds the buffer, since copying left its position at the end.
                inMem.Position = 0;
                streamTask_(inMem);
            }
            // The buffer is disposed after the handler returns, or without calling it when the
            // copy failed.
            inMem.Dispose();

            if (t.Status == TaskStatus.Canceled)
            {
                throw new OperationCanceledException();
            }
            else if (t.IsFaulted)
            {
                t.Wait(); // cause exceptions
            }

            return args_;
        }

        /// <summary>
        /// Checks the transfer rate over the last timer period; Timeout is in milliseconds. For
        /// example, with Timeout 30000 and 300000 bytes since the last tick, the rate is
        /// 300000 * 1000 / 30000 = 10000 bytes per second; below SlowDownloadTrigger
        /// the attempt is aborted and marked for retry.
        /// </summary>
        private void Watcher(object state)
        {
            // Are we getting data fast enough
            if ((dataSoFar_ - lastWatchedData_) * 1000 / Timeout < SlowDownloadTrigger)
            {
                // The timer disposes itself first, so one slow period causes only one abort.
                dataWatcher_?.Dispose();
                dataWatcher_ = null;
                Log.Add("Web: Retrying " + args_.LocationInfo + " due to slow download");
                // retry_ makes CleanUp restart the aborted attempt instead of failing it.
                retry_ = true;
                CancelAux();
            }
            // Updated on every tick, so each check measures only the latest period.
            lastWatchedData_ = dataSoFar_;
        }

        /// <summary>
        /// HTTP 500 is retried while retries remain, and any other protocol error is not.
        /// Cancellation, trust failures, oversized messages and proxy refusals end the download;
        /// every other status, including the ConnectFailure from the connection timeout, takes a
        /// retry.
        /// </summary>
        private bool MightRetry(WebException we)
        {
            Log.Add("Web: Exception for " + args_.LocationInfo + " - " + we.Status + ": " + we.Message);
            // HttpStatusCode!=0 Covers all HTTP response
            if (we.Status == WebExceptionStatus.ProtocolError)
            {
                if ((we.Response as HttpWebResponse).StatusCode == HttpStatusCode.InternalServerError)
                {
                    return TakeRetry();
                }
                return false;
            }
            // If it was user cancelled or a cert issue we have no choice other than to let it drop
            if ((we.Status == WebExceptionStatus.RequestCanceled) || (we.Status == WebExceptionStatus.TrustFailure) || (we.Status == WebExceptionStatus.MessageLengthLimitExceeded) || (we.Status == WebExceptionStatus.RequestProhibitedByProxy))
            {
                return false;
            }

            return TakeRetry();
        }

        private bool MightIORetry(IOException ex)
        {
            var hr = (uint)ex.HResult;
            Log.Add("Web: IOException for " + args_.LocationInfo + " - 0x" + hr.ToString("x") + ": " + ex.Message);

            // Handled fatal errors
            if (hr == 0x80070013)
            {
                // Media is write protected
                return false;
            }
            else if (hr == 0x80070070)
            {
                // Disk full
                return false;
            }
            else if (hr == 0x80070020)
            {
                // File in use by another process (probably a duplicate requested download) - go for a delayed retry
                if (retries_ == 0)
                {
                    // This case returns true without calling TakeRetry, so it never exhausts
                    // MaxRetries. Raising retries_ to at least 1 makes DoRetry wait at least 5
                    // seconds.
                    retries_ = 1;
                }
                return true;
            }

            return TakeRetry();
        }

        /// <summary>
        /// Counts the retry before comparing, so with MaxRetries 3 the first three calls return
        /// true and the fourth returns false.
        /// </summary>
        private bool TakeRetry()
        {
            retries_++;
            if (retries_ <= MaxRetries)
            {
                return true;
            }
            Log.Add("Web: Out of retries for " + args_.LocationInfo);
            return false;
        }

        /// <summary>
        /// Returns true when the proxy realm ends up holding a credential.
        /// </summary>
        private bool CallProxyAuthError(WebResponse response)
        {
            var realm = DownloaderManager.FindAuthInfo(response);
            if (realm == null)
            {
                return false;
            }

            // We are potentially in a MT context here... That means we could get two or more callbacks in parallel - and we don't want a
            // prompt for each one - so we need lock/retest to avoid doing more than one
            var eArgs = new AuthErrorArgs();
            eArgs.Realm = realm;

            // If another thread has already filled the credential while this one waited for the
            // lock, the request is retried without prompting again.
            lock (realm)
            {
                if (realm.Credential != null)
                {
                    return true;
                }

                // Proxy challenges go straight to DownloaderManager; the instance's AuthError
                // event is not raised for them.
                DownloaderManager.OnProxyAuthError(eArgs);

                return (realm.Credential != null);
            }
        }
        /// <summary>
        /// Offers the instance's AuthError handlers the first chance to supply a credential,
        /// ignoring their exceptions, then falls back to DownloaderManager. Returns true once the
        /// realm holds a credential.
        /// </summary>
        private bool CallAuthError(WebResponse response)
        {
            var realm = DownloaderManager.FindAuthInfo(response);
            if (realm == null)
            {
                return false;
            }

            // We are potentially in a MT context here... That means we could get two or more callbacks in parallel - and we don't want a
            // prompt for each one - so we need lock/retest to avoid doing more than one
            lock (realm)
            {
                if (realm.Credential != null)
                {
                    return true;
                }
                var eArgs = new AuthErrorArgs();
                eArgs.Realm = realm;
                try
                {
                    AuthError?.Invoke(this, eArgs);
                    if (realm.Credential != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }

                DownloaderManager.OnAuthError(eArgs);

                return (realm.Credential != null);
            }
        }

        #endregion

        #region ICredentials
        /// <summary>
        /// Called by the framework when a server challenges. It remembers the realm and credential
        /// so that 401 handling can clear exactly this one, and returns null when DownloaderManager
        /// has no matching realm.
        /// </summary>
        NetworkCredential ICredentials.GetCredential(Uri uri, string authType)
        {
            var realm = DownloaderManager.FindAuthInfo(uri, authType);
            if (realm != null)
            {
                // We got info so ask for the creds
                Log.Add("Web: Found creds for " + uri);
                authInfo_ = realm;
                credentials_ = realm.Credential;
                return realm.Credential;
            }

            return null;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// On the disposing path it releases the response stream, the copier and the timer; the
        /// finaliser path touches none of them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (src_ != null)
                    {
                        src_.Dispose();
                    }
                    if (copier_ != null)
                    {
                        copier_.Dispose();
                    }
                    if (dataWatcher_ != null)
                    {
                        dataWatcher_?.Dispose();
                    }
                }
                disposedValue = true;
            }
        }
        ~Downloader()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs the disposing path once, and suppresses finalisation so the finaliser does not run
        /// as well.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
