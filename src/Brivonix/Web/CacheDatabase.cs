/*
 * Persists an index of cached downloads, keyed by absolute request URI, together with a cookie
 * container, to cache.db in the cache directory in binary XML form. LoadCacheInfo reads the file
 * and restores the fields that are not persisted. Add and each entry's Modified event rewrite the
 * whole file through FlushCacheInfo. When a size limit is set, CheckSpaceAux deletes the least
 * recently accessed files until the directory fits, drops their index entries, and runs before
 * each flush. Index operations lock the CachedItems dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Brivonix.Utils;
using System.Runtime.Serialization;
using System.Xml;
using System.Runtime.Serialization.Formatters.Binary;

namespace Brivonix.Web
{
    [DataContract]
    public class CacheDatabase
    {
        /// <summary>
        /// Limits cookie deserialization to the listed type names from the core or System
        /// assemblies. Anything else raises SerializationException, which the CookieData setter
        /// turns into an empty container.
        /// </summary>
        sealed class CookieTypeBinder : SerializationBinder
        {
            static readonly string[] allowedTypes =
            {
                "System.Net.CookieContainer",
                "System.Net.PathList",
                "System.Net.PathList+PathListComparer",
                "System.Net.CookieCollection",
                "System.Net.Cookie",
                "System.Net.CookieVariant",
                "System.Collections.Hashtable",
                "System.Collections.SortedList",
                "System.Collections.SortedList+SyncSortedList",
                "System.Collections.SortedList+ValueList",
                "System.Collections.Comparer",
                "System.Globalization.CompareInfo",
                "System.Object",
                "System.Collections.ArrayList",
                "System.Uri",
                "System.Version",
                "System.DateTime",
                "System.Int32[]",
                "System.String",
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Assemblies are matched by the prefix up to the comma, so any version or key of
                // these two assemblies passes.
                bool knownAssembly = assemblyName != null &&
                    (assemblyName.StartsWith("mscorlib,", StringComparison.Ordinal) ||
                     assemblyName.StartsWith("System,", StringComparison.Ordinal));
                if (!knownAssembly || Array.IndexOf(allowedTypes, typeName) < 0)
                {
                    throw new SerializationException("Unexpected type in cookie data: " + typeName);
                }
                // Returning null lets the formatter load the type by the names it was given.
                return null;
            }
        }

        /// <summary>
        /// These fields are not data members. LoadCacheInfo sets the first two again after reading
        /// the file, and maxSize_ stays null until SetMaxSize is called.
        /// </summary>
        FileSystem fs_;
        string cacheLocation_;
        long? maxSize_;

        [IgnoreDataMember]
        public string CacheLocation { get { return Path.GetDirectoryName(cacheLocation_); } }

        /// <summary>
        /// DEPRECATED : This member is here to support deserialization from old cache databases
        /// used at CacheInfo is not serializable for .Net 2.0, so access to this member will result
        /// in a library crash
        /// </summary>
        [DataMember]
        [Obsolete]
        Dictionary<string, CacheInfo> Cache { get; set; }

        /// <summary>
        /// Maps an absolute URI to its cached entries. It is also the lock object for all index
        /// work.
        /// </summary>
        [DataMember]
        Dictionary<string, CacheInfoList> CachedItems { get; set; }

        /// <summary>
        /// The serializer persists these bytes instead of Cookies. The bytes hold the container as
        /// written by the binary formatter.
        /// </summary>
        [DataMember]
        private byte[] CookieData
        {
            get
            {
                if (Cookies == null)
                {
                    return null;
                }
                using (var mem = new MemoryStream())
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(mem, Cookies);
                    return mem.ToArray();
                }
            }
            set
            {
                if (value == null)
                {
                    Cookies = new CookieContainer();
                    return;
                }
                using (var mem = new MemoryStream(value))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Binder = new CookieTypeBinder();
                    try
                    {
                        // The as cast turns an unexpected root object into null, which
                        // OnDeserialized then replaces.
                        Cookies = bf.Deserialize(mem) as CookieContainer;
                    }
                    catch (SerializationException)
                    {
                        // Rejected or corrupt cookie data is dropped, and the database still loads
                        // without cookies.
                        Cookies = new CookieContainer();
                    }
                }
            }
        }

        [IgnoreDataMember]
        public CookieContainer Cookies { get; private set; }

        public CacheDatabase(string cacheDir)
        {
            fs_ = new FileSystem(cacheDir);
            cacheLocation_ = Path.Combine(cacheDir, "cache.db");

            Cache = new Dictionary<string, CacheInfo>();
            CachedItems = new Dictionary<string, CacheInfoList>();
            Cookies = new CookieContainer();
        }

        /// <summary>
        /// The data contract serializer does not run the constructor, so members missing from older
        /// files are created here.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            if (CachedItems == null)
            {
                CachedItems = new Dictionary<string, CacheInfoList>();
            }
            if (Cookies == null)
            {
                Cookies = new CookieContainer();
            }
        }

        public void SetMaxSize(Int64 sizeBytes)
        {
            maxSize_ = sizeBytes;
        }

        /// <summary>
        /// Logs the error and returns null when the file is missing, unreadable or not a
        /// CacheDatabase.
        /// </summary>
        public static CacheDatabase LoadCacheInfo(string cacheDir)
        {
            var serializer = new DataContractSerializer(typeof(CacheDatabase));
            CacheDatabase db = null;
            var location = Path.Combine(cacheDir, "cache.db");
            try
            {
                using (var stream = File.Open(location, FileMode.Open, FileAccess.Read))
                {
                    using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
                    {
                        db = serializer.ReadObject(reader) as CacheDatabase;
                        // Set from the directory the file was read from, because these fields are
                        // not persisted.
                        db.fs_ = new FileSystem(cacheDir);
                        db.cacheLocation_ = location;
                    }
                }

                //Nominally, cache info elements will never be reported using disk X:\ when the cache
                //lives on Y:\ - however, since we're not 100% sure of that, perform this fixup step
                foreach (var item in db.CachedItems.Values)
                {
                    // Each list is also given this database's flush method as its callback.
                    item.SetupInfo(db.CacheLocation, db.FlushCacheInfo);
                }
            }
            catch(Exception e)
            {
                Log.Add(e);
                //We don't panic - if we can't load the cacheinfo file, then
                //We may just litter the disk with downloaded data
            }

            return db;
        }

        /// <summary>
        /// Trims first when a limit is set. It then overwrites cache.db with the full state,
        /// creating the directory if needed.
        /// </summary>
        public void FlushCacheInfo()
        {
            lock (CachedItems)
            {
                if (maxSize_.HasValue)
                {
                    CheckSpaceAux();
                }

                var serializer = new DataContractSerializer(GetType());

                var dir = Path.GetDirectoryName(cacheLocation_);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                using (var stream = File.Open(cacheLocation_, FileMode.Create, FileAccess.Write))
                {
                    using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
                    {
                        serializer.WriteObject(writer, this);
                    }
                }
            }
        }

        /// <summary>
        /// Persists only when a deleted file matched an index entry.
        /// </summary>
        public void CheckSpace()
        {
            if (!maxSize_.HasValue)
            {
                return;
            }

            lock (CachedItems)
            {
                // FlushCacheInfo re-enters the same lock and trims again. Monitor locks are
                // reentrant on one thread.
                if (CheckSpaceAux())
                {
                    FlushCacheInfo();
                }
            }
        }

        /// <summary>
        /// Deletes at most one file per pass, oldest access time first, and then measures again. It
        /// stops when the size fits or a pass frees nothing. It returns true only if a deleted file
        /// was in the index. Example: with a 100 MB limit, a 130 MB directory and oldest files of
        /// 20 MB and 15 MB, two passes leave 95 MB.
        /// </summary>
        bool CheckSpaceAux()
        {
            bool removed = false;
            var dirSize = fs_.DirSpace(@".");
            IEnumerable<FileSystemInfo> fileInfos = null;
            while (dirSize > maxSize_.Value)
            {
                if (fileInfos == null)
                {
                    // The sort is deferred, so it runs again on each pass. Files deleted earlier
                    // are caught by the Refresh and Exists check below.
                    fileInfos = fs_.GetFileInfos().OrderBy(i => i.LastAccessTime);
                }
                foreach (var info in fileInfos)
                {
                    // The database file and temporary downloads are never deleted.
                    if (info.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || info.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    info.Refresh();
                    if (!info.Exists)
                    {
                        continue;
                    }
                    // A file that cannot be deleted is skipped, and the next oldest is tried.
                    try
                    {
                        var path = info.FullName;
                        File.Delete(path);

                        // The file is matched in the index by its path relative to the cache
                        // directory.
                        var relPath = path.Replace(CacheLocation + Path.DirectorySeparatorChar, "");
                        foreach (var kvp in CachedItems)
                        {
                            var found = kvp.Value.RemoveLocalFile(relPath);
                            removed |= found;
                            if (found)
                            {
                                if (kvp.Value.Any())
                                {
                                    break;
                                }
                                // An emptied list is removed. Breaking right after keeps the loop
                                // from continuing over the changed dictionary.
                                CachedItems.Remove(kvp.Key);
                                break;
                            }
                        }

                        Log.Add("Web: Removing " + path + " from the cache");
                        break;
                    }
                    catch
                    { 
                    }
                }
                var newSize = fs_.DirSpace(@".");
                // An unchanged size means nothing was freed, which ends the loop instead of
                // repeating it forever.
                if (newSize == dirSize)
                {
                    break;
                }
                dirSize = newSize;
            }

            return removed;
        }

        /// <summary>
        /// Finds the list for the request's absolute URI and lets that list pick the match. Returns
        /// null for an unknown URI.
        /// </summary>
        public CacheInfo Find(WebRequest req)
        {
            lock (CachedItems)
            {
                CacheInfoList set = null;
                if (CachedItems.TryGetValue(req.RequestUri.AbsoluteUri, out set))
                {
                    return set.Find(req);
                }
                return null;
            }
        }

        public void Add(CacheInfo info, Uri entry)
        {
            lock (CachedItems)
            {
                info.CacheLocation = CacheLocation;
                // Any later change to the entry rewrites the whole database.
                info.Modified += (object sender, EventArgs args) =>
                {
                    FlushCacheInfo();
                };

                CacheInfoList set = null;
                if (!CachedItems.TryGetValue(entry.AbsoluteUri, out set))
                {
                    set = new CacheInfoList();
                    CachedItems.Add(entry.AbsoluteUri, set);
                }
                set.Add(info);

                FlushCacheInfo();
            }
        }
    }
}
