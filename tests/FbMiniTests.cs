/*
 * Runs FbMini against a real database and against a path that does not exist, and checks the
 * status line it writes to standard error. The first test makes the database file with the isql-fb
 * tool before running the program. The second expects exit code 0 even though the attach fails, so
 * the failure shows only in the printed codes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class FbMiniTests
    {
        /// <summary>
        /// Empty, so the child process keeps the test process's environment unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> NoEnvironment = new Dictionary<string, string>();

        [Fact]
        public void AttachesToADatabaseMadeWithIsql()
        {
            string database = Path.Combine(Directory.CreateTempSubdirectory("fbmini").FullName, "guard.fdb");
            ProcessStartInfo isql = new ProcessStartInfo("isql-fb", "-q") { RedirectStandardInput = true };
            using (Process process = Process.Start(isql))
            {
                process.StandardInput.WriteLine("create database '" + database + "';");
                // Closing standard input ends the isql session, so WaitForExit can return.
                process.StandardInput.Close();
                process.WaitForExit();
            }

            var (exitCode, _, err) = Run.Program("FbMini", NoEnvironment, database);
            Assert.Equal(0, exitCode);
            Assert.StartsWith("start\n", err);
            // The handle must be a positive number with no leading zero.
            Assert.Matches(@"rc=0 sql=0 handle=[1-9]\d*\n", err);
        }

        [Fact]
        public void ReportsTheCodesForAMissingDatabase()
        {
            string missing = Path.Combine(Directory.CreateTempSubdirectory("fbmini").FullName, "none.fdb");
            var (exitCode, _, err) = Run.Program("FbMini", NoEnvironment, missing);
            Assert.Equal(0, exitCode);
            Assert.Contains("rc=335544344 sql=-902 handle=0", err);
        }
    }
}
