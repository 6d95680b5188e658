using System;
using System.IO;

namespace Brivonix.Utils
{
    // Helper class to log how much data was copied by a StreamCopy
    /// <summary>
    /// Data count event arguments.
    /// </summary>
    public sealed class DataCountEventArgs : System.EventArgs
    {
        /// <summary>
        /// Gets the byte count.
        /// </summary>
        /// <value>The byte count.</value>
        public int ByteCount { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Brivonix.Utils.DataCountEventArgs"/> class.
        /// </summary>
        /// <param name="count">Count.</param>
        public DataCountEventArgs(int count)
        {
            ByteCount = count;
        }
    }

    /// <summary>
    /// A set of default values for particular buffer lengths copied in particular situations
    /// </summary>
    public static class BufferSizes
    {
        /// <summary>
        /// Generally accepted value for buffer length for copies from network streams
        /// </summary>
        static public readonly int FromNetwork = 4096;

        /// <summary>
        /// Generally accepted value for buffer length for copies to disk
        /// </summary>
        static public readonly int FromFile = 0x8000;
    }

    /// <summary>
    /// Traces the transmission of data between two streams, i.e. used to copy bytes from a source stream (e.g. a
    /// network response stream) to a destination stream (e.g. a file) and provides hooks that allow some kind of
    /// diagnostics to occur as a data block crosses from one stream to the other
    /// This class manages its own async read and write, none is needed from the user.
    /// </summary>
    public sealed class StreamCopy : IDisposable
    {
        /// <summary>
        /// Stream data modification delegate.
        /// </summary>
        public delegate void ModifyBuffer(byte[] data, int dataSize);

        // The size of the buffers used to buffer the data being sent
        int bufferSize_ = BufferSizes.FromFile;
        // The current buffer in use
        int currentBuffer_;
        // Two buffers, we swap between them
        byte[][] buffer_;
        // How big each buffer is
        int[] bytesRead_;
        // The async result passed to the write async call
        IAsyncResult writeRes_;

        // The source and destination streams
        Stream src_;
        /// <summary>
        /// Callers may write only after a copy has finished, because concurrent writes to these
        /// streams are not coordinated.
        /// </summary>
        Stream dest_;
        // A delegate to the data modifier function
        ModifyBuffer modifier_;
        // We start off with this true and it's only set to false when we start dispatching our async read calls to the thread pool
        bool onCallerThread_;
        // flag to cancel a current copy operation
        bool cancel_;
        
        /// <summary>
        /// The caller must check before executing the callback passed to BeginCopy because it may be the case that
        /// the copy is still ongoing when the callback is executed, and this will result in an exception being thrown here
        /// </summary>
        private Exception exception_;

        /// <summary>
        /// The source stream being copied.
        /// </summary>
        /// <value>The source stream</value>
        public Stream SourceStream
        {
            get { return src_; }
        }

        /// <summary>
        /// The destination stream
        /// </summary>
        /// <value>The destinatinon stream</value>
        public Stream DestinationStream
        {
            get { return dest_; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Flush is called on the destination stream or not after a write.
        /// if your destination stream is backed by a file (or some other write cache process) with acceptable
        /// performance then use this option to get confirmation of a successful write as quickly as possible
        /// </summary>
        /// <value><c>true</c> if flushing; otherwise, <c>false</c>.</value>
        public bool Flushing { get; set; }

        /// <summary>
        /// Fires when some data has been copied, with the number of bytes that were written in each write operation
        /// </summary>
        public event System.EventHandler<DataCountEventArgs> BytesWritten;

        /// <summary>
        /// Construct the StreamCopy
        /// </summary>
        /// <param name='src'>
        /// The source stream of data that will be transferred to the destination
        /// </param>
        /// <param name='filename'>
        /// The filename of the destination file
        /// </param>
        /// <param name='modifier'>
        /// A function that will be called between calls to EndRead and BeginWrite
        /// Use it to change the data in the buffer being copied
        /// </param>
        public StreamCopy(Stream src, string filename, ModifyBuffer modifier = null)
        {
            FileStream dest;
            try
            {
                // FileMode.Create truncates an existing file.
                dest = new FileStream(filename, FileMode.Create);
            }
            catch(DirectoryNotFoundException)
            {
                // The directory does not exist, so let's create it and then try to create the file again
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                // If this second attempt fails, the exception reaches the caller and no StreamCopy
                // is built.
                dest = new FileStream(filename, FileMode.Create);
            }

            src_ = src;
            dest_ = dest;
            modifier_ = modifier;

            Init();
        }

        /// <summary>
        /// Construct the StreamCopy
        /// </summary>
        /// <param name='src'>
        /// The source stream
        /// </param>
        /// <param name='dest'>
        /// The destination stream
        /// </param>
        /// <param name='modifier'>
        /// A function that will be called between calls to EndRead and BeginWrite
        /// Use it to modify the data in the buffer being transferred
        /// </param>
        public StreamCopy(Stream src, Stream dest, ModifyBuffer modifier = null)
        {
            src_ = src;
            dest_ = dest;
            modifier_ = modifier;
            Init();
        }

        /// <summary>
        /// Construct the StreamCopy
        /// </summary>
        /// <param name='src'>
        /// The source stream
        /// </param>
        /// <param name='dest'>
        /// The destination stream
        /// </param>
        /// <param name='modifier'>
        /// A function that will be called between calls to EndRead and BeginWrite
        /// Use it to change the data in the buffer being transferred
        /// </param>
        /// <param name='bufferSize'>
        /// Set the size of the two buffers use to enable concurrency between the Read and Write calls
        /// </param>
        public StreamCopy(Stream src, Stream dest, ModifyBuffer modifier, int bufferSize)
        {
            src_ = src;
            dest_ = dest;
            modifier_ = modifier;
            bufferSize_ = bufferSize;
            Init();
        }

        private void Init()
        {
            cancel_ = false;
            onCallerThread_ = true;
            Flushing = false;

            currentBuffer_ = 0;
            // Double buffering
            buffer_ = new byte[][] { new byte[bufferSize_], new byte[bufferSize_] };
            bytesRead_ = new int[2];
        }

        /// <summary>
        /// Call this to start copying data between the streams asynchronously
        /// </summary>
        /// <param name='resultHandler'>
        /// The callback to be called on completion, null is permitted
        /// </param>
        /// <param name='state'>
        /// A user state object she wishes to be passed to the resultHandler on completion
        /// </param>
        public IAsyncResult BeginCopy(AsyncCallback resultHandler, object state)
        {
            var asyncResult = new AsyncResult(resultHandler, state);

            // Start copying data from src to dest
            IAsyncResult readRes = src_.BeginRead(buffer_[currentBuffer_], 0, bufferSize_, ReadHandler, asyncResult);

            // We want an outer while so that we can keep reading while it's sync
            // Yes, it may seem to be the case that the stream is locally cached
            // so reading it is a sync operation, but this may, no matter how paradoxically,
            // not be the case the next time we have to do a read, so let's make sure
            // we return the problem to the caller :)

            // the check on IsCompleted is so that if we are faulted we don't loop
            // over data incorrectly
            while (readRes.CompletedSynchronously && !asyncResult.IsCompleted)
            {
                readRes = src_.BeginRead(buffer_[currentBuffer_], 0, bufferSize_, ReadHandler, asyncResult);
            }
            // The caller should dispose the returned value to release its wait handle.
            return asyncResult; // return AsyncResult so it can be cast and disposed
        }

        /// <summary>
        /// Call this to end the asynchronous operation
        /// </summary>
        /// <param name='res'>
        /// The IAsyncResult that was returned from the BeginCopy call
        /// </param>
        public void EndCopy(IAsyncResult res)
        {
            if (!res.IsCompleted)
            {
                res.AsyncWaitHandle.WaitOne();
            }
            if (exception_ != null)
            {
                // An error from a background read or write is raised here on the caller's thread,
                // and cancellation surfaces as OperationCanceledException.
                throw exception_;
            }
        }

        /// <summary>
        /// Sets a flag to stop the copying and complete the AsyncResult
        /// </summary>
        public void Stop()
        {
            // Takes effect at the next completed read. No pending read or write is aborted.
            cancel_ = true;
        }

        void ReadHandler(IAsyncResult readRes)
        {
            try
            {
                // Finish the read
                bytesRead_[currentBuffer_] = src_.EndRead(readRes);

                // The previous write must finish before another starts. This keeps one write
                // outstanding and ensures the other buffer is free before it is read into again.
                if (writeRes_ != null)
                {
                    FinishWrite();
                }

                // If we got some data back
                if (bytesRead_[currentBuffer_] > 0 && !cancel_)
                {
                    // Modify the data if necessary
                    if (modifier_ != null)
                    {
                        modifier_(buffer_[currentBuffer_], bytesRead_[currentBuffer_]);
                    }

                    // Write out the data
                    writeRes_ = dest_.BeginWrite(buffer_[currentBuffer_], 0, bytesRead_[currentBuffer_], null, null);

                    // Swap buffers
                    currentBuffer_ = (currentBuffer_ + 1) & 0x1;

                    // Start the next read from the source, complete asynchronously if we're in a sync completion chain
                    // otherwise we will get a callback on a new thread to allow the caller's thread to return to it's
                    // owner, e.g. a UI thread.
                    if (!onCallerThread_ || !readRes.CompletedSynchronously)
                    {
                        onCallerThread_ = false;
                        src_.BeginRead(buffer_[currentBuffer_], 0, bufferSize_, ReadHandler, readRes.AsyncState);
                    }
                }
                // If we finished copying then close the handle
                else
                {
                    // Zero bytes read means end of stream, and the copy completes normally. A
                    // cancel instead completes it with OperationCanceledException.
                    if (cancel_)
                    {
                        exception_ = new OperationCanceledException();
                    }
                    (readRes.AsyncState as AsyncResult).Complete();
                }
            }
            catch (Exception e)
            {
                // Waits for any pending write before reporting, and ignores a second error so that
                // the first one is kept.
                try
                {
                    if (writeRes_ != null)
                    {
                        FinishWrite();
                    }
                }
                catch
                {
                }

                // Save the Exception to re throw in EndCopy and signal the waiting thread
                // that the final callback has occurred.
                exception_ = e;
                (readRes.AsyncState as AsyncResult).Complete();
            }
        }

        void FinishWrite()
        {
            dest_.EndWrite(writeRes_);
            writeRes_ = null;

            if (Flushing)
            {
                dest_.Flush();
            }

            // Tell the world we wrote something
            if (BytesWritten != null)
            {
                // The buffer was swapped after the write began, so the buffer just written is the
                // other one.
                int swappedBuffer = (currentBuffer_ + 1) & 0x1;
                BytesWritten(this, new DataCountEventArgs(bytesRead_[swappedBuffer]));
            }
        }

        #region IDisposable implementation

        /// <summary>
        /// Dispose the Source and Destination Streams
        /// </summary>
        public void Dispose()
        {
            // Disposes both streams, including a destination stream passed in by the caller.
            src_.Dispose();
            dest_.Dispose();
        }

        #endregion

    }
}
