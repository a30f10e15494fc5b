namespace TALTALOR.Common.Logging
{
    using System;
    using System.Runtime.CompilerServices;

    public enum LogCategory
    {
        Error,
        NotificationTrace,
        Trace
    }

    /// <summary>Writes one line a call to standard error: time, category, source, message.</summary>
    public static class Log
    {
        public static void WriteIfEnabled(LogCategory category, string source, string format, params object[] args)
        {
            string message = args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, category, source, message);
        }

        public static void WriteExceptionCatch(string source, Exception exception)
        {
            WriteIfEnabled(LogCategory.Error, source, exception.ToString());
        }
    }

    /// <summary>Logs the entry and, when disposed, the exit of the member that made it.</summary>
    public sealed class LogEntryExit : IDisposable
    {
        private readonly string mMember;

        public LogEntryExit([CallerMemberName] string member = "")
        {
            this.mMember = member;
            Log.WriteIfEnabled(LogCategory.Trace, member, "--->>>");
        }

        public void Dispose()
        {
            Log.WriteIfEnabled(LogCategory.Trace, this.mMember, "---<<<");
        }
    }
}
