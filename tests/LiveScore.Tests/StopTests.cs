/*
 * Tests the StopTTLive tool by running it under mono and checking its exit code. One test starts
 * an engine from a copied node.exe inside a temporary install folder and expects Stop to end it.
 * The other checks the exit codes for a missing folder argument and for a folder where nothing
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LiveScore.Tests
{
    public class StopTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs StopTTLive.exe with the given arguments, allows it 30 seconds, and returns its exit
        /// code.
        /// </summary>
        static int Stop(string arguments)
        {
            using (Process stop = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "StopTTLive.exe") + "\" " + arguments) { UseShellExecute = false }))
            {
                Assert.True(stop.WaitForExit(30000));
                return stop.ExitCode;
            }
        }

        [Fact]
        public void StopEndsTheRunningEngineOfAnInstallFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ttlive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "engine"));
            string node = Path.Combine(folder, "engine", "node.exe");
            // The engine runs from a copy inside this folder's engine directory; the test expects
            // Stop to end the process started from it.
            File.Copy(Path.Combine(Output, "engine", "node.exe"), node);
            using (Process engine = Process.Start(new ProcessStartInfo("bash", "\"" + node + "\" -e \"setInterval(() => {}, 1000)\"") { UseShellExecute = false }))
            {
                System.Threading.Thread.Sleep(500);
                Assert.False(engine.HasExited);
                Assert.Equal(0, Stop("\"" + folder + "\""));
                Assert.True(engine.WaitForExit(5000));
            }
        }

        [Fact]
        public void StopWantsOneFolderAndSucceedsWhenNothingRuns()
        {
            // No folder argument gives exit code 2, and a folder with no engine running gives 0.
            Assert.Equal(2, Stop(""));
            Assert.Equal(0, Stop("\"" + Path.GetTempPath() + "\""));
        }
    }
}
