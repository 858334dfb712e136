/*
 * Runs a command line through /bin/sh and returns its standard output, blocking until the process
 * exits.
 */
using System.Diagnostics;

namespace CeUpgraderWeb.Workers
{
    public static class ShellHelper
    {
        public static string Bash(this string cmd)
        {
            // The command is wrapped in double quotes, so echo "hi" becomes -c "echo \"hi\"".
            var escapedArgs = cmd.Replace("\"", "\\\"");
            using var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/sh",
                    Arguments = $" -c \"{escapedArgs}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            process.Start();
            // Output is read to the end before waiting, so a full pipe cannot stall the child.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return result;
        }
    }
}
