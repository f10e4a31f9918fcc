/*
 * Starts a program from the bin folder under the DLC environment variable, waits for it to exit
 * and returns its standard output as one string. The exit code is only logged, and the output is
 * returned whatever that code is.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Brironix.ERPAnalyser.Core
{
    public static class ProgressHelper
    {
        /// <summary>
        /// Runs $DLC/bin/command with the arguments and returns what it writes to standard output.
        /// </summary>
        public static string RunProgressCommand(string command, string arguments, string workingDirectory)
        {
            // When DLC is unset, an empty string takes its place, so the path becomes bin joined
            // with the command.
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetEnvironmentVariable("DLC") ?? "", "bin", command), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory
            };

            using (var process = Process.Start(startInfo))
            {
                // The output is read to the end before WaitForExit, so the child cannot block on a
                // full output pipe while this side waits.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Logger.DebugLogInformation($"RunProgressCommand() : {command} {arguments} : exit code {process.ExitCode}");
                return output;
            }
        }
    }
}
