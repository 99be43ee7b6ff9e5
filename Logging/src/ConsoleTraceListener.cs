/*
 * Writes log messages to standard output through a text-writer trace listener, prefixing each with
 * a timestamp and an optional route. Write accepts LogMessage objects and passes their date, text
 * and route to the private WriteMessage. ConsoleSpan objects send their messages to that same
 * method, using the trace level's name as the category. Spans keep only a name and a parent;
 * attributes, errors, disposal and flushing do nothing.
 */
namespace Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Logging.Models;

    public class ConsoleTraceListener : TextWriterTraceListenerBase
    {
        public ConsoleTraceListener() : base(Console.Out, nameof(Console))
        {
        }

        private void WriteMessage(DateTime date, string message, string category, string route = null)
        {
            if (!string.IsNullOrWhiteSpace(route))
            {
                // A blank or whitespace route adds no prefix.
                message = $"({route}): {message}";
            }

            // The millisecond is left-aligned to width 3, so 7 ms becomes "7  ". The date and time
            // text follow the current culture.
            var logDateTime = $"{date.ToShortDateString()} - {date.ToLongTimeString()}:{date.Millisecond,-3}";
            message = $"[{logDateTime}]: {message}";
            WriteLine(message, category);
        }

        public override LogSpan StartRootSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes = null, TraceLevel spanLevel = TraceLevel.Verbose, DateTime? startTime = null, string parentContext = null)
        {
            // The attributes, level, start time and parent context are ignored.
            return new ConsoleSpan(this) { Name = spanName };
        }

        public override void ForceFlush()
        {
        }

        public override void Write(object o, string category)
        {
            // Any object that is not a LogMessage, null included, is dropped without output.
            if (!(o is LogMessage logMessage))
            {
                return;
            }

            WriteMessage(logMessage.Date, logMessage.Message, category, logMessage.Route);
        }

        public class ConsoleSpan : LogSpan
        {
            private ConsoleTraceListener TraceListener { get; set; }

            public ConsoleSpan(ConsoleTraceListener traceListener)
            {
                this.TraceListener = traceListener;
            }

            public override void Dispose()
            {
            }

            public override void SetError(int? errorCode, string errorMessage)
            {
            }

            public override void SetSpanAttribute(string key, string value)
            {
            }

            public override void SetSpanAttributes(IEnumerable<KeyValuePair<string, object>> spanAttributes)
            {
            }

            public override LogSpan StartSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes, DateTime? startTime = null)
            {
                return new ConsoleSpan(TraceListener) { Name = spanName, Parent = this };
            }

            public override void WriteMessage(string message, TraceLevel traceLevel, DateTime dateTime, string route = null)
            {
                // A nested class can call the outer listener's private method.
                TraceListener.WriteMessage(dateTime, message, traceLevel.ToString(), route);
            }
        }
    }
}
