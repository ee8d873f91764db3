/*
 * Holds one queued log line; CreatedWhen is stamped with local time when the entry is constructed.
 */
using System;

namespace LicenseManager3.Logic.Infrastructure
{
    public class LogEntry
    {
        public LogLevel Level { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTime CreatedWhen { get; private set; } = DateTime.Now;
    }
}
