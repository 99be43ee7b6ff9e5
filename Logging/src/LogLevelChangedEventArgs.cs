namespace Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Arguments for the log level changed event
    /// </summary>
    [Serializable]
    public class LogLevelChangedEventArgs : EventArgs
    {
        /// <summary>
        /// the new log level
        /// </summary>
        public readonly TraceLevel LogLevel;

        /// <summary>
        /// Sets the log level argument
        /// </summary>
        /// <param name="level"></param>
        public LogLevelChangedEventArgs(TraceLevel level)
        {
            // The field is readonly, so handlers all see the same level, fixed at construction.
            this.LogLevel = level;
        }
    }
}
