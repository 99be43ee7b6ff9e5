/*
 * Extends the standard text-writer trace listener, so subclasses can be registered in
 * Trace.Listeners. It adds two abstract operations: starting a root span, optionally under a W3C
 * traceparent, and forcing a flush.
 */
using Logging.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Logging
{
    public abstract class TextWriterTraceListenerBase : TextWriterTraceListener
    {
        public TextWriterTraceListenerBase()
            : base()
        {
            ;
        }

        public TextWriterTraceListenerBase(TextWriter writer, string name)
            : base(writer, name)
        {
            ;
        }

        public abstract LogSpan StartRootSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes = null, 
            TraceLevel spanLevel = TraceLevel.Verbose, DateTime? startTime = null, string parentContext = null);

        public abstract void ForceFlush();
    }
}
