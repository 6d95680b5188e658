using System;

namespace Brivonix.Utils
{
    /// <summary>
    /// An entry handed to each logger by Log.Add.
    /// </summary>
    public interface LogItem
    {
        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        string Message { get; }

        /// <summary>
        /// Gets the time stamp.
        /// </summary>
        /// <value>The time stamp.</value>
        DateTime TimeStamp { get; }
    }

    /// <summary>
    /// A destination for log items, registered with Log.AddLogger.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Writes the specified item.
        /// </summary>
        /// <param name="item">The item to log.</param>
        void Add(LogItem item);
    }
}
