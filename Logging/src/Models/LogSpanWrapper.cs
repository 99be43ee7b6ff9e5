/*
 * Groups the spans that different listeners opened for one logical operation, so callers can treat
 * them as one. Attribute and error calls go to every span in Spans, and an empty list makes them
 * do nothing. GetSpanContext turns the OpenTelemetry span's identity into a W3C traceparent
 * string. Dispose hands the wrapper to Log.EndSpan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Logging.Models
{
    public class LogSpanWrapper : IDisposable
    {
        public enum SpanContextType
        {
            OpenTelemetry = 1
        }

        internal List<LogSpan> Spans { get; set; }

        internal LogSpanWrapper Parent { get; set; }

        internal System.Diagnostics.TraceLevel SpanLevel { get; set; }

        public void SetSpanAttributes(IEnumerable<KeyValuePair<string, object>> spanAttributes)
        {
            foreach (var span in Spans)
            {
                span.SetSpanAttributes(spanAttributes);
            }
        }

        public void SetSpanAttribute(string key, string value)
        {
            foreach (var span in Spans)
            {
                span.SetSpanAttribute(key, value);
            }
        }

        public void SetError(int? errorCode, string errorMessage)
        {
            foreach (var span in Spans)
            {
                span.SetError(errorCode, errorMessage);
            }
        }

        public string GetSpanContext(SpanContextType spanContextType)
        {
            if (spanContextType == SpanContextType.OpenTelemetry)
            {
                // Only the first OpenTelemetry span in the list counts; if there is none, or it
                // has no context, the method returns null.
                var span = this.Spans.FirstOrDefault(query => query is OpenTelemetryTraceListener.OpenTelemetrySpan) as OpenTelemetryTraceListener.OpenTelemetrySpan;

                if (span?.TelemetrySpan?.Context == null)
                {
                    return null;
                }

                var traceId = span.TelemetrySpan.Context.TraceId.ToHexString();
                var spanId = span.TelemetrySpan.Context.SpanId.ToHexString();
                var traceFlags = span.TelemetrySpan.Context.TraceFlags.HasFlag(System.Diagnostics.ActivityTraceFlags.Recorded) ? "01" : "00";
                // The format is version 00, a 32-hex trace id, a 16-hex span id, then 01 if
                // recorded or 00 if not. StartRootSpan accepts this string as parentContext.
                return $"00-{traceId}-{spanId}-{traceFlags}";
            }
            else
            {
                return null;
            }
        }

        public void Dispose()
        {
            Log.EndSpan(this);
        }
    }
}
