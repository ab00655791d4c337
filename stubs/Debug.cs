// Stand-in for the SDK's logger: each call writes one line to standard error.
using System;

namespace Proxy.Mono
{
    public static class Debug
    {
        public static readonly Logger Log = new Logger();

        public class Logger
        {
            public void WriteInfo(string format, params object[] args)
            {
                Write("info", string.Format(format, args));
            }

            public void WriteWarning(ulong category, string format, params object[] args)
            {
                Write("warning " + category, string.Format(format, args));
            }

            public void WriteWarning(string format, params object[] args)
            {
                Write("warning", string.Format(format, args));
            }

            public void WriteError(string format, params object[] args)
            {
                Write("error", string.Format(format, args));
            }

            public void WriteException(ulong category, Exception exception)
            {
                Write("exception " + category, exception.ToString());
            }

            private static void Write(string level, string text)
            {
                Console.Error.WriteLine("[{0}] {1}", level, text);
            }
        }
    }
}
