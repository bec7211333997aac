/*
 * Entry point: loads the release JSON named by the first argument into a static field, runs
 * MainView until its window closes, then logs any error left in the static error field.
 */
namespace Gallefen
{
    using System;
    using System.IO;
    using System.Windows.Forms;

    internal static class Program
    {
        /// <summary>
        /// 发布说明
        /// </summary>
        internal static JsonObject _release;

        /// <summary>
        /// 更新时的错误
        /// </summary>
        internal static Exception _error;

        /// <summary>
        /// 入口，参数为发布说明的JSON文件
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        private static void Main(string[] args)
        {
            // A missing argument or an unreadable or invalid file throws here, before any window
            // opens.
            _release = JsonObject.Parse(File.ReadAllText(args[0]));
            Application.Run(new MainView());
            if (_error != null)
            {
                WriteLog("更新失败：" + _error);
            }
        }

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="message"></param>
        internal static void WriteLog(string message)
        {
            CefLogger.Write(message);
        }
    }
}
