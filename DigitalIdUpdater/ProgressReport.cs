/*
 * Holds progress counters and a list of failed provider certificates that starts empty, not null.
 */
using System.Collections.Generic;

namespace DigitalIdUpdater
{
    public class ProgressReport
    {
        public int PercentComplete { get; set; }
        public int ProcessComplete { get; set; }
        public int Passed { get; set; }
        public int Failed { get; set; }
        public List<string> FailedProviderCertificates { get; set; } = new List<string>();
    }
}
