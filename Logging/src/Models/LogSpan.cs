/*
 * Defines the abstract span that listeners implement. A span is a named unit of work with an
 * optional parent and a pending error. It can take attributes, start child spans and record
 * messages, and Dispose ends it. SpanAttribute holds fixed key strings for callers to pass to
 * SetSpanAttribute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Logging.Models
{
    public abstract class LogSpan : IDisposable
    {
        public static class SpanAttribute
        {
            public const string ApplicationID = "application_id";
            public const string ExternalCode = "external_code";
            public const string ExternalShortOrderID = "external_short_order_id";
            public const string Hardlock = "hardlock";
            public const string KioskID = "kiosk_id";
            public const string LocalAppID = "local_app_id";
            public const string StoreID = "store_id";
            public const string TransactionID = "transaction_id";
        }

        public string Name { get; set; }

        /// <summary>
        /// ErrorCode and ErrorMessage hold an error while the span is open; each implementation
        /// decides when to copy them onto the exported span.
        /// </summary>
        public int? ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Child spans started through StartSpan set this to the span that started them; root spans
        /// leave it null.
        /// </summary>
        public LogSpan Parent { get; set; }


        protected LogSpan()
            : base()
        {
            ;
        }
        public abstract LogSpan StartSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes, DateTime? startTime = null);

        public abstract void SetSpanAttributes(IEnumerable<KeyValuePair<string, object>> spanAttributes);

        public abstract void SetSpanAttribute(string key, string value);

        public abstract void SetError(int? errorCode, string errorMessage);

        public abstract void WriteMessage(string message, TraceLevel traceLevel, DateTime dateTime, string route = null);


        public abstract void Dispose();
    }
}
