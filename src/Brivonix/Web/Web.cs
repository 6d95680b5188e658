using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Linq;
using System.Collections.Generic;

namespace Brivonix.Web
{
	/// <summary>
	/// Event args that provide a reference to a web response that has just been displayed.
	/// </summary>
	public sealed class WebResponseArgs : EventArgs
	{
		/// <summary>
		/// Gets the response.
		/// </summary>
		/// <value>The response.</value>
		public WebResponse Response { get; private set; }

		internal WebResponseArgs(WebResponse res)
		{
			Response = res;
		}
	}

    /// <summary>
    /// Event args for Authentication Error
    /// </summary>
	public sealed class AuthErrorArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets the settings realm.
		/// </summary>
		/// <value>The realm.</value>
		public AuthSettingsInfo Realm { get; set; }
	}

	/// <summary>
	/// Allows hold Traffic stat in form of one one line per source
	/// </summary>
	public class TrafficStat
	{
		/// <summary>
		/// Source of the Traffic
		/// </summary>
		/// <value>Source the source of the traffic for example a domain name.</value>
		public string Source { get; set; }

		/// <summary>
		/// Gets or sets the downloaded bytes.
		/// </summary>
		/// <value>The downloaded bytes.</value>
		public long DownloadedBytes { get; set; }

		/// <summary>
		/// Gets or sets the uploaded bytes.
		/// </summary>
		/// <value>The uploaded bytes.</value>
		public long UploadedBytes { get; set; }
	}

	/// <summary>
	/// Process-wide download state: connection settings, stored logins, one cache database per
	/// folder and the error handlers. All of it is static, so every downloader in the process
	/// shares it.
	/// </summary>
	public static class DownloaderManager
	{
		static object lock_ = new object();
		static bool allowSeeding_ = true;
		static List<AuthSettingsInfo> auths_ = new List<AuthSettingsInfo>();
		static Dictionary<string, CacheDatabase> cacheSet_;
		static List<IDownloadErrorHandler> handlers_ = new List<IDownloadErrorHandler>();

		#region Public Events

		internal static event EventHandler<bool> AllowSeedingChanged;

		#endregion

		#region Public Properties

		// To provide backwards compatability with the current interface from the point of just adding TPL.
		/// <summary>
		/// Gets or sets a value indicating the maximum number of connections to a host are allowed.
		/// </summary>
		/// <value><c>true</c> if allow multiple threads; otherwise, <c>false</c>.</value>
		public static int ConnectionsPerHost
		{
		    get { return ServicePointManager.DefaultConnectionLimit; }
		    set { ServicePointManager.DefaultConnectionLimit = value; }
		}

		/// <summary>
		/// Gets or sets the maximum number of retries.
		/// </summary>
		/// <value>The maximum retries.</value>
		public static int MaxRetries { get; set; }

		/// <summary>
		/// Gets or sets the timeout in milliseconds.
		/// </summary>
		/// <value>The timeout in milliseconds.</value>
		public static int Timeout { get; set; }

		/// <summary>
		/// Gets or sets the slow download trigger in milliseconds.
		/// </summary>
		/// <value>The slow download trigger in milliseconds.</value>
		public static int SlowDownloadTrigger { get; set; }

        /// <summary>
        /// Gets or sets the Proxy Credentials.
        /// </summary>
        /// <value>The ProxyCredentials</value>
        public static ICredentials ProxyCredentials { get; set; }

        /// <summary>
        /// Gets the Default temp directory provided with fetch - may be used by
        /// application to create an application specific temp directory.
        /// </summary>
        public static string DefaultTempDir
        {
            get { return Path.Combine(Path.GetTempPath(), "gamesessions", "generic");}
        }

        /// <summary>
        /// True if P2P Seeding is allowed.
        /// </summary>
	    public static bool AllowSeeding
	    {
	        get { return allowSeeding_; }
	        set
	        {
	            var old = allowSeeding_;
	            allowSeeding_ = value;
	            if (old != value)
	                AllowSeedingChanged?.Invoke(null, value);
	        }
	    }

        #endregion

		#region Constructors

		/// <summary>
		/// These ServicePointManager settings are global and apply to every HTTP request in the
		/// process, not only to this library's downloads.
		/// </summary>
		static DownloaderManager()
		{
			ServicePointManager.DefaultConnectionLimit = 4;
            ServicePointManager.MaxServicePointIdleTime = 1000;
            ServicePointManager.DnsRefreshTimeout = 30000;
            try
            {
                ServicePointManager.EnableDnsRoundRobin = true;
            }
            catch (NotImplementedException)
            {
                // Mono leaves this setting out; the round robin is only a preference
            }
            ServicePointManager.SetTcpKeepAlive(false, 0, 0);

            // Due to IIS8 TLS hand shaking issues, TLS 1.0, TLS 1.1 and TLS 1.2 are enabled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            MaxRetries = 3; // this gives total of 4 attempts
            Timeout = 30000; // 30 second default timeout
            SlowDownloadTrigger = 10000;

			// allowSeeding_ already starts as true, so this assignment raises no
			// AllowSeedingChanged event.
			AllowSeeding = true;

			ClearState();
		}
		#endregion

		#region Public Methods

		internal static void Init()
		{
			// no need to do anything here as we have a static constructor, but we need to call something on this class
			// in order for the constructor to be called
		}

		/// <summary>
		/// Clears any existing state that has been stored in the DownloaderManager. No additional cache databases
		/// will be opened until a WebDownloader has tried to start a new download
		/// </summary>
		public static void ClearState()
		{
			// Replacing the dictionary drops every open cache database. OpenCacheDir loads or
			// creates them again on next use.
			cacheSet_ = new Dictionary<string, CacheDatabase>();
		}

		/// <summary>
		/// Entries match on server, realm and auth type together, and the first stored match is
		/// returned. When the response carries no auth type and nothing matches, nothing is stored
		/// and null is returned.
		/// </summary>
		internal static AuthSettingsInfo FindAuthInfo(WebResponse res)
		{
			// construct an AuthSettingsInfo from the WebResponse
			AuthSettingsInfo info = new AuthSettingsInfo(res);

			lock (auths_)
			{
				// try and find an existing match
				AuthSettingsInfo match = auths_.Where(pInfo => pInfo.Server == info.Server && pInfo.Realm == info.Realm && pInfo.AuthType == info.AuthType).FirstOrDefault();
				if (match != null)
				{
					return match;
				}

				// if there is an AuthType, add the new auth info. if the AuthType is null, it means that
				// the request succeeded without one, ie no authentication is necessary, hence we shouldn't
				// add the AuthSettingsInfo.
				if (!string.IsNullOrEmpty(info.AuthType))
				{
					auths_.Add(info);
					return info;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// This is a prefix match: the first stored entry whose UriPath starts the requested URI
		/// wins, so a broader path stored earlier shadows a narrower one stored later. The auth
		/// type is compared ordinally, ignoring case.
		/// </summary>
		internal static AuthSettingsInfo FindAuthInfo(Uri uriPath, string authType) // added so that GetAuthHeader may be called proactively
		{
			string uriPathStr = uriPath.AbsoluteUri;

			lock (auths_)
			{
				// because the search string is the beginning of the full path we cannot do a literal comparison
				foreach (AuthSettingsInfo ai in auths_)
				{
					if (ai.AuthType.Equals(authType, StringComparison.OrdinalIgnoreCase) &&
						uriPathStr.StartsWith(ai.UriPath.AbsoluteUri))
					{
						return ai;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Clears the credentials.
		/// </summary>
		public static void ClearCredentials()
		{
			lock (auths_)
			{
				auths_.Clear();
			}

        	ProxyCredentials = null;
		}

		internal static CacheInfo FindCacheInfo(string cacheDir, WebRequest req)
		{
			CacheDatabase cache = OpenCacheDir(cacheDir);
			if (cache == null)
				return null;

			return cache.Find(req);
		}

        /// <summary>
        /// Returns null when the cache folder can't be opened or created. A new entry gets Init
        /// followed by Update; an existing entry gets only Update.
        /// </summary>
        internal static CacheInfo CreateCacheInfo(
                string          cacheDir,
                WebRequest      req,
                WebResponse     res,
                DownloadedArgs  args)
        {
            CacheDatabase cache = OpenCacheDir(cacheDir);
            if (cache == null)
                return null;

            CacheInfo cacheInfo = cache.Find(req);
            if (cacheInfo == null)
            {
                cacheInfo = new CacheInfo();
        		cacheInfo.CacheLocation = cache.CacheLocation;
                cacheInfo.Init(req, res, args);
            }

            // Always update as the response may have changed
            cacheInfo.Update(req, res, args);

            // Add or update in cache database
            cache.Add(cacheInfo, args.Url);

            return cacheInfo;
        }

		internal static void FlushCacheDatabase(string cacheDir)
		{
			CacheDatabase cache = OpenCacheDir(cacheDir);
			if (cache != null)
				cache.FlushCacheInfo();
		}

		/// <summary>
		/// Databases are keyed by the exact folder string, so two spellings of the same folder open
		/// two databases. A failed create is not stored, so the next call tries again.
		/// </summary>
		static CacheDatabase OpenCacheDir(String dir)
		{
			lock (lock_)
			{
				CacheDatabase db;
				if (!cacheSet_.TryGetValue(dir, out db))
				{
					// first try loading an existing cache
					db = CacheDatabase.LoadCacheInfo(dir);
					if (db == null)
					{
						// Create a new cache file if it doesn't exist
						try
						{
							db = new CacheDatabase(dir);
							// The file is written straight away so that a folder we can't write to
							// fails here, inside the try, rather than later.
							db.FlushCacheInfo();
						}
						catch
						{
							Brivonix.Utils.Log.Add("Web: Cannot create cache file in " + dir);
							db = null;
						}
					}

					if (db != null)
						cacheSet_.Add(dir, db);
				}
				return db;
			}
		}

		/// <summary>
		/// Set the maximum size allowed for the Cache.
		/// </summary>
		/// <param name="cacheDir">Cache dir.</param>
		/// <param name="sizeBytes">Size bytes.</param>
		public static void SetMaximumCacheSize(string cacheDir, long sizeBytes)
		{
			CacheDatabase cacheDb = OpenCacheDir(cacheDir);
			if (cacheDb != null)
				cacheDb.SetMaxSize(sizeBytes);
		}

		internal static void TestCacheSize(string cacheDir)
		{
			var db = OpenCacheDir(cacheDir);
			if (db != null)
				db.CheckSpace();
		}

		/// <summary>
		/// Gets the cookies set for a given cache directory.
		/// </summary>
		/// <returns>The cookies.</returns>
		/// <param name="cacheDir">Cache dir.</param>
		public static CookieContainer GetCookies(string cacheDir)
		{
			var cache = OpenCacheDir(cacheDir);
			if (cache != null)
				return cache.Cookies;

			return null;
		}

		/// <summary>
		/// Calculates the filename.
		/// </summary>
		/// <returns>The filename.</returns>
		/// <param name="resp">Response.</param>
        public static string CalculateFilename(WebResponse resp)
        {
            if (resp.Headers["Content-Disposition"] != null)
            // This header has the format "Content-Disposition: attachment; filename=genome.jpeg;"
            // or possibly formatted as unquoted/quoted strings as detailed
            // http://tools.ietf.org/html/rfc1806
            {
                var disposition = resp.Headers["Content-Disposition"];
                // Older .net methods unable to handle case where
                // unquoted names with spaces in them.
                try
                {
                    var contentDisposition = new System.Net.Mime.ContentDisposition(disposition);
                    if (!String.IsNullOrEmpty(contentDisposition.FileName))
                        return Path.GetFileName(contentDisposition.FileName);
                }
                catch (FormatException)
                {
                    if (disposition.StartsWith("attachment", StringComparison.InvariantCulture))
                    {
                        // Skips "attachment" plus the two characters after it. For example
                        // "attachment; filename=a b.zip;" becomes "filename=a b.zip;" and then "a
                        // b.zip".
                        string name = disposition.Substring(12);
                        if (name.StartsWith("filename=", StringComparison.InvariantCulture))
                        {
                            name = name.Substring(9);
                            if (name.EndsWith(";", StringComparison.InvariantCulture))
                                name = name.Remove(name.Length - 1);
                            // GetFileName drops any directory part the server put in the name.
                            return Path.GetFileName(name);
                        }
                    }
                    else
                    {
                        // If we did not find the Content-Disposition as specified
                        // by the RFC - the exception should be rethrown
                        throw;
                    }
                }
            }

            // A bare host path has no last segment to use, so it gets the fixed name "root".
            if (resp.ResponseUri.LocalPath == "/")
            {
                return "root";
            }
            else
            {
                string rawFilename = resp.ResponseUri.Segments.Last();
                string unescapedFilename = Uri.UnescapeDataString(rawFilename);
                string path = Path.GetFullPath(unescapedFilename);
                // For websites that serve root runtimes as "http://somehost/directory/", we append
                // "_index" to allow caching of that page without clashing with subdirectories.
                string directory = Path.GetDirectoryName(path);
                if (path == directory + Path.DirectorySeparatorChar)
                    unescapedFilename = unescapedFilename.Substring(0, unescapedFilename.Length - 1) + "_index";
                // GetFileName drops the directory parts that escaped separators decode to.
                return Path.GetFileName(unescapedFilename);
            }
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Handler exceptions are swallowed so that every handler runs. Afterwards ProxyCredentials
		/// is taken from e.Realm.Credential, so a handler supplies the proxy login by setting it
		/// there.
		/// </summary>
		internal static void OnProxyAuthError(AuthErrorArgs e)
		{
			foreach (var handler in handlers_)
			{
				try
				{
					handler.ProxyAuthError(e);
				}
				catch
				{
				}
			}
        	ProxyCredentials = e.Realm.Credential;
        }

		/// <summary>
		/// Handler exceptions are ignored so that one failing handler does not stop the rest.
		/// </summary>
		internal static void OnAuthError(AuthErrorArgs e)
		{
			foreach (var handler in handlers_)
			{
				try
				{
					handler.AuthError(e);
				}
				catch
				{
				}
			}
		}


		/// <summary>
		/// Register the specified download error handler for Global for fetch.
		/// Note: Do not use while a download is in progress - once fetch is seeding
		/// it is safe to Add or Remove error handlers.
		/// </summary>
		/// <param name="e">Eadh handler.</param>
		/// <remarks>This is not currently used but was added to support potential future
		/// scenarios where it is not viable to progammatically handle errors within fetch requiring
		/// the application to set handlers.</remarks>
	    public static void Register(IDownloadErrorHandler e)
	    {
	        // handlers_ is not locked here, so this must not run while OnAuthError or
	        // OnProxyAuthError is walking the list.
	        handlers_.Add(e);
	    }

		/// <summary>
        /// Unregister the specified Download Error handler.
        /// Note: Do not use while a download is in progress - once fetch is seeding
        /// it is safe to Add or Remove error handlers.
        /// </summary>
		/// <param name="e">E.</param>
		/// <remarks>This is not currently used but was added to support potential future
		/// scenarios where it is not viable to progammatically handle errors within fetch requiring
		/// the application to set handlers.</remarks>
	    public static void Unregister(IDownloadErrorHandler e)
	    {
	        handlers_.Remove(e);
	    }

        #endregion
    }
}
