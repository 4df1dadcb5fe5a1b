/*
 * Carries one monitor sample as event data: a timestamp plus double values keyed by int.
 */
using System;
using System.Collections.Generic;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;

public sealed class MonitorSampleEventArgs : EventArgs
{
    public MonitorSampleEventArgs(DateTime timestamp, IReadOnlyDictionary<int, double> values)
    {
        Timestamp = timestamp;
        // The dictionary reference is stored as given, not copied, so any later changes the caller
        // makes to it show through Values.
        Values = values;
    }

    public DateTime Timestamp { get; }

    public IReadOnlyDictionary<int, double> Values { get; }
}
