// Stand-in for the game server framework's two logging libraries: each writes the line with its
// level to the console.
namespace JalvaDor.Debug
{
    public static class Debug
    {
        public static void Info(string msg, params object[] args) => Server.ConsoleLog.Write("Info", msg, args);

        public static void Warning(string msg, params object[] args) => Server.ConsoleLog.Write("Warning", msg, args);

        public static void Error(string msg, params object[] args) => Server.ConsoleLog.Write("Error", msg, args);
    }
}

namespace MrWu.Debug
{
    public enum DebugLevel
    {
        Info,
        Warning,
        Important,
        Error,
        Fatal,
    }

    public static class Debug
    {
        public static void Info(string msg) => Server.ConsoleLog.Write("Info", msg);

        public static void Warning(string msg) => Server.ConsoleLog.Write("Warning", msg);

        public static void ImportantLog(string msg) => Server.ConsoleLog.Write("Important", msg);

        public static void Error(string msg) => Server.ConsoleLog.Write("Error", msg);

        public static void Fatal(string msg) => Server.ConsoleLog.Write("Fatal", msg);
    }
}

namespace Server
{
    internal static class ConsoleLog
    {
        public static void Write(string level, string msg, params object[] args)
        {
            Console.WriteLine($"[{level}] " + (args.Length > 0 ? string.Format(msg, args) : msg));
        }
    }
}
