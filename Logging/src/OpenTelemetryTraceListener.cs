/*
 * Sends trace output and spans through OpenTelemetry to an OTLP exporter. The constructor parses a
 * comma-separated key=value string and builds one resource. A logger factory and a tracer provider
 * both use that resource, and process exit disposes both. Write turns LogMessage objects into log
 * records whose level comes from TraceLevel. StartRootSpan creates an OpenTelemetrySpan, and that
 * span's StartSpan makes children on the same tracer. Spans use the listener's SpanLoggingEnabled
 * flag and private WriteMessage, so span starts, ends and messages can also appear as log records.
 * Most span and message methods discard any exception they catch.
 */
using Logging.Models;
using OpenTelemetry;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Logging
{
    public class OpenTelemetryTraceListener : TextWriterTraceListenerBase
    {
        /// <summary>
        /// Built in the constructor. It stays null if construction fails, which the
        /// null-conditional calls in ForceFlush and Dispose allow for.
        /// </summary>
        private TracerProvider TracerProvider { get; set; }

        private Tracer Tracer { get; set; }

        private Microsoft.Extensions.Logging.ILogger Logger { get; set; }

        private ILoggerFactory LogFactory { get; set; }

        /// <summary>
        /// Set only from the constructor string. It stays false unless the value parses as true;
        /// "True" and "true" both work.
        /// </summary>
        private bool SpanLoggingEnabled { get; set; }
    
        /// <summary>
        /// Comes from the constructor string or, when blank, from an environment variable; it is
        /// added to the resource only when it is not blank.
        /// </summary>
        private string DeploymentName { get; set; }
    
        private string EnvironmentName { get; set; }

        private string _ServiceName { get; set; }
        /// <summary>
        /// The getter replaces a null, empty or whitespace name with a fixed default and stores it.
        /// The same name then reaches the resource, the logger category, the source and the tracer.
        /// </summary>
        private string ServiceName 
        { 
            get
            {
                if(string.IsNullOrWhiteSpace(_ServiceName))
                {
                    _ServiceName = "MyService";
                }
                return _ServiceName;
            }
            set
            {
                _ServiceName = value;
            }
        }

        /// <summary>
        /// pars is a comma-separated list such as "ServiceName=Orders,SpanLoggingEnabled=true";
        /// items whose key is not recognised are ignored.
        /// </summary>
        public OpenTelemetryTraceListener(string pars)
            : base()
        {
            try
            {
                // Keys match exactly and case-sensitively with no trimming, so " ServiceName=X"
                // after a comma and space is skipped. A null pars throws here and goes to the
                // catch path.
                foreach (var item in pars.Split(','))
                {
                    // The key is the text before the first '=' and the value runs up to any second
                    // '='. For example, "DeploymentName=a=b" gives "a", and an item without '='
                    // gives a null value.
                    var itemSplit = item.Split('=').ToList();
                    if (itemSplit[0] == "ServiceName")
                    {
                        ServiceName = itemSplit.ElementAtOrDefault(1);
                    }
                    else if (itemSplit[0] == "SpanLoggingEnabled")
                    {
                        // A missing or unparsable value makes TryParse give false, so the flag is
                        // switched off rather than left as it was.
                        bool.TryParse(itemSplit.ElementAtOrDefault(1), out var spanLoggingEnabled);
                        SpanLoggingEnabled = spanLoggingEnabled;
                    }
                    else if (itemSplit[0] == "DeploymentName")
                    {
                        DeploymentName = itemSplit.ElementAtOrDefault(1);
                    }
                    else if (itemSplit[0] == "EnvironmentName")
                    {
                        EnvironmentName = itemSplit.ElementAtOrDefault(1);
                    }
                }

                // Values from the constructor string win; the environment is read only when the
                // setting is missing or blank.
                if (string.IsNullOrWhiteSpace(DeploymentName))
                {
                    DeploymentName = Environment.GetEnvironmentVariable("ALRANO_INSTANCE_DEPLOYMENT_NAME");
                }
                if (string.IsNullOrWhiteSpace(EnvironmentName))
                {
                    EnvironmentName = Environment.GetEnvironmentVariable("ALRANO_INSTANCE_DEPLOYMENT_ENVIRONMENT_NAME");
                }
                // Starts from the default resource and adds service.name and a generated
                // service.instance.id. The AddAttributes calls below add to this same builder, so
                // both providers get the deployment attributes.
                var resource = ResourceBuilder.CreateDefault().AddService(
                    serviceName: ServiceName,
                    serviceNamespace: null,
                    serviceVersion: null,
                    autoGenerateServiceInstanceId: true,
                    serviceInstanceId: null);
                if(!string.IsNullOrWhiteSpace(DeploymentName))
                {
                    resource.AddAttributes(
                        attributes: new Dictionary<string, object>()
                        {
                            { "deployment.name", DeploymentName },
                        });
                }
                if (!string.IsNullOrWhiteSpace(EnvironmentName))
                {
                    resource.AddAttributes(
                        attributes: new Dictionary<string, object>()
                        {
                            { "deployment.environment.name", EnvironmentName },
                        });
                }

                // Creates a logger factory with no other providers, which sends records through an
                // OTLP log exporter that uses the shared resource.
                LogFactory = LoggerFactory.Create(builder =>
                {
                    builder.ClearProviders();
                    // Debug is the lowest level WriteMessage produces, so every mapped TraceLevel
                    // passes this filter.
                    builder.SetMinimumLevel(LogLevel.Debug);
                    builder.AddOpenTelemetry(options =>
                       options.SetResourceBuilder(resource)
                       .AddOtlpExporter());
                });

                Logger = LogFactory.CreateLogger(categoryName: ServiceName);

                // The tracer provider exports spans over OTLP and listens only to the source named
                // ServiceName.
                TracerProvider = Sdk.CreateTracerProviderBuilder()
                  .AddOtlpExporter()
                  .AddSource(ServiceName)
                  .SetResourceBuilder(resource)
                  .Build();
                // The tracer name must equal the AddSource name above; with any other name the
                // provider would not listen, and spans would be neither recorded nor exported.
                Tracer = TracerProvider.GetTracer(name: ServiceName);
                // At a normal exit the batches still held are exported (see Dispose).
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Dispose();
            }
            catch (Exception ex)
            {
                // On any failure the listener unregisters itself and reports a warning. Fields not
                // yet set stay null, so later calls fall into their own catch blocks or return
                // spans without a TelemetrySpan.
                GC.SuppressFinalize(this);
                Trace.Listeners.Remove(this);
                Log.WriteLine(TraceLevel.Warning, $"Removed myself from Trace Listeners because the following exception ocurred: {ex.Message}", "OpenTelemetryTraceListener->OpenTelemetryTraceListener");
            }
        }

        /// <summary>
        /// The central log path: it prefixes the route, maps TraceLevel to a logger level and
        /// discards any exception, including one from a null Logger after a failed constructor.
        /// </summary>
        private void WriteMessage(string message, TraceLevel traceLevel, string route = null)
        {
            try
            {
                if(!string.IsNullOrWhiteSpace(route))
                {
                    // For example, route "Orders->Save" with message "done" gives "(Orders->Save):
                    // done"; a blank route leaves the message unchanged.
                    message = $"({route}): {message}";
                }
                switch (traceLevel)
                {
                    case TraceLevel.Error:
                        Logger.LogError(message: message);
                        break;
                    case TraceLevel.Warning:
                        Logger.LogWarning(message: message);
                        break;
                    case TraceLevel.Info:
                        Logger.LogInformation(message: message);
                        break;
                    case TraceLevel.Verbose:
                        Logger.LogDebug(message: message);
                        break;
                    // Off and any value outside the enum also go out as Debug, so no message is
                    // dropped because of its level here.
                    default:
                        Logger.LogDebug(message: message);
                        break;
                }
            }
            catch (Exception)
            {
                ;
            }
        }
        /// <summary>
        /// If parentContext is a valid W3C traceparent, the new span continues that remote trace;
        /// otherwise it starts a new trace. The span is returned even when the tracer call throws;
        /// its TelemetrySpan then stays null, and later span calls skip the telemetry work.
        /// </summary>
        public override LogSpan StartRootSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes = null, TraceLevel spanLevel = TraceLevel.Verbose, DateTime? startTime = null, string parentContext = null)
        {
            var logSpan = new OpenTelemetrySpan(this)
            {
                Name = spanName
            };
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
                if (SpanLoggingEnabled)
                {
                    WriteMessage(message: $"Start root span \"{spanName}\"", traceLevel: TraceLevel.Verbose, route: "OpenTelemetrySpan->StartRootSpan");
                }
                SpanAttributes openTelemetrySpanAttributes = null;
                // An empty sequence is treated like null, so no empty attribute set is created.
                if (spanAttributes != null && spanAttributes.Any())
                {
                    openTelemetrySpanAttributes = new SpanAttributes(spanAttributes);
                }
                // The default DateTimeOffset means no explicit start time; the underlying Activity
                // then uses the current time when it starts.
                DateTimeOffset startTimeOffset = new DateTimeOffset();
                if(startTime.HasValue)
                {
                    // This conversion treats a DateTime whose Kind is Unspecified as local time,
                    // and gives a Utc one an offset of zero.
                    startTimeOffset = new DateTimeOffset(startTime.Value);
                }
                // TryParse fails on null or malformed text, so a missing context falls through to
                // a new root span. A string from LogSpanWrapper.GetSpanContext parses and becomes
                // a remote parent, which joins that trace.
                if (System.Diagnostics.ActivityContext.TryParse(traceParent: parentContext, traceState: null, isRemote: true, out var activityContext))
                {
                    logSpan.TelemetrySpan = Tracer.StartSpan(name: spanName, kind: SpanKind.Internal,
                        parentContext: new OpenTelemetry.Trace.SpanContext(activityContext: activityContext),
                        initialAttributes: openTelemetrySpanAttributes,
                        links: null,
                        startTime: startTimeOffset);
                }
                else
                {
                    logSpan.TelemetrySpan = Tracer.StartRootSpan(name: spanName, kind: SpanKind.Internal,
                        initialAttributes: openTelemetrySpanAttributes,
                        links: null,
                        startTime: startTimeOffset);
                }

                return logSpan;
            }
            catch (Exception)
            {
                ;
                return logSpan;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Only spans are flushed here; log records still held by the logger factory wait until
        /// Dispose.
        /// </summary>
        public override void ForceFlush()
        {
            TracerProvider?.ForceFlush();
        }

        /// <summary>
        /// Disposing the logger factory and the tracer provider exports what their batches still
        /// hold.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Dispose() reaches this with true, including from the process-exit handler. Both
            // objects are null if the constructor failed early, hence the null checks.
            if (disposing)
            {
                LogFactory?.Dispose();
                TracerProvider?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only LogMessage objects produce output; any other object returns with no effect.
        /// </summary>
        public override void Write(object o, string category)
        {
            if (!(o is LogMessage logMsg))
            {
                return;
            }
            WriteMessage(message: logMsg.Message, traceLevel: logMsg.Level, route: logMsg.Route);
        }

        /// <summary>
        /// A span backed by an OpenTelemetry TelemetrySpan. It keeps its listener to use the
        /// listener's tracer, its SpanLoggingEnabled flag and its WriteMessage. A null
        /// TelemetrySpan, left by a failed start, makes the attribute calls do nothing and sends
        /// messages to the log instead.
        /// </summary>
        public class OpenTelemetrySpan : LogSpan
        {
            public TelemetrySpan TelemetrySpan { get; set; }
            private OpenTelemetryTraceListener TraceListener { get; set; }
            public OpenTelemetrySpan(OpenTelemetryTraceListener traceListener)
                : base()
            {
                this.TraceListener = traceListener;
            }
            /// <summary>
            /// Ending the span copies the pending error onto it, sets the status and ends it. For
            /// example, after SetError(500, null) the span gets error_code 500 and Status.Error;
            /// with no error it gets Status.Ok.
            /// </summary>
            public override void Dispose()
            {
#pragma warning disable CA1031 // Do not catch general exception types
                try
                {
                    if (TraceListener.SpanLoggingEnabled)
                    {
                        TraceListener.WriteMessage(message: $"End span \"{Name}\"", traceLevel: TraceLevel.Verbose, route: "OpenTelemetrySpan->Dispose");
                    }
                    // The end log line is written before this check, so a span that never got a
                    // TelemetrySpan still reports its end when span logging is on.
                    if (TelemetrySpan == null)
                    {
                        return;
                    }
                    if(ErrorCode.HasValue)
                    {
                        TelemetrySpan.SetAttribute(key: "error_code", value: ErrorCode.Value);
                    }
                    if(!string.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        TelemetrySpan.SetAttribute(key: "error_message", value: ErrorMessage);
                    }
                    if (ErrorCode.HasValue || !string.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        TelemetrySpan.SetStatus(value: Status.Error);
                    }
                    else
                    {
                        TelemetrySpan.SetStatus(value: Status.Ok);
                    }
                    TelemetrySpan.End();
                }
                catch (Exception)
                {
                    ;
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }

            /// <summary>
            /// The first error wins: once a code or a non-blank message is stored, later calls are
            /// ignored. For example, SetError(null, "timeout") followed by SetError(2, "x") keeps
            /// only "timeout". Nothing reaches the exported span until Dispose.
            /// </summary>
            public override void SetError(int? errorCode, string errorMessage)
            {
                if (ErrorCode.HasValue || !string.IsNullOrWhiteSpace(ErrorMessage))
                {
                    return;
                }
                ErrorCode = errorCode;
                ErrorMessage = errorMessage;
            }

            public override void SetSpanAttribute(string key, string value)
            {
#pragma warning disable CA1031 // Do not catch general exception types
                try
                {
                    if (TelemetrySpan == null)
                    {
                        return;
                    }
                    TelemetrySpan.SetAttribute(key: key, value: value);
                }
                catch (Exception)
                {
                    ;
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }

            public override void SetSpanAttributes(IEnumerable<KeyValuePair<string, object>> spanAttributes)
            {
#pragma warning disable CA1031 // Do not catch general exception types
                try
                {
                    if (TelemetrySpan == null)
                    {
                        return;
                    }
                    foreach (var spanAttribute in spanAttributes)
                    {
                        // Each value is sent as its ToString text; a null value stays null.
                        TelemetrySpan.SetAttribute(key: spanAttribute.Key, value: spanAttribute.Value?.ToString());
                    }
                }
                catch (Exception)
                {
                    ;
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }
            /// <summary>
            /// Starts a child on the listener's tracer, with this span's TelemetrySpan as parent.
            /// Parent and Name are set before the try, so a failed start still returns a linked
            /// span whose TelemetrySpan is null.
            /// </summary>
            public override LogSpan StartSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes, DateTime? startTime = null)
            {
#pragma warning disable CA1031 // Do not catch general exception types
                var logSpan = new OpenTelemetrySpan(TraceListener)
                {
                    Name = spanName,
                    Parent = this
                };
                try
                {
                    if (TraceListener.SpanLoggingEnabled)
                    {
                        TraceListener.WriteMessage(message: $"Start span \"{spanName}\"", traceLevel: TraceLevel.Verbose, route: "OpenTelemetrySpan->StartSpan");
                    }
                    SpanAttributes openTelemetrySpanAttributes = null;
                    if (spanAttributes != null && spanAttributes.Any())
                    {
                        openTelemetrySpanAttributes = new SpanAttributes(spanAttributes);
                    }
                    // Start times work as in StartRootSpan: the default value means the current
                    // time.
                    DateTimeOffset startTimeOffset = new DateTimeOffset();
                    if (startTime.HasValue)
                    {
                        startTimeOffset = new DateTimeOffset(startTime.Value);
                    }
                    var newSpan = TraceListener.Tracer.StartSpan(
                        name: spanName,
                        kind: SpanKind.Internal,
                        parentSpan: TelemetrySpan,
                        initialAttributes: openTelemetrySpanAttributes,
                        links: null,
                        startTime: startTimeOffset);

                    logSpan.TelemetrySpan = newSpan;

                    return logSpan;
                }
                catch (Exception)
                {
                    ;
                    return logSpan;
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }
            /// <summary>
            /// Records the message as an event on the span, and also logs it when span logging is
            /// on. Without a TelemetrySpan the message is logged once either way: by the first call
            /// when logging is on, otherwise by the fallback below.
            /// </summary>
            public override void WriteMessage(string message, TraceLevel traceLevel, DateTime dateTime, string route = null)
            {
                try
                {
                    if (TraceListener.SpanLoggingEnabled)
                    {
                        TraceListener.WriteMessage(message, traceLevel, route);
                    }
                    if (TelemetrySpan == null)
                    {
                        if (!TraceListener.SpanLoggingEnabled)
                        {
                            TraceListener.WriteMessage(message, traceLevel, route);
                        }
                        return;
                    }
                    var spanAttributes = new List<KeyValuePair<string, object>>()
                    {
                        new KeyValuePair<string, object>(key: "trace_level", value: traceLevel.ToString() ),
                        new KeyValuePair<string, object>(key: "message", value: message ),
                    };
                    if (!string.IsNullOrWhiteSpace(route))
                    {
                        spanAttributes.Add(new KeyValuePair<string, object>(key: "route", value: route));
                    }
                    // The event is named after the route, or "Log" when route is null. A
                    // whitespace route still becomes the event name but is not added as a route
                    // attribute.
                    TelemetrySpan.AddEvent(name: route ?? "Log",
                        attributes: new SpanAttributes(spanAttributes));
                }
                catch (Exception)
                {
                    ;
                }
            }
        }
    }
}
