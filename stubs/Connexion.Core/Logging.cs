// Stand-in for the host engine: logging to the console and the async lock.
using System;
using System.Threading;
using System.Threading.Tasks;
using Connexion.Core;

namespace Connexion.Share.Logger
{
    public interface ILogger
    {
        bool IsTraceEnabled { get; }
        void Trace(string message);
        void TraceFormat(string format, params object[] args);
        void Error(string format, params object[] args);
        void ErrorFormat(int eventId, string format, params object[] args);
        void WarnFormat(int eventId, string format, params object[] args);
        void Write(EventSeverity severity, string message);
        void Write(EventSeverity severity, int eventId, string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(string name)
        {
            return new ConsoleLogger(name);
        }

        /// <summary>Writes errors and warnings to the console; tracing is off.</summary>
        private class ConsoleLogger : ILogger
        {
            private readonly string m_Name;

            public ConsoleLogger(string name)
            {
                m_Name = name;
            }

            public bool IsTraceEnabled
            {
                get { return false; }
            }

            public void Trace(string message)
            {
            }

            public void TraceFormat(string format, params object[] args)
            {
            }

            public void Error(string format, params object[] args)
            {
                Write(EventSeverity.Error, 0, string.Format(format, args));
            }

            public void ErrorFormat(int eventId, string format, params object[] args)
            {
                Write(EventSeverity.Error, eventId, string.Format(format, args));
            }

            public void WarnFormat(int eventId, string format, params object[] args)
            {
                Write(EventSeverity.Warning, eventId, string.Format(format, args));
            }

            public void Write(EventSeverity severity, string message)
            {
                Write(severity, 0, message);
            }

            public void Write(EventSeverity severity, int eventId, string message)
            {
                Console.WriteLine("{0} {1} [{2}] {3}: {4}", DateTime.Now.ToString("HH:mm:ss.fff"), severity, eventId, m_Name, message);
            }
        }
    }
}

namespace Connexion.Share.Threading
{
    /// <summary>A lock that can be awaited; it is not reentrant.</summary>
    public class SimpleHybridLock
    {
        private readonly SemaphoreSlim m_Semaphore = new SemaphoreSlim(1, 1);

        public Task EnterAsync(CancellationToken token)
        {
            return m_Semaphore.WaitAsync(token);
        }

        public void Leave()
        {
            m_Semaphore.Release();
        }
    }
}
