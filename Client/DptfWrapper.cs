/*
 * Reads the framework's version strings and its participant list by sending one command at a time
 * to a new headless shell process, then parsing the text lines that come back.
 * GetSystemDptfWrapper is the only way to build an instance. It runs "info" to fill the three
 * version strings, then "participants" to fill Participants. Each command starts and ends its own
 * process. Lines that don't parse give empty strings or are skipped, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Intel.Cysafen.Dppa.Contract;

namespace Intel.Cysafen.Dppa.Client
{
    #region Type definition for DPTF

    // The installed Intel(R) Dynamic Tuning framework, read through its shell (esif_uf.exe) in headless client mode
    internal class DptfWrapper
    {
        private DptfWrapper()
        {
        }

        internal String ufVersion { get; private set; }
        internal String lfVersion { get; private set; }
        internal String shellVersion { get; private set; }
        internal List<DptfParticipant> Participants { get; private set; } = new List<DptfParticipant>();

        private static String[] runShell(String command)
        {
            String shell = ConfigurationManager.AppSettings["DptfShellPath"];
            var proc = Process.Start(new ProcessStartInfo(shell, "client headless")
            {
                WorkingDirectory = Path.GetDirectoryName(shell),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // The command is followed by "exit", so the shell runs that one command and then
            // quits.
            proc.StandardInput.WriteLine(command);
            proc.StandardInput.WriteLine("exit");
            // The output read starts before the wait, so the shell can't block on a full output
            // pipe while this thread waits for it to exit.
            var output = proc.StandardOutput.ReadToEndAsync();

            // In case the shell does not leave by itself
            if (!proc.WaitForExit(60000))
            {
                proc.Kill();
            }
            proc.Close();

            // Both CR and LF split lines and blank entries are dropped, so callers see only lines
            // with text.
            return output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // "... <name> ... Version: <value>"
        private static String getVersion(String[] info, String name)
        {
            var line = info.FirstOrDefault(l => l.Contains(name) && l.Contains("Version") && l.Contains(":"));
            // Takes the text after the first colon of the first matching line, e.g. "Shell
            // Version: x.y" gives "x.y", or "" when no line has all three parts.
            return line == null ? "" : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        private void getVersions()
        {
            var info = runShell("info");
            this.ufVersion = getVersion(info, "UF");
            this.lfVersion = getVersion(info, "LF");
            this.shellVersion = getVersion(info, "Shell");
        }

        // one row a participant: "<id> <name> ... <ACPI scope>"
        private void getParticipants()
        {
            foreach (var line in runShell("participants"))
            {
                var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Int32 id;
                // Header rows are skipped because their first field is not an integer. "2 TCPU ...
                // \_SB_.PCI0.TCPU" becomes id 2, name TCPU and that scope. A row with no backslash
                // field gets an empty scope.
                if (fields.Length >= 2 && Int32.TryParse(fields[0], out id))
                {
                    var scope = fields.LastOrDefault(f => f.StartsWith("\\")) ?? "";
                    this.Participants.Add(new DptfParticipant(id, fields[1], scope));
                }
            }
        }

        internal static DptfWrapper GetSystemDptfWrapper()
        {
            var wrapper = new DptfWrapper();
            wrapper.getVersions();
            wrapper.getParticipants();
            return wrapper;
        }
    }

    #endregion
}
