// Stand-in for the host application's logging service: each line, with its level, goes to standard error.
using System;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.ApplicationService.LoggingService
{
    public interface ILogging
    {
        void Error(string format, params object[] args);
        void Warn(string format, params object[] args);
    }

    public interface ILoggable
    {
        ILogging Logging { get; set; }
    }

    public static class LoggableExtensions
    {
        private static readonly ILogging Silent = new SilentLogging();

        /// <summary>
        /// The object's logging, or one that writes nothing when it has none.
        /// </summary>
        public static ILogging Log(this ILoggable loggable)
        {
            return loggable.Logging ?? Silent;
        }

        private class SilentLogging : ILogging
        {
            public void Error(string format, params object[] args)
            {
            }

            public void Warn(string format, params object[] args)
            {
            }
        }
    }

    [Export(typeof(ILogging), IsSingleton = true)]
    internal class Logging : ILogging
    {
        public void Error(string format, params object[] args)
        {
            Console.Error.WriteLine("ERROR " + string.Format(format, args));
        }

        public void Warn(string format, params object[] args)
        {
            Console.Error.WriteLine("WARN " + string.Format(format, args));
        }
    }
}
