/*
 * Sends log messages to the Android log, choosing the Android priority from each message's trace
 * level and tagging entries with a tag parsed from the constructor argument. Messages arrive
 * through Write as LogMessage objects or through spans, and both paths reach the same formatting
 * method. Spans carry names and parents but ignore attributes, errors and disposal, and flushing
 * does nothing.
 */
using Android.Runtime;
using Android.Util;
using Logging;
using Logging.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MAUIUtils.Platforms
{
    public class AndroidTraceListener : TextWriterTraceListenerBase
    {
        public string Tag { get; set; }

        /// <summary>
        /// pars is a comma-separated list of key=value pairs in which only Tag is recognized;
        /// unknown keys are ignored and a Tag with no value becomes null. For example, "Tag=MyApp,
        /// Other=1" sets Tag to MyApp.
        /// </summary>
        public AndroidTraceListener(string pars)
        {
            try
            {
                foreach (string par in pars.Split(","))
                {
                    List<string> keyValue = par.Split("=").ToList();
                    switch (keyValue[0].Trim())
                    {
                        case "Tag":
                            {
                                Tag = keyValue.ElementAtOrDefault(1);
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any parsing failure, such as a null pars, the listener removes itself from
                // Trace.Listeners and logs a warning rather than throwing from the constructor.
                GC.SuppressFinalize(this);
                Trace.Listeners.Remove(this);
                Logging.Log.WriteLine(TraceLevel.Warning, "[AndroidTraceListener]: Removed myself from Trace Listeners because the following exception ocurred: {0}{1}", Environment.NewLine, ex);
            }
        }

        private void WriteMessage(DateTime date, string message, TraceLevel category, string route = null)
        {
            // A route is prefixed as (route): message, and the result is wrapped with the date,
            // the time and the milliseconds left-aligned in three characters.
            if (!string.IsNullOrWhiteSpace(route))
            {
                message = $"({route}): {message}";
            }
            var txtDate = $"{date.ToShortDateString()} - {date.ToLongTimeString()}:{date.Millisecond,-3}";

            message = $"[{txtDate}]: {message}";

            // Levels other than Error, Warning, Info and Verbose, such as Off, are not written.
            switch (category)
            {
                case TraceLevel.Error:
                    Android.Util.Log.Error(Tag, message);
                    break;
                case TraceLevel.Warning:
                    Android.Util.Log.Warn(Tag, message);
                    break;
                case TraceLevel.Info:
                    Android.Util.Log.Info(Tag, message);
                    break;
                case TraceLevel.Verbose:
                    Android.Util.Log.Verbose(Tag, message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Root spans ignore the attributes, level, start time and parent context, and only route
        /// messages back to this listener.
        /// </summary>
        public override LogSpan StartRootSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes = null, TraceLevel spanLevel = TraceLevel.Verbose, DateTime? startTime = null, string parentContext = null)
        {
            return new AndroidSpan(this) { Name = spanName };
        }

        public override void Write(object o, string category)
        {
            // Objects other than LogMessage are dropped silently.
            if (o is not LogMessage logMessage)
            {
                return;
            }

            WriteMessage(logMessage.Date, logMessage.Message, logMessage.Level, logMessage.Route);
        }

        public override void ForceFlush()
        {
            return;
        }

        /// <summary>
        /// Span that keeps only its name and parent, with child spans sharing the same listener.
        /// </summary>
        public class AndroidSpan : LogSpan
        {
            private AndroidTraceListener TraceListener { get; set; }

            public AndroidSpan(AndroidTraceListener traceListener)
            {
                TraceListener = traceListener;
            }

            public override void Dispose()
            {
                return;
            }

            public override void SetError(int? errorCode, string errorMessage)
            {
                return;
            }

            public override void SetSpanAttribute(string key, string value)
            {
                return;
            }

            public override void SetSpanAttributes(IEnumerable<KeyValuePair<string, object>> spanAttributes)
            {
                return;
            }

            public override LogSpan StartSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes, DateTime? startTime = null)
            {
                return new AndroidSpan(TraceListener) { Name = spanName, Parent = this };
            }

            public override void WriteMessage(string message, TraceLevel traceLevel, DateTime dateTime, string route = null)
            {
                TraceListener.WriteMessage(dateTime, message, traceLevel, route);
            }
        }
    }
}
