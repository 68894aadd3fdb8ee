/*
 * Launches a project of the solution as a child process with dotnet run and no rebuild, passing it
 * arguments and environment changes. It returns the exit code along with everything the child
 * wrote to standard output and standard error. Root is found once, by walking up from the test
 * binaries to the folder that holds FbLegacy.slnx, and every project path is built from it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts a part as the README starts it, dotnet run on its project, here without a rebuild.
    /// </summary>
    internal static class Run
    {
        public static readonly string Root = FindRoot();

        /// <summary>
        /// An environment value of null removes that variable for the program.
        /// </summary>
        public static (int ExitCode, string Out, string Err) Program(string project, IDictionary<string, string> environment, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The lone -- makes dotnet pass everything after it to the program instead of parsing
            // it as dotnet's own options.
            foreach (string arg in new[] { "run", "--no-build", "--project", Path.Combine(Root, project), "--" })
            {
                info.ArgumentList.Add(arg);
            }

            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            // The environment starts as a copy of the test process's own, so only the listed
            // variables change.
            foreach (KeyValuePair<string, string> pair in environment)
            {
                if (pair.Value == null) info.Environment.Remove(pair.Key);
                else info.Environment[pair.Key] = pair.Value;
            }

            using (Process process = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read, so a
                // child that fills either pipe cannot stall both processes.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        private static string FindRoot()
        {
            string dir = System.AppContext.BaseDirectory;
            // If no parent holds the file, the walk reaches the root, where GetDirectoryName
            // yields null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "FbLegacy.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }

            return dir;
        }
    }
}
