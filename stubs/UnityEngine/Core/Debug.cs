// Stand-in for the Unity engine: log output goes to the console (standard output), one line
// per message with the type in front for warnings and errors.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_Lock = new object();

        public static void Log(object message) => Write("", Text(message));
        public static void LogWarning(object message) => Write("[warning] ", Text(message));
        public static void LogError(object message) => Write("[error] ", Text(message));

        // the exception with its stack, as the engine logs an exception thrown by a callback
        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write("[exception] ", exception.ToString());
        }

        static string Text(object message) => message == null ? "Null" : message.ToString();

        static void Write(string prefix, string text)
        {
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + text);
                Console.Out.Flush();
            }
        }
    }
}
