/*
 * Adapts ILogger to Static.Log: every message, whatever its level, is formatted and written at
 * Info level, and scopes are not supported.
 */
using Microsoft.Extensions.Logging;
using System;
namespace Akte.ServerProcesses.Separate.GalreVik
{
	public class Logger : ILogger
	{
		public IDisposable BeginScope<TState>(TState state)
		{
			return null;
		}

		public bool IsEnabled(LogLevel logLevel)
		{
			return true;
		}

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			Static.Log?.Info(formatter(state, exception));
		}
	}
}
