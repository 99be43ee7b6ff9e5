namespace Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Arguments for the log message event
    /// </summary>
    [Serializable]
    public class OnLogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// the trace level of the message
        /// </summary>
        private TraceLevel _level { get; set; }

        /// <summary>
        /// the trace level of the message
        /// </summary>
        public TraceLevel TraceLevel { get { return _level; } }

        /// <summary>
        /// the date of the message
        /// </summary>
        private DateTime _date { get; set; }

        /// <summary>
        /// the date of the message
        /// </summary>
        public DateTime Date { get { return _date; } }

        /// <summary>
        /// the message text
        /// </summary>
        private string _message { get; set; }

        /// <summary>
        /// the message text
        /// </summary>
        public string Message { get { return _message; } }

        /// <summary>
        /// This is the backing value for EntryId. Like the other private properties, it is set only
        /// in the constructor, so handlers cannot change the arguments.
        /// </summary>
        private long _entryId { get; set; }

        /// <summary>
        /// the gui entry Id
        /// </summary>
        public long EntryId { get { return _entryId;} }

        /// <summary>
        /// Sets the message arguments
        /// </summary>
        /// <param name="message"></param>
        /// <param name="level"></param>
        /// <param name="date"></param>
        /// <param name="entryId"></param>
        public OnLogMessageEventArgs(string message, TraceLevel level, DateTime date, long entryId)
        {
            // Values are stored exactly as given. There are no null or range checks, so Message
            // may be null and EntryId may be any long.
            _message = message;
            _level = level;
            _date = date;
            _entryId = entryId;
        }
    }
}
