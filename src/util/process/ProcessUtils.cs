/*
 * Finds and handles running Windows processes. ObtainProcessOfExecutable matches processes by
 * executable name and folder, and IsExecutableRunning reduces that to yes or no. GetChildProcesses
 * queries WMI for a process's direct children. BringProcessToFront restores and activates a
 * process's main window through user32 calls.
 */
using log4net;

using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace Launcher.util.process
{
    internal static class ProcessUtils
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ProcessUtils));

        /// <summary>
        /// ShowWindow command that restores a minimized window to its previous size and position.
        /// </summary>
        private const Int32 SW_RESTORE = 9;

        [DllImport("User32.dll")]
        private static extern Boolean SetForegroundWindow(IntPtr handle);

        [DllImport("User32.dll")]
        private static extern Boolean ShowWindow(IntPtr handle, Int32 nCmdShow);

        [DllImport("User32.dll")]
        private static extern Boolean IsIconic(IntPtr handle);

        public static Process ObtainProcessOfExecutable(string executableFullPath)
        {
            string executableFile = Path.GetFileName(executableFullPath);
            string dir = Path.GetDirectoryName(executableFullPath);
            if (!System.IO.Directory.Exists(dir))
            {
                log.ErrorFormat("{0} does not exist in path{1}", executableFile, dir);
                return null;
            }

            // E.g. app.exe is looked up under the process name app.
            string processName = Path.HasExtension(executableFile) ? Path.GetFileNameWithoutExtension(executableFile) : executableFile;
            Process[] processesByName = Process.GetProcessesByName(processName.ToLower());
            return processesByName.ToList().Find(p =>
            {
                string processFilePath;
                try
                {
                    // Reading another process's modules can throw, for instance for elevated or
                    // protected processes; such a process is treated as not matching.
                    processFilePath = p.MainModule?.FileName;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(processFilePath))
                {
                    return false;
                }
                // A case-insensitive prefix test on the folder, so the same executable running
                // from a subfolder also matches; the first match is returned, or null if none.
                return processFilePath.StartsWith(dir, StringComparison.InvariantCultureIgnoreCase);
            });
        }

        public static IEnumerable<Process> GetChildProcesses(this Process process)
        {
            List<Process> children = new List<Process>();
            string query = string.Format("Select * From Win32_Process Where ParentProcessID={0}", process.Id);
            using ManagementObjectSearcher mos = new ManagementObjectSearcher(query);
            using ManagementObjectCollection results = mos.Get();
            foreach (ManagementObject result in results)
            {
                using (result)
                {
                    try
                    {
                        // Each child is returned as a new Process object for the caller to
                        // dispose; only direct children are found, not grandchildren.
                        children.Add(Process.GetProcessById(Convert.ToInt32(result["ProcessID"])));
                    }
                    catch (ArgumentException)
                    {
                        // the child process has exited since the query
                    }
                }
            }
            return children;
        }

        public static bool IsExecutableRunning(string executableFullPath)
        {
            return ObtainProcessOfExecutable(executableFullPath) != null;
        }

        public static void BringProcessToFront(Process process)
        {
            if (process != null)
            {
                IntPtr handle = process.MainWindowHandle;
                // A minimized window is restored first, since activating it alone leaves it
                // minimized.
                if (IsIconic(handle))
                {
                    ShowWindow(handle, SW_RESTORE);
                }
                SetForegroundWindow(handle);
            }
        }
    }
}
