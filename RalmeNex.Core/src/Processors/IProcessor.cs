/*
 * Contract for a named processing step that Process runs on a target T with arguments A, returning
 * a bool. It also exposes failure reasons, a status event and flags for transactions, auditing and
 * null targets. The ProcessorStatusHandler delegate is the event's signature.
 */
using System;
using System.Collections.ObjectModel;
using RalmeNex.Configuration;

namespace RalmeNex.Processors
{
    public delegate void ProcessorStatusHandler(object sender, ProcessorStatusEventArgs e);

    public interface IProcessor<T, A> where A : ProcessingArgs
    {
        string Name { get; set; }
        bool UseTransactions { get; set; }
        ReadOnlyCollection<ProcessorFailureReason> FailureReasons { get; }
        bool Audit { get; set; }
        bool AllowNullTarget { get; set; }
        SystemModeConfigurationElement Mode { get; }
        Type InjectType { get; set; }

        bool Process(T target, A args);

        event ProcessorStatusHandler ProcessorStatus;

        string ToString(int level);
    }
}
