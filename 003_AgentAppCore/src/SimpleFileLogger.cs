/*
 * Per-category ILogger that formats each enabled entry into one line and hands it to its
 * SimpleFileLoggerProvider, which decides enablement and writes the file. Scopes are ignored
 * through a shared no-op disposable.
 */
using System;
using Microsoft.Extensions.Logging;

namespace AgentApp.Core
{
    public sealed class SimpleFileLogger : ILogger
    {
        private readonly SimpleFileLoggerProvider provider;
        private readonly string category;

        public SimpleFileLogger(SimpleFileLoggerProvider provider, string category)
        {
            this.provider = provider;
            this.category = category;
        }

        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel) => provider.ShouldLog(category, logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var msg = formatter(state, exception);
            // The level is left-aligned in 11 characters, the length of "Information", the longest
            // level name, so later columns line up.
            var line = $"{DateTime.Now:O} {logLevel,-11} {category} {eventId.Id} {msg}";
            // A present exception is appended after a pipe using its ToString, which includes the
            // stack trace.
            if (exception is not null)
                line += $" | {exception}";

            provider.WriteLine(line);
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();
            public void Dispose() { }
        }
    }
}
