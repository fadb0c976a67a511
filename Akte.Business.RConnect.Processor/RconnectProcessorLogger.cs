/*
 * Forwards the libraries' log messages to Static.Protokolliere, mapping each LogLevel to a
 * TraceEventType; every level counts as enabled and scopes are ignored.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace Akte.Business.RConnect.Processor;

/// <summary>Writes the log of the libraries through Static.Protokolliere.</summary>
class RconnectProcessorLogger : ILogger
{
    public IDisposable BeginScope<TState>(TState state) => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // Debug, Trace and None all become Verbose.
        var type = logLevel switch
        {
            LogLevel.Critical => TraceEventType.Critical,
            LogLevel.Error => TraceEventType.Error,
            LogLevel.Warning => TraceEventType.Warning,
            LogLevel.Information => TraceEventType.Information,
            _ => TraceEventType.Verbose
        };
        // The exception reaches only the formatter, not Static.Protokolliere itself.
        Static.Protokolliere(type, formatter(state, exception));
    }
}
