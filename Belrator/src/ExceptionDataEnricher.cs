/*
 * Attaches an exception's Data entries to a log event as a structured ExceptionData property.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Serilog.Core;
using Serilog.Events;

public sealed class ExceptionDataEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
    {
        if (logEvent.Exception == null || logEvent.Exception.Data == null || logEvent.Exception.Data.Count == 0)
            return;

        // Only string keys are kept; for example, keys "id" and 42 leave just "id".
        Dictionary<string, object> exceptionData = logEvent.Exception.Data.Cast<DictionaryEntry>()
            .Where(e => e.Key as string != null).ToDictionary(e => e.Key as string, e => e.Value);

        // Passing true destructures the dictionary. An existing ExceptionData property is left
        // unchanged.
        LogEventProperty exceptionDataProperty = factory.CreateProperty("ExceptionData", exceptionData, true);
        logEvent.AddPropertyIfAbsent(exceptionDataProperty);
    }
}
