using log4net;
using System.ComponentModel;
using System.Diagnostics;

namespace Launcher.util.process
{
    /// <summary>
    /// Runs command lines, such as the install and uninstall commands of third-party software.
    /// </summary>
    internal static class CommandRunner
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CommandRunner));

        /// <summary>
        /// Runs the command through the command interpreter (/bin/sh where there is no cmd.exe) in the working directory.
        /// </summary>
        /// <param name="command">the command line</param>
        /// <param name="workingDirectory">the folder to run it in</param>
        /// <param name="asAdmin">whether to run it elevated</param>
        /// <returns>the command's exit code; -1 if it could not be started</returns>
        public static async Task<int> RunCommandAsync(string command, string workingDirectory, bool asAdmin)
        {
            // If the cmd executable exists, the command goes through it; otherwise /bin/sh runs
            // it.
            bool hasCmd = File.Exists(Paths.PATH_EXECUTABLE_CMD);
            // Shell execute is turned on only for elevation, because the "runas" verb takes effect
            // only with shell execute.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = hasCmd ? Paths.PATH_EXECUTABLE_CMD : "/bin/sh",
                WorkingDirectory = workingDirectory,
                UseShellExecute = asAdmin,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (hasCmd)
            {
                // /s makes cmd strip just the outermost quotes, so the quoted directory inside
                // survives, and cd /d also changes the drive. For example, C:\Tools and "setup.exe
                // /q" give: /s /c "cd /d "C:\Tools" && setup.exe /q".
                startInfo.Arguments = $"/s /c \"cd /d \"{workingDirectory}\" && {command}\"";
            }
            else
            {
                // ArgumentList passes the whole command as the single argument after -c.
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(command);
            }
            if (asAdmin)
            {
                startInfo.Verb = "runas";
            }

            log.InfoFormat("Running \"{0}\" in {1}{2}", command, workingDirectory, asAdmin ? " as administrator" : "");
            try
            {
                using Process? process = Process.Start(startInfo);
                if (process == null)
                {
                    log.ErrorFormat("\"{0}\" could not be started", command);
                    return -1;
                }
                // The wait has no timeout, so a command that never ends keeps this task pending.
                await process.WaitForExitAsync();
                return process.ExitCode;
            }
            catch (Win32Exception e)
            {
                // A refused elevation prompt surfaces as a Win32Exception, just like a missing
                // executable.
                log.Error($"\"{command}\" could not be started or its elevation was refused", e);
                return -1;
            }
        }
    }
}
