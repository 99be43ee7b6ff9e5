using Logging.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Logging
{
    /// <summary>
    /// Static facade of the library: messages and spans go to every TextWriterTraceListenerBase in
    /// Trace.Listeners, or to the spans of the current span wrapper while one is open.
    /// </summary>
    public static class Log
    {
        private static long LastEntryId;

        private static TraceLevel _LogLevel = TraceLevel.Verbose;
        /// <summary>
        /// Messages and spans above this level are not written; Off writes nothing.
        /// </summary>
        public static TraceLevel LogLevel
        {
            get
            {
                return _LogLevel;
            }
            set
            {
                if (_LogLevel == value)
                {
                    return;
                }
                _LogLevel = value;
                LogLevelChanged?.Invoke(new LogLevelChangedEventArgs(value));
            }
        }

        public static event LogEventHandler LogLevelChanged;

        public static event LogEventHandler LogMessageWritten;

        public static LogContextProvider ContextProvider { get; set; } = new SimpleLogContextProvider();

        private static bool IsEnabled(TraceLevel traceLevel)
        {
            return traceLevel != TraceLevel.Off && traceLevel <= LogLevel;
        }

        /// <summary>
        /// A snapshot, because listeners remove themselves from Trace.Listeners while logging.
        /// </summary>
        private static List<TextWriterTraceListenerBase> GetListeners()
        {
            lock (Trace.Listeners)
            {
                return Trace.Listeners.OfType<TextWriterTraceListenerBase>().ToList();
            }
        }

        public static void WriteLine(TraceLevel traceLevel, string message, string route = null)
        {
            if (!IsEnabled(traceLevel))
            {
                return;
            }
            var logMessage = new LogMessage() { Level = traceLevel, Date = DateTime.Now, Route = route, Message = message };
            var spans = ContextProvider.GetCurrentSpanWrapper()?.Spans;
#pragma warning disable CA1031 // Do not catch general exception types
            if (spans != null && spans.Any())
            {
                foreach (var span in spans)
                {
                    try
                    {
                        span.WriteMessage(message, traceLevel, logMessage.Date, route);
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }
            else
            {
                foreach (var listener in GetListeners())
                {
                    try
                    {
                        listener.Write(logMessage, traceLevel.ToString());
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }
#pragma warning restore CA1031 // Do not catch general exception types
            LogMessageWritten?.Invoke(new OnLogMessageEventArgs(message, traceLevel, logMessage.Date, Interlocked.Increment(ref LastEntryId)));
        }

        public static void WriteLine(TraceLevel traceLevel, string format, params object[] args)
        {
            WriteLine(traceLevel, string.Format(format, args), route: null);
        }

        /// <summary>
        /// Starts a child of every span of the current wrapper, or a root span on every listener when
        /// there is none or a parentContext is given. The new wrapper becomes the current one until
        /// it is disposed.
        /// </summary>
        public static LogSpanWrapper StartSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes = null,
            TraceLevel spanLevel = TraceLevel.Verbose, DateTime? startTime = null, string parentContext = null)
        {
            var current = ContextProvider.GetCurrentSpanWrapper();
            var spans = new List<LogSpan>();
            if (IsEnabled(spanLevel))
            {
                if (current?.Spans != null && parentContext == null)
                {
                    spans = current.Spans.Select(query => query.StartSpan(spanName, spanAttributes, startTime)).ToList();
                }
                else
                {
                    spans = GetListeners().Select(query => query.StartRootSpan(spanName, spanAttributes, spanLevel, startTime, parentContext)).ToList();
                }
            }
            var spanWrapper = new LogSpanWrapper() { Spans = spans, Parent = current, SpanLevel = spanLevel };
            ContextProvider.SetCurrentSpanWrapper(spanWrapper);
            return spanWrapper;
        }

        /// <summary>
        /// Ends every span of the wrapper and gives the current place back to its parent.
        /// </summary>
        public static void EndSpan(LogSpanWrapper spanWrapper)
        {
            foreach (var span in spanWrapper.Spans ?? new List<LogSpan>())
            {
                span.Dispose();
            }
            if (ContextProvider.GetCurrentSpanWrapper() == spanWrapper)
            {
                ContextProvider.SetCurrentSpanWrapper(spanWrapper.Parent);
            }
        }
    }
}
