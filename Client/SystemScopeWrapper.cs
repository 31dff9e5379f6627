using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;

namespace Intel.Cysafen.Dppa.Client
{
    #region Type definition for System Scope

    /// <summary>
    /// Runs the tool from its own directory and returns once its log file stops growing.
    /// </summary>
    internal class SystemScopeWrapper
    {
        String Directory;
        String Executable;

        internal SystemScopeWrapper(String directory, String executable)
        {
            this.Directory = directory;
            this.Executable = executable;
        }
        internal void Run(String logPath)
        {
            // The log path is quoted so a path containing spaces stays one argument.
            String arguments = "-log \"" + logPath + "\" -All";
            var proc = Process.Start(new ProcessStartInfo(Path.Combine(Directory, Executable), arguments)
            {
                WorkingDirectory = Directory,
                CreateNoWindow = false,
                UseShellExecute = false
            });

            // This is just in case SystemScope enters a bad state!
            if (!proc.WaitForExit(300000))
            {
                // 300000 ms is five minutes; a run taking longer is killed and its log is still
                // checked.
                proc.Kill();
            }
            proc.Close();

            if (!File.Exists(logPath))
            {
                // Allow a few seconds for the files to be flushed to disk, if necessary, because
                // otherwise we will find a zero-length file.
                Task.Delay(10000).Wait();
            }

            // Make sure that the file is no longer growing...
            if (File.Exists(logPath))
            {
                // A new FileInfo is read each pass because Length is cached; the loop ends only
                // when two readings one second apart match. If no log appears, the method returns
                // without waiting.
                var fi = new FileInfo(logPath);
                long initialLength;
                do
                {
                    initialLength = fi.Length;
                    Task.Delay(1000).Wait();
                    fi = new FileInfo(logPath);
                }
                while (initialLength != fi.Length);
            }
        }
    }


    #endregion
}
