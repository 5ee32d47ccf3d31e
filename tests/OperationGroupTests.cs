using System.Linq;
using Xunit;

namespace MxgSelfTest.Tests
{
    /// <summary>Each operation group run through the example host on the healthy simulated instrument, with one reading
    /// moved within its limits so that the recorded value is seen to come from the instrument.</summary>
    public class OperationGroupTests
    {
        private static readonly string[] Microwave = { "--set", "model = N5183B", "--set", "uwave = true", "--set", "maxfreq_mhz = 40000" };

        [Theory]
        [InlineData(103, "abus RF: 5V1SBF = 5.2", "+5.1V Standby", 5.2, "Pass", false)]
        [InlineData(201, "abus RF: POS_32VAF = 31.5", "+32V Reference Voltage", 31.5, "Pass", false)]
        [InlineData(301, "abus RF: POS_28V_RALPHREG = 28.5", "+28V Ralph Regulator", 28.5, "Pass", false)]
        [InlineData(402, "abus RF: ALC_DET_HEATER = 1.8", "ALC Detector Heater Voltage", 1.8, "Pass", false)]
        // A static instrument can't move LF Out to its maxima: the operation fails though its reading at 0 passes.
        [InlineData(505, "abus RF: LFOUT = 0.02", "LF Out at 0", 0.02, "Fail", false)]
        [InlineData(601, "abus RF: POS_5VF = 5.1", "+5VF_ATTEN", 5.1, "Pass", false)]
        [InlineData(701, "abus BB: +12VD = 12.2", "+12VD", 12.2, "Pass", false)]
        [InlineData(802, "abus BB: ADC_INT_I_CM = 0.45", "I DAC Gain Scaling Min (CM)", 0.45, "Fail", false)]
        [InlineData(905, "abus RF: ALC_DET = 0.5", "RF To Main Board", 0.5, "Pass", false)]
        [InlineData(1101, "abus MW: +12VF = 12.3", "ALC +12VF", 12.3, "Pass", true)]
        [InlineData(1205, "abus MW: MULT20_OUTP = -1.5", "Gain DAC Maximum", -1.5, "Fail", true)]
        [InlineData(1301, "abus MW: MODF_6 = -14.8", "MODF -15VF1", -14.8, "Fail", true)]
        [InlineData(1401, "abus MW: DBL40_0 = -6.1", "-6VREG", -6.1, "Fail", true)]
        [InlineData(1511, "hermes FX1: FX_IO_CLK_COUNT = 12000", "IO Clock Check", 120, "Pass", false)]
        public void GroupRunsOnTheHealthyInstrument(int operation, string reading, string condition, double value,
            string status, bool microwave)
        {
            ExampleRun run = ExampleRun.Start((microwave ? Microwave : new string[0])
                .Concat(new[] { "--set", reading, operation.ToString() }).ToArray());

            Assert.Equal(value, run[condition].Value, 6);
            Assert.Equal("Pass", run[condition].Status);
            Assert.Equal(status, run.Statuses[operation]);
            Assert.Equal(status == "Pass", run.Conditions.All(c => c.Status == "Pass"));
        }

        [Fact]
        public void ReadingOutOfLimitsFailsItsConditionAndOperation()
        {
            ExampleRun run = ExampleRun.Start("--set", "abus RF: POS_5VF = 5.6", "601");

            Assert.Equal(5.6, run["+5VF_ATTEN"].Value);
            Assert.Equal("Fail", run["+5VF_ATTEN"].Status);
            Assert.All(run.Conditions.Where(c => c.Name != "+5VF_ATTEN"), c => Assert.Equal("Pass", c.Status));
            Assert.Equal("Fail", run.Statuses[601]);
        }

        [Fact]
        public void DspTestsTalkToTheDspTestClient()
        {
            ExampleRun run = ExampleRun.Start("1507", "1508");

            Assert.Contains("DSP Test Client Application Name: DSP Test Client", run.Output);
            Assert.Equal("Pass", run.Statuses[1507]);
            Assert.Equal("Pass", run.Statuses[1508]);
            Assert.All(run.Conditions, c => Assert.Equal(1, c.Value));
        }

        [Fact]
        public void AlcLoggerRunsToAnOutcome()
        {
            // The logger levels ALC_DET by moving the mod offset DAC; a static detector never gets there.
            ExampleRun run = ExampleRun.Start("408");

            Assert.Contains("Moving ALC_MOD_OFFSET_DAC such that ALC_DET is at -0.5 V.", run.Output);
            Assert.Contains("Returning -999 as ALC Log Detector.", run.Output);
            Assert.Equal(4, run.Conditions.Count);
            Assert.Equal("Fail", run.Statuses[408]);
        }

        [Fact]
        public void EachDividerPathIsTunedInsideItsBand()
        {
            ExampleRun run = ExampleRun.Start("319");

            Assert.Contains("Setting front panel frequency to 1499.99999999 MHz", run.Output);
        }

        [Fact]
        public void AttenuatorStepsCarryTheirTemperatureCorrection()
        {
            // A 50 C box: each step's datum is its (static) difference plus sign * (50 - 38.6) * scale / 55.
            ExampleRun run = ExampleRun.Start(Microwave.Concat(new[] { "--set", "abus RF: ALC_TC = 0.5", "1201", "1203" }).ToArray());

            Assert.Equal(0.0060 * 11.4 / 55, run["AT100 .5 dB Step"].Value, 9);
            Assert.Equal(0.0445 * 11.4 / 55, run["AT200 .5 dB Step"].Value, 9);
        }

        [Fact]
        public void SwitchFaultsAboveTheMaximumFrequencyAreNotRecorded()
        {
            ExampleRun run = ExampleRun.Start(Microwave.Concat(new[] { "--set", "maxfreq_mhz = 8000", "1301" }).ToArray());

            Assert.Contains(run.Conditions, c => c.Name == "SW_Fault @ 6GHz");
            Assert.DoesNotContain(run.Conditions, c => c.Name == "SW_Fault @ 9GHz");
        }

        [Fact]
        public void FailedDoublerLevelSetIsRecordedAsFailed()
        {
            // A static instrument never brings the multiplier detectors to their targets.
            ExampleRun run = ExampleRun.Start(Microwave.Concat(new[] { "1402" }).ToArray());

            Assert.Equal(-999, run["Filter Mid 23.0 GHz"].Value);
            Assert.Equal("Fail", run.Statuses[1402]);
        }

        [Fact]
        public void InteractiveDebugShowsEachReading()
        {
            ExampleRun run = ExampleRun.Start("--flag", "Interactive Debug=High", "201");

            Assert.Contains("MESSAGE: 201 Reference Voltages Test: +32V Reference Voltage = 32 (limits 30.4 to 33.6)", run.Output);
            Assert.Equal("Pass", run.Statuses[201]);
        }
    }
}
