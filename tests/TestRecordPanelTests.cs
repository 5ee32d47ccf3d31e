using System.Diagnostics;
using System.IO;
using Xunit;

namespace MxgSelfTest.Tests
{
    /// <summary>The module's "Test Record" panel, opened by the example host after its run (needs an X display: the
    /// README's test command runs under xvfb-run).</summary>
    public class TestRecordPanelTests
    {
        [Fact]
        public void PanelOpensWithTheRunsResults()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(ExampleRun.BinDir, "MxgSelfTestExample.exe") + "\" \"" + ExampleRun.HealthyFile + "\" --panel 201")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // Stderr is drained in the background so a full error pipe cannot stall the
                // process while stdout is read.
                process.BeginErrorReadLine();
                string line;
                // Skips output until the result line; at end of output line is null and the assert
                // fails.
                while ((line = process.StandardOutput.ReadLine()) != null && line != "201 Reference Voltages Test: Pass") { }
                Assert.Equal("201 Reference Voltages Test: Pass", line);

                // The window stays up, showing the record, until the user closes it.
                Assert.False(process.WaitForExit(3000));
                process.Kill();
            }
        }
    }
}
