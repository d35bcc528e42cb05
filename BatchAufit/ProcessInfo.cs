/*
 * Carries exit code, start, exit and CPU times of one Aufit run.
 */
using System;

namespace BatchAufit
{
    struct ProcessInfo
    {
        public int exitCode;
        public DateTime exitTime;
        public DateTime startTime;
        public TimeSpan processorTime;
    }
}
