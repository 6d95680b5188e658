using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics.Contracts;

namespace Brivonix.Utils
{
    /// <summary>
    /// Enumeration specifying Host Machine Architecture
    /// </summary>
    public enum Arch
    {
        /// <summary>
        /// Arch is not known.
        /// </summary>
        Unknown,
        /// <summary>
        /// Processor is an 32-bit x86 architecture
        /// </summary>
        x86,
        /// <summary>
        /// Processor is an 64-bit x64 architecture
        /// </summary>
        x64,
    };

    /// <summary>
    /// Convenience methods for working with the Arch enumeration
    /// </summary>
    public static class ArchHelpers
    {
        /// <summary>
        /// Translates an architecture string to an Arch value.
        /// </summary>
        /// <param name="arch">A value returned from Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")</param>
        /// <returns>The Arch corresponding to the provided string.</returns>
        public static Arch From(string arch)
        {
            // Both "amd64" and "x64" map to Arch.x64. The comparison ignores case, and null or any
            // other value gives Unknown.
            if (String.Equals(arch, "x86", StringComparison.OrdinalIgnoreCase))
                return Arch.x86;
            if (String.Equals(arch, "amd64", StringComparison.OrdinalIgnoreCase))
                return Arch.x64;
            if (String.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase))
                return Arch.x64;
            return Arch.Unknown;
        }

        /// <summary>
        /// Translates a ProcessorArchitecture value to an Arch value.
        /// </summary>
        /// <returns>The Arch corresponding to the provided constant.</returns>
        public static Arch From(ProcessorArchitecture arch)
        {
            // Every ProcessorArchitecture other than X86 and Amd64 gives Unknown.
            switch (arch)
            {
                case ProcessorArchitecture.X86: return Arch.x86;
                case ProcessorArchitecture.Amd64: return Arch.x64;
            }
            return Arch.Unknown;
        }

        /// <summary>
        /// Determines the OS architecture (not the architecture of the currently executing process)
        /// </summary>
        /// <returns>x64 or x86, depending whether the OS is 64-bit capable or not.</returns>
        public static Arch FromOS()
        {
            // This never returns Unknown, because any OS that is not 64-bit is reported as x86.
            if (Environment.Is64BitOperatingSystem)
                return Arch.x64;
            else
                return Arch.x86;
        }

    }

    /// <summary>
    /// AsyncResult Provides Result Data to callers accessing the results of invoke asynchronous requests.
    /// </summary>
    public class AsyncResult : IAsyncResult, IDisposable
    {
        private object guard = new Object();
        private AsyncCallback callback;
        private object state;
        // we only allocate a ManualResetEvent once
        private volatile ManualResetEvent waithandle;
        // if the IAsyncResult has been completed
        private volatile bool complete;

        /// <summary>
        /// Gets the callback.
        /// </summary>
        /// <value>The callback.</value>
        public AsyncCallback Callback
        {
            get { return callback; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Brivonix.Utils.AsyncResult"/> class.
        /// </summary>
        /// <param name="callback">Callback.</param>
        /// <param name="state">State.</param>
        public AsyncResult(AsyncCallback callback, object state)
        {
            this.callback = callback;
            this.state = state;
            this.complete = false;
        }

        /// <summary>
        /// Complete this instance.
        /// </summary>
        public void Complete()
        {
            // A second Complete returns early, so the callback fires at most once per sequential
            // caller.
            if (complete)
                return;

            complete = true;

            if (this.callback != null)
            {
                // The callback runs before the wait handle is set. A thread blocked on
                // AsyncWaitHandle therefore wakes only after the callback has returned.
                callback(this);
            }
            if (waithandle != null)
            {
                waithandle.Set();
            }
        }

        #region IAsyncResult Members

        /// <summary>
        /// Gets the state of the async.
        /// </summary>
        /// <value>The state of the async.</value>
        public object AsyncState
        {
            get { return state; }
        }

        /// <summary>
        /// Gets the async wait handle.
        /// </summary>
        /// <value>The async wait handle.</value>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {

                // Double-checked creation under guard. If Complete ran before the handle existed,
                // the new handle is created already signalled, so a later wait does not hang.
                if (waithandle == null)
                {
                    lock (guard)
                    {
                        if (waithandle == null)
                        {
                            waithandle = new ManualResetEvent(false);
                            if (complete)
                            {
                                waithandle.Set();
                            }
                        }
                    }
                }
                return waithandle;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the async request completed synchronously.
        /// </summary>
        /// <value><c>true</c> if completed synchronously; otherwise, <c>false</c>.</value>
        public bool CompletedSynchronously
        {
            // Always false, even when the work finished on the calling thread.
            get { return false; } // NOTE see StreamCopy and InternalRequest
        }

        /// <summary>
        /// Gets a value indicating whether this instance is completed.
        /// </summary>
        /// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
        public bool IsCompleted
        {
            get { return complete; }
        }
        #endregion

        // for use in a using block
        #region IDisposable Members

        /// <summary>
        /// Dispose the specified disposing.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            // After the handle is closed and cleared, a later AsyncWaitHandle access creates a
            // fresh one.
            if (disposing)
            {
                if (waithandle != null)
                {
                    waithandle.Close();
                }
                waithandle = null;
            }
        }
        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }


    /// <summary>
    /// Represents a file system. 
    /// </summary>
    /// <remarks>This is a bit of a hack, we ought to treat the filesystem as some
    /// kind of abstract device</remarks>
    public class FileSystem
    {
        /// <summary>
        /// The size of each cluster in this filesystem, in bytes
        /// </summary>
        uint clusterSize_;
        /// <summary>
        /// The directory (and subdirectories) to which this drive instance refers
        /// </summary>
        string topDir_;

        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        /// <param name="dir">The directory whose filesystem is represented.</param>
        public FileSystem(string dir)
        {
            // Relative paths given to DirSpace are resolved against this folder.
            topDir_ = dir;

            uint sectorsPerCluster;
            uint bytesPerSector;
            uint freeClusters;
            uint clusters;
            if (!Win32API.GetDiskFreeSpace(Path.GetPathRoot(Path.GetFullPath(dir)), out sectorsPerCluster, out bytesPerSector, out freeClusters, out clusters))
            {
                sectorsPerCluster = bytesPerSector = 1;
            }

            // Cluster size is read once, for the volume root of dir. Every later FileSpace rounds
            // to it, even for files on other volumes; where the volume can't be queried, sizes
            // are not rounded.
            clusterSize_ = sectorsPerCluster * bytesPerSector;
        }

        /// <summary>
        /// Calculates the number of bytes encoded in the argument.
        /// </summary>
        /// <param name="f">The file whose space is being measured.</param>
        /// <returns>The number of bytes of disk space the file uses</returns>
        public long FileSpace(FileInfo f)
        {
            // Compressed and sparse files use the size on disk; all other files use Length.
            long bytes = f.Length;

            // Some files won't appear in file system as being the size reported by the file info
            // eg compressed files or sparse files.
            if (f.Attributes.HasFlag(FileAttributes.Compressed))
            {
                bytes = (long)GetCompressedFileSize(f.FullName);
            }
            else if (f.Attributes.HasFlag(FileAttributes.SparseFile))
            {
                bytes = (long)GetCompressedFileSize(f.FullName);
            }

            // round up to cluster boundary
            return ((bytes + clusterSize_ - 1) / clusterSize_) * clusterSize_;
        }

        /// <summary>
        /// Calculates the amount of space consumed by a directory and all its files, including the directory's entries themselves.
        /// </summary>
        /// <param name="dir">The directory whose space consumption is to be measured, or a relative path.</param>
        /// <returns></returns>
        public long DirSpace(string dir)
        {
            string fullPath;

            // first, work out the absolute path
            if (Path.IsPathRooted(dir))
            {
                fullPath = dir;
            }
            else
            {
                fullPath = Path.Combine(topDir_, dir);
            }

            // unrooted directories should be relative to the topDir_
            DirectoryInfo dirInfo = new DirectoryInfo(fullPath);

            // delegate to the other DirSpace function.
            return DirSpace(dirInfo);
        }


        /// <summary>
        /// Calculates the amount of space consumed by a directory and all its files, including the directory's entries themselves.
        /// </summary>
        /// <param name="dir">The directory whose space consumption is to be measured, or a relative path.</param>
        /// <returns></returns>
        public long DirSpace(DirectoryInfo dir)
        {
            // This is the sum of the rounded sizes of all files under dir, found by recursion. A
            // missing or unreadable folder throws from GetFiles or GetDirectories.
            long space = 0;

            // count each file

            foreach (FileInfo file in dir.GetFiles())
            {
                space += FileSpace(file);
            }

            // and for each subdirectory use recursion

            foreach (DirectoryInfo child in dir.GetDirectories())
            {
                space += DirSpace(child);
            }

            return space;
        }

        /// <summary>
        /// Creates a list of files and their information recursively beginning at top.
        /// </summary>
        /// <returns>A FileSystemInfo object corresponding to every file under the initialized directory.</returns>
        public IEnumerable<FileSystemInfo> GetFileInfos()
        {
            List<FileSystemInfo> infos = new List<FileSystemInfo>();

            BuildInfosList(new DirectoryInfo(topDir_), infos);

            return infos;
        }

        /// <summary>
        /// Flattens the tree: folders are walked into but not listed, and entries flagged Device
        /// are left out.
        /// </summary>
        private static void BuildInfosList(DirectoryInfo info, List<FileSystemInfo> infos)
        {
            foreach (FileSystemInfo child in info.GetFileSystemInfos())
            {
                if (child.Attributes.HasFlag(FileAttributes.Directory))
                {
                    DirectoryInfo dirInfo = child as DirectoryInfo;

                    // this will never be null, but let's be safe
                    if (dirInfo != null)
                    {
                        BuildInfosList(dirInfo, infos);
                    }
                }
                else if (!child.Attributes.HasFlag(FileAttributes.Device))
                {
                    infos.Add(child);
                }
            }
        }

        #region private methods

        private static ulong GetCompressedFileSize(string filename)
        {
            uint high;
            uint low = Win32API.GetCompressedFileSizeAPI(filename, out high);
            int error = Marshal.GetLastWin32Error();
            // 0xFFFFFFFF is also a valid low word, so only a non-zero last error counts as
            // failure.
            if (low == 0xFFFFFFFF && error != 0)
                throw new System.ComponentModel.Win32Exception(error);
            // Joins the two 32-bit halves: high 1 and low 5 give 4294967301.
            return ((ulong)high << 32) + low;
        }

        /// <summary>
        /// Any failure to open or query the file yields 0, so the file then counts as taking no
        /// space.
        /// </summary>
        private static long GetFileSize(string filename)
        {
            try
            {
                using (FileStream file = File.OpenRead(filename))
                {
                    long size = 0;
                    Win32API.GetFileSizeEx(file.SafeFileHandle.DangerousGetHandle(), out size);
                    return size;
                }
            } 
            catch { /* continue to return 0, so an exception here can be dismissed */}

            return 0;
        }

        #endregion
    }



    /// <summary>
    /// Set up a class structure for logging
    /// </summary>
    public class StringLogItem : LogItem
    {
        string message_;

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return message_; }
        }


        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>The time stamp.</value>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Brivonix.Utils.StringLogItem"/> class.
        /// </summary>
        /// <param name="msg">Message.</param>
        public StringLogItem(string msg)
        {
            message_ = msg;
            TimeStamp = DateTime.Now;
        }
    }

    /// <summary>
    /// Log exception item.
    /// </summary>
    public class ExceptionLogItem : LogItem
    {
        private string message_;

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return message_; }
        }


        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>The time stamp.</value>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Brivonix.Utils.ExceptionLogItem"/> class.
        /// </summary>
        /// <param name="e">E.</param>
        public ExceptionLogItem(Exception e)
        {
            TimeStamp = DateTime.Now;
            message_ = e.GetType().ToString() + " : " + e.Message;

            // Check for an AggregateException because that will give us more exception information
            // from a ContinueWith on a Task
            if (e is AggregateException)
            {
                // The flattened inner exceptions are written in full with stack traces. The early
                // return means the InnerException line below is not added for this case.
                foreach (var ex in (e as AggregateException).Flatten().InnerExceptions)
                {
                    message_ += Environment.NewLine + ex.ToString() + Environment.NewLine;
                }
                return;
            }
            // Also check for FileNotFoundException to provide messages inclusive of missing filenames in messages
            else if (e is FileNotFoundException)
            {
                FileNotFoundException fnfe = e as FileNotFoundException;
                if (fnfe != null)
                {
                    if (!String.IsNullOrEmpty(fnfe.FileName))
                        message_ += ": " + fnfe.FileName;
                }
            }
            else
            {
                // The message provided by the exception is sometimes inadequate:
                // omit inner exceptions and stack traces.

                // Provided the ToString() prints more information then the basic message
                // then we will use that - otherwise care needs to be taken to ensure the
                // message added to the loggers is adequate. Moreover it is often necessary
                // to provide contextual information about the exception by user code.
                string fullMessage = e.ToString();
                // ToString usually includes the type, message and stack trace, so the longer text
                // is kept.
                if (fullMessage.Length > message_.Length)
                {
                    message_ = fullMessage;
                }

            }

            if (e.InnerException != null)
            {
                message_ += "\n\n Inner Exception: " + e.InnerException.Message;
            }
        }
    }


    /// <summary>
    /// Console logger.
    /// </summary>
    public sealed class ConsoleLogger : ILogger
    {
        void ILogger.Add(LogItem item)
        {
            Console.WriteLine(item.Message);
        }
    }

    /// <summary>
    /// File logger.
    /// </summary>
    public sealed class FileLogger : ILogger, IDisposable
    {
        StreamWriter output_;

        /// <summary>
        /// Initializes a new instance of the <see cref="Brivonix.Utils.FileLogger"/> class.
        /// </summary>
        /// <param name="filename">Filename.</param>
        public FileLogger(string filename)
        {
            // Append mode keeps earlier log content. AutoFlush writes each line out at once, so
            // nothing is lost if the process ends without Dispose.
            var fs = new FileStream(filename, FileMode.Append, FileAccess.Write);
            output_ = new StreamWriter(fs);
            output_.AutoFlush = true;
        }

        void ILogger.Add(LogItem item)
        {
            output_.WriteLine(item.TimeStamp.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "  "
                + item.Message);
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            output_.Close();
        }
    }

    /// <summary>
    /// Debug logger.
    /// </summary>
    public sealed class DebugLogger : ILogger
    {
        void ILogger.Add(LogItem item)
        {
            System.Diagnostics.Debug.WriteLine(item.Message);
        }
    }

    /// <summary>
    /// Trace logger.
    /// </summary>
    public sealed class TraceLogger : ILogger
    {
        void ILogger.Add(LogItem item)
        {
            try
            {
                System.Diagnostics.Trace.TraceInformation(item.Message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Created by Log's static field initialiser. It therefore runs the first time Log is used and
    /// adds a TraceLogger when WEBSITE_SITE_NAME is set.
    /// </summary>
    internal class DefaultLogAdder
    {
        public DefaultLogAdder ()
        {
            // If we have a www site, tracelogger is the default logger
            if(!String.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")))
            {
                Log.AddLogger(new TraceLogger());
            }
        }
    }

    /// <summary>
    /// Log for debug or release builds
    /// </summary>
    public static class Log
    {
        static List<ILogger> loggers_ = new List<ILogger>();
        private static DefaultLogAdder defaultLogAdder_ = new DefaultLogAdder();

        /// <summary>
        /// Adds a logger.
        /// </summary>
        /// <param name="l">Logger type.</param>
        public static void AddLogger(ILogger l)
        {
            lock (loggers_)
            {
                // Don't add a debug logger if a debug logger already exists
                if (l is DebugLogger)
                {
                    // At most one DebugLogger is kept; other logger types may be added more than
                    // once.
                    if (loggers_.Where(lgr => lgr is DebugLogger).Any())
                        return;
                }
                loggers_.Add(l);
            }
        }

        /// <summary>
        /// Removes a logger.
        /// </summary>
        /// <param name="l">Logger type.</param>
        public static void RemoveLogger(ILogger l)
        {
            lock (loggers_)
            {
                // Removing a logger also disposes it, so the caller must not use it afterwards.
                if (l is IDisposable)
                {
                    (l as IDisposable).Dispose();
                }

                loggers_.Remove(l);
            }
        }

        /// <summary>
        /// Clears the loggers.
        /// </summary>
        public static void ClearLoggers()
        {
            lock (loggers_)
            {
                foreach (var l in loggers_)
                {
                    if (l is IDisposable)
                    {
                        (l as IDisposable).Dispose();
                    }
                }
                loggers_.Clear();
            }
        }

        /// <summary>
        /// Add the specified message to loggers
        /// </summary>
        /// <param name="msg">Message.</param>
        public static void Add(string msg)
        {
            // This quick check skips building a log item when no logger is registered.
            if (loggers_ == null || loggers_.Count == 0)
                return;

            Add(new StringLogItem(msg));
        }

        /// <summary>
        /// Add the specified exception to loggers.
        /// </summary>
        /// <param name="e">The expection to log.</param>
        public static void Add(Exception e)
        {
            if (loggers_ == null || loggers_.Count == 0)
                return;

            Add(new ExceptionLogItem(e));
        }

        /// <summary>
        /// Add the specified LogItem to loggers.
        /// </summary>
        /// <param name="l">The item to log.</param>
        public static void Add(LogItem l)
        {
            // Loggers run one at a time under the list lock, so a slow logger holds up every
            // thread that is logging.
            lock (loggers_)
            {
                foreach (var logger in loggers_)
                {
                    logger.Add(l);
                }
            }
        }
    }
} // namespace Brivonix.Utils
