/*
 * Serves Prometheus metrics over HTTP and keeps process-wide counters and gauges that callers
 * address by name. Start opens the metric server, AddCounter and AddGauge register metrics in the
 * prometheus-net default registry, and the Increment and Decrement methods look them up by that
 * name, ignoring names never registered. PrometheusCounter and PrometheusGauge tie an update to an
 * object's lifetime, and PrometheusMetricsWrapper disposes a group of them together. Registration
 * should happen before updates, because an update for a name not yet added is dropped.
 */
using Prometheus;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Logging
{
    /// <summary>
    /// Process-wide metric registry keyed by name. The dictionaries are not synchronized, so
    /// metrics should be registered before concurrent use.
    /// </summary>
    public static class PrometheusServer
    {

        /// <summary>
        /// Null until Start succeeds and again after Stop succeeds; Start and Stop test it to
        /// decide whether to act.
        /// </summary>
        private static MetricServer Server { get; set; }

        /// <summary>
        /// Maps the caller's name to its counter; entries are never removed, so a name stays bound
        /// to its first registration.
        /// </summary>
        private static Dictionary<string, Counter> Counters { get; set; } = new Dictionary<string, Counter>();

        private static Dictionary<string, Gauge> Gauges { get; set; } = new Dictionary<string, Gauge>();

        public static void Start(string host, int port)
        {
            string route = "PrometheusServer->Start";

            try
            {

                // A second Start call is a no-op, even with a different host or port.
                if (Server != null)
                {
                    return;
                }
                // Kept only once started, so a failed Start can be tried again.
                var server = new MetricServer(hostname: host, port: port, url: "metrics/");
                // Binding the HTTP listener can throw here, for example when the port is taken;
                // the catch then logs the error and Server stays null.
                server.Start();
                Server = server;

            }
            catch (Exception ex)
            {
                // The error is logged, not rethrown, so the caller gets no sign that metrics are
                // not being served.
                Log.WriteLine(traceLevel: TraceLevel.Error, message: ex.Message, route: route);
            }
        }

        /// <summary>
        /// Registering a name that already exists is ignored, so the first help text and labels
        /// stay in effect.
        /// </summary>
        public static void AddCounter(string name, string help, string[] labelNames = null)
        {
            // Registration has no try block, so an invalid metric name throws to the caller,
            // unlike the update methods.
            if (Counters.ContainsKey(name))
            {
                return;
            }
            // A counter created with label names must later be updated with exactly that many
            // label values, in the same order.
            if (labelNames != null && labelNames.Any())
            {
                Counters.Add(key: name, value: Prometheus.Metrics.CreateCounter(name, help, labelNames));
            }
            else
            {
                Counters.Add(key: name, value: Prometheus.Metrics.CreateCounter(name, help));
            }
        }

        /// <summary>
        /// Follows the same rules as AddCounter: a repeated name keeps the first gauge, and an
        /// invalid name throws to the caller.
        /// </summary>
        public static void AddGauge(string name, string help, string[] labelNames = null)
        {
            if (Gauges.ContainsKey(name))
            {
                return;
            }
            if (labelNames != null && labelNames.Any())
            {
                Gauges.Add(key: name, value: Prometheus.Metrics.CreateGauge(name, help, labelNames));
            }
            else
            {
                Gauges.Add(key: name, value: Prometheus.Metrics.CreateGauge(name, help));
            }
        }

        /// <summary>
        /// Unknown keys and wrong label counts are silently ignored.
        /// </summary>
        public static void IncrementCounter(string counterKey, string[] labels = null)
        {
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
                if (!Counters.ContainsKey(counterKey))
                {
                    return;
                }
                // For example, label names {"method","status"} with labels {"GET","200"} increment
                // that one series; a different number of values throws inside WithLabels and is
                // swallowed below.
                if (labels != null && labels.Any())
                {
                    Counters[counterKey].WithLabels(labels).Inc(1);
                }
                else
                {
                    Counters[counterKey].Inc(1);
                }
            }
            catch (Exception)
            {
                // Swallowed so that updating a metric never throws into the caller's code.
                ;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        public static void IncrementGauge(string gaugeKey, string[] labels = null)
        {
            ChangeGauge(gaugeKey, increment: true, labels: labels);
        }

        /// <summary>
        /// IncTo and DecTo only move the value in one direction, so a target below or above the
        /// current value leaves it unchanged.
        /// </summary>
        public static void IncrementGaugeTo(string gaugeKey, double value, string[] labels = null)
        {
            ChangeGauge(gaugeKey, increment: true, labels: labels, value: value);
        }

        public static void DecrementGauge(string gaugeKey, string[] labels = null)
        {
            ChangeGauge(gaugeKey, increment: false, labels: labels);
        }

        public static void DecrementGaugeTo(string gaugeKey, double value, string[] labels = null)
        {
            ChangeGauge(gaugeKey, increment: false, labels: labels, value: value);
        }



        /// <summary>
        /// Chooses among six updates from three inputs: labels present or not, up or down, and
        /// value as a target or, when null, a step of 1; for example, increment false with value 3
        /// on a gauge at 5 sets it to 3.
        /// </summary>
        private static void ChangeGauge(string gaugeKey, bool increment, string[] labels = null, double? value = null)
        {
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
                if (!Gauges.ContainsKey(gaugeKey))
                {
                    return;
                }
                if (labels != null && labels.Any())
                {
                    if (increment)
                    {
                        if (value.HasValue)
                        {
                            Gauges[gaugeKey].WithLabels(labels).IncTo(value.Value);
                        }
                        else
                        {
                            Gauges[gaugeKey].WithLabels(labels).Inc(1);
                        }
                    }
                    else
                    {
                        if (value.HasValue)
                        {
                            Gauges[gaugeKey].WithLabels(labels).DecTo(value.Value);
                        }
                        else
                        {
                            Gauges[gaugeKey].WithLabels(labels).Dec(1);
                        }
                    }
                }
                else
                {
                    if (increment)
                    {
                        if (value.HasValue)
                        {
                            Gauges[gaugeKey].IncTo(value.Value);
                        }
                        else
                        {
                            Gauges[gaugeKey].Inc(1);
                        }
                    }
                    else
                    {
                        if (value.HasValue)
                        {
                            Gauges[gaugeKey].DecTo(value.Value);
                        }
                        else
                        {
                            Gauges[gaugeKey].Dec(1);
                        }
                    }
                }
            }
            catch (Exception)
            {
                ;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// The gauge moves as soon as this returns, so the result should be disposed, usually
        /// through using, to undo the move.
        /// </summary>
        public static PrometheusGauge StartGauge(string gaugeKey, string[] labels = null, bool increment = true)
        {
            return new PrometheusGauge(gaugeKey, labels, increment);
        }

        /// <summary>
        /// The counters and gauges passed in have already run their constructors; this only gathers
        /// them so that one Dispose finishes them all.
        /// </summary>
        public static PrometheusMetricsWrapper StartMetrics(IEnumerable<PrometheusCounter> counters = null, IEnumerable<PrometheusGauge> gauges = null)
        {
            return new PrometheusMetricsWrapper(counters, gauges);
        }

        /// <summary>
        /// Increments once, either on construction or, when incrementOnDispose is set, on Dispose
        /// so labels appended later are included.
        /// </summary>
        public class PrometheusCounter : IDisposable
        {
            public string CounterKey { get; private set; }
            private string[] Labels { get; set; }
            private bool IncrementOnDispose { get; set; }

            public PrometheusCounter(string counterKey, string[] labels = null, bool incrementOnDispose = false)
            {
                CounterKey = counterKey;
                // An empty array sends IncrementCounter down the unlabelled path and gives
                // AppendLabel an array to extend.
                Labels = labels ?? new string[] { };
                IncrementOnDispose = incrementOnDispose;

                if (IncrementOnDispose)
                {
                    return;
                }

                // Example: with names {"method","status"}, a counter built with {"GET"} and
                // incrementOnDispose set, then AppendLabel("200"), increments {"GET","200"} on
                // Dispose; built without that flag, this one-value increment would fail and be
                // dropped.
                IncrementCounter(CounterKey, Labels);
            }

            public void AppendLabel(string label)
            {
                // Builds a new array on each call, so labels end up in call order, which must
                // match the registered label order.
                Labels = Labels.Append(label).ToArray();
            }

            public void Dispose()
            {
                if (!IncrementOnDispose)
                {
                    return;
                }

                // Nothing guards against repeated calls, so each Dispose with incrementOnDispose
                // set counts once more.
                IncrementCounter(CounterKey, Labels);
            }
        }

        /// <summary>
        /// Moves the gauge one step on construction and one step back on Dispose, for example +1
        /// then -1 to track work in progress.
        /// </summary>
        public class PrometheusGauge : IDisposable
        {
            private string GaugeKey { get; set; }
            private string[] Labels { get; set; }
            private bool Increment { get; set; }
            public PrometheusGauge(string gaugeKey, string[] labels = null, bool increment = true)
            {
                GaugeKey = gaugeKey;
                // Kept as given, possibly null, which ChangeGauge treats as the unlabelled series.
                Labels = labels;
                Increment = increment;

                // With increment false, the gauge drops here and rises again on Dispose.
                ChangeGauge(GaugeKey, Increment, Labels);
            }

            public void Dispose()
            {
                // Each Dispose call reverses the step once more, so disposing twice moves the
                // gauge past where it started.
                ChangeGauge(GaugeKey, !Increment, Labels);
            }
        }

        /// <summary>
        /// Disposes all counters first, then all gauges; the listed objects must not also be
        /// disposed elsewhere, or they count twice.
        /// </summary>
        public class PrometheusMetricsWrapper : IDisposable
        {

            private List<PrometheusCounter> Counters { get; set; }
            private List<PrometheusGauge> Gauges { get; set; }
            public PrometheusMetricsWrapper(IEnumerable<PrometheusCounter> counters = null, IEnumerable<PrometheusGauge> gauges = null)
            {
                // ToList enumerates a lazy sequence once, here, so a query that constructs
                // counters runs now and not at each Dispose.
                Counters = counters?.ToList() ?? new List<PrometheusCounter>();
                Gauges = gauges?.ToList() ?? new List<PrometheusGauge>();
            }

            public void AppendLabelToCounter(string counterKey, string label)
            {
                // Only the first counter with a matching key receives the label; an unknown key
                // does nothing.
                Counters.FirstOrDefault(query => query.CounterKey == counterKey)?.AppendLabel(label);
            }

            public void Dispose()
            {
                foreach (var counter in Counters)
                {
                    counter.Dispose();
                }

                foreach (var gauge in Gauges)
                {
                    gauge.Dispose();
                }
            }
        }

        public static async Task Stop()
        {
            if (Server == null)
            {
                return;
            }
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
                // Server is cleared only after StopAsync succeeds; if it throws, Server stays set
                // and a later Start returns without starting a new server.
                await Server.StopAsync();
                Server = null;
            }
            catch (Exception ex)
            {
                Log.WriteLine(traceLevel: TraceLevel.Error, message: ex.Message, route: "PrometheusServer->Stop");
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }
    }
}
