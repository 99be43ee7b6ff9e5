/*
 * Carries one log entry's level, time, route and text; the OpenTelemetry listener's Write reads
 * the level, route and text.
 */
using System;
using System.Diagnostics;

namespace Logging.Models
{
    public class LogMessage
    {
        public TraceLevel Level { get; set; }
        public DateTime Date { get; set; }
        public string Route { get; set; }
        public string Message { get; set; }
    }
}
