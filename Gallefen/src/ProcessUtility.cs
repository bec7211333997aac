/*
 * Finds the parent process ID from /proc/self/stat off Windows and from NtQueryInformationProcess
 * on Windows, returning 0 for an orphan adopted by PID 1 or for a failed query.
 */
namespace Gallefen
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;

    internal static class ProcessUtility
    {
        /// <summary>
        /// 取启动本进程的父进程ID，没有时返回0
        /// </summary>
        /// <returns></returns>
        public static int GetParentProcessId()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // /proc/self/stat：pid (程序名) 状态 父进程ID ...；父进程为1时本进程已成孤儿，交给了init
                string stat = File.ReadAllText("/proc/self/stat");
                // The command name in parentheses may hold spaces or ')', so parsing starts after
                // the last ')': for "1234 (a b) S 567 ...", skipping ") " leaves "S 567 ..." and
                // field 1 is 567.
                int ppid = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                return ppid == 1 ? 0 : ppid;
            }
            ProcessBasicInformation info = new ProcessBasicInformation();
            // Class 0 asks for basic information into the struct, and a status of 0 means success.
            int status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf(info), out _);
            return status == 0 ? info.InheritedFromUniqueProcessId.ToInt32() : 0;
        }

        /// <summary>
        /// 进程基本信息
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// 查询进程信息
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);
    }
}
