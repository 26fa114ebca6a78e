using System;

namespace Brinevex.Common.Logging
{
    /// <summary>
    /// Gives loggers that write information, warnings and errors to the standard error stream, each line
    /// tagged with the type that logs it. Debug messages are left out.
    /// </summary>
    public static class LoggerFactory
    {
        public static ILogger GetLogger(Type type)
        {
            return new ConsoleLogger(type.Name);
        }

        public static ILogger GetLogger<T>()
        {
            return GetLogger(typeof(T));
        }

        private class ConsoleLogger : ILogger
        {
            private readonly string name;

            public ConsoleLogger(string name)
            {
                this.name = name;
            }

            public bool IsDebugEnabled => false;

            public void Debug(string message)
            {
                if (IsDebugEnabled) Write("DEBUG", message);
            }

            public void Info(string message) => Write("INFO", message);

            public void Warning(string message) => Write("WARN", message);

            public void Error(Exception exception) => Write("ERROR", exception.ToString());

            public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

            private void Write(string level, string message)
            {
                Console.Error.WriteLine("{0} {1}: {2}", level, name, message);
            }
        }
    }
}
