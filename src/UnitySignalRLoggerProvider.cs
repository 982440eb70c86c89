using System;

using Microsoft.Extensions.Logging;

/// <summary>
/// SignalR kayıtlarını Unity'nin Debug.Log arayüzüne taşıyan köprü.
/// </summary>
public sealed class UnitySignalRLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new UnitySignalRLogger(categoryName);

    public void Dispose()
    {
    }

    private sealed class UnitySignalRLogger : ILogger
    {
        private readonly string category;

        public UnitySignalRLogger(string category)
        {
            // Keeps only the part after the last dot, e.g. "A.B.HubConnection" becomes
            // "HubConnection"; a name without a dot is kept whole.
            this.category = category.Substring(category.LastIndexOf('.') + 1);
        }

        public IDisposable BeginScope<TState>(TState state) => null;
        /// <summary>
        /// Trace level is dropped and every other level is enabled.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // Every level goes to Debug.Log with the diagnostic elapsed time, so SignalR lines
            // line up with the startup timings.
            UnityEngine.Debug.Log(string.Format(
                "[TANI] {0} SignalR {1}: {2}{3}",
                StartupDiagnostics.Elapsed,
                category,
                formatter(state, exception),
                exception != null ? " | " + exception.GetType().Name + ": " + exception.Message : ""));
        }
    }
}
