/*
 * Each test starts the example program in a temporary folder that holds only its binaries and,
 * optionally, a limits file, then checks what operation 103 records. One test writes rules keyed
 * on firmware, model, board and option and checks which rules reach their condition. The other
 * checks that a missing or unparsable file is reported, and that every condition then has no
 * limits and fails.
 */
using System;
using System.IO;
using Xunit;

namespace MxgSelfTest.Tests
{
    /// <summary>How MxgDatapointService picks the limits in SelfTestLimits.xml for the instrument it runs on, seen through
    /// the limits that operation 103 records. The healthy instrument: N5182B, firmware 1.80.0, option UNT, RF board
    /// with hardware id 12, revision C.</summary>
    public class LimitRulesTests
    {
        private static ExampleRun RunWithLimits(string limitsXml)
        {
            // A GUID-named folder gives each run its own limits file, so runs cannot see each
            // other's rules.
            string dir = Path.Combine(Path.GetTempPath(), "mxg-limits-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in new[] { "MxgSelfTestExample.exe", "Agilent.CalTest.Modules.MxgSelfTest.dll", "CalTest.Stubs.dll" })
                File.Copy(Path.Combine(ExampleRun.BinDir, file), Path.Combine(dir, file));
            // When limitsXml is null, no file is written, which is how the missing-file case is
            // produced.
            if (limitsXml != null) File.WriteAllText(Path.Combine(dir, "SelfTestLimits.xml"), limitsXml);
            return ExampleRun.StartIn(dir, "103");
        }

        private static void AssertLimits(ExampleRun run, string condition, double lower, double upper)
        {
            // xUnit compares doubles with Equals, which treats NaN as equal to NaN, so expecting
            // NaN works for conditions that got no limits.
            Assert.Equal(lower, run[condition].Lower);
            Assert.Equal(upper, run[condition].Upper);
        }

        [Fact]
        public void ConditionalLimitsApplyOnlyToTheirInstrument()
        {
            // Each num indexes a condition of operation 103 in the order the assertions below name
            // them, for example 0 is +5.1V Standby and 5 is +1.0VD.
            ExampleRun run = RunWithLimits(@"<SelfTestLimits rev='T'><test num='103'>
                <cond num='0' l='1' h='9'/>
                <fw rev='1.70.5'><cond num='1' l='2' h='9'/></fw>
                <fw rev='1.80.1'><cond num='2' l='3' h='9'/></fw>
                <model name='N5182B'><cond num='3' l='4' h='9'/></model>
                <model name='N5183B'><cond num='4' l='5' h='9'/></model>
                <board name='RF' hwid='12' rev='B'><cond num='5' l='6' h='9'/></board>
                <board name='RF' hwid='13'><cond num='6' l='7' h='9'/></board>
                <board name='RF' rev='D'><cond num='7' l='8' h='9'/></board>
                <board name='SX'><cond num='8' l='9' h='9'/></board>
                <option name='UNT'><cond num='9' l='10' h='19'/></option>
                <option name='1EA'><cond num='10' l='11' h='19'/></option>
                </test></SelfTestLimits>");

            AssertLimits(run, "+5.1V Standby", 1, 9);
            Assert.Equal("Pass", run["+5.1V Standby"].Status);
            AssertLimits(run, "+3.3V Standby", 2, 9);          // firmware newer than the rule's
            AssertLimits(run, "+3.3VDF", double.NaN, double.NaN); // firmware older
            AssertLimits(run, "+5VDF", 4, 9);
            Assert.Equal("Pass", run["+5VDF"].Status);
            AssertLimits(run, "+12VDF", double.NaN, double.NaN);
            // The instrument's hardware id 12 meets the rule's 12, and its revision C is above the
            // rule's B.
            AssertLimits(run, "+1.0VD", 6, 9);                  // hardware id and revision high enough
            AssertLimits(run, "+1.8VD", double.NaN, double.NaN); // hardware id too low
            AssertLimits(run, "+2.5VD", double.NaN, double.NaN); // revision too low
            AssertLimits(run, "MGT_AVCC_1.0V", double.NaN, double.NaN); // board absent
            AssertLimits(run, "MGT_AVCC_PLL_1.2V", 10, 19);
            AssertLimits(run, "MGT_AVTT_1.2V", double.NaN, double.NaN);
            // The operation fails although matched conditions pass, because conditions left
            // without limits count as failures, as the second test shows.
            Assert.Equal("Fail", run.Statuses[103]);
        }

        [Fact]
        public void MissingOrBrokenLimitsFileIsReportedAndFailsEveryCondition()
        {
            // The null entry covers a missing file and "not XML" covers a malformed one, and both
            // must give the same message and result.
            foreach (string xml in new[] { null, "not XML" })
            {
                ExampleRun run = RunWithLimits(xml);
                Assert.Contains("MESSAGE: An error occurred while reading the XML limit string.", run.Output);
                // Operation 103 still reports all sixteen of its conditions when it has no limits.
                Assert.Equal(16, run.Conditions.Count);
                Assert.All(run.Conditions, c => Assert.True(double.IsNaN(c.Lower) && double.IsNaN(c.Upper) && c.Status == "Fail"));
                Assert.Equal("Fail", run.Statuses[103]);
            }
        }
    }
}
