/*
 * Appends a line of millisecond timestamp, space and message to a file named by the local date in
 * a logs folder beside the executable.
 */
namespace Gallefen
{
    using System;
    using System.IO;

    internal static class CefLogger
    {
        /// <summary>
        /// 写文件锁
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 写一行日志（时间 消息）到程序目录下logs文件夹的当日日志
        /// </summary>
        /// <param name="message"></param>
        public static void Write(string message)
        {
            // Read once so the file name and the stamp come from the same instant, even across
            // midnight.
            DateTime now = DateTime.Now;
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd") + ".log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
