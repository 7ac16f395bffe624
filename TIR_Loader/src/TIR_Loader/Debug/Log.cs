using System;
using System.IO;

namespace TIR_Loader.Debug
{
    public static class Log
    {
        public const String FileName = "TIR_Loader.log";
        private static readonly Object _sync = new Object();
        /// <summary>
        /// Appends one timestamped line to the log file in the working directory. The text is
        /// formatted only when args are given, so finished text may hold braces.
        /// </summary>
        public static void Write(String format, params Object[] args)
        {
            String message = (args == null || args.Length == 0) ? format : String.Format(format, args);
            lock(_sync)
            {
                File.AppendAllText(Path.Combine(Environment.CurrentDirectory, FileName), String.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }
    }
}
