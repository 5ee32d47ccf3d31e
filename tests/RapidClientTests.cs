using System;
using System.IO;
using Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid;
using Agilent.Etms.MeasurementDrivers.Simulated;
using Xunit;

namespace MxgSelfTest.Tests
{
    /// <summary>The Rapid client the RT board DSP tests use, over SCPI to the instrument's DSP test client.</summary>
    public class RapidClientTests
    {
        private static SimulatedMxg Instrument()
        {
            string file = Path.GetTempFileName();
            return new SimulatedMxg(file, null);
        }

        [Fact]
        public void ClientAsksNameVersionAndPokesThenPeeks()
        {
            SimulatedMxg mxg = Instrument();
            sxlp client = new sxlp(new RAPID_SCPI_Connection(mxg));

            Assert.Equal("DSP Test Client", client.GetAppName());
            Assert.Equal("1.0.0", client.GetAppVersion());
            client.Poke(0x40000010, 0xDEADBEEF);
            client.Poke(0x40000020, 0x0000FFFF);
            // Both pokes land before either peek, so each read must return its own address's word.
            Assert.Equal(0xDEADBEEFu, client.Peek(0x40000010));
            Assert.Equal(0x0000FFFFu, client.Peek(0x40000020));
            Assert.Contains(":DIAG:EXT:RDSP:DATA?", mxg.Commands);
        }

        [Fact]
        public void ReplyToAnotherRequestIsAnError()
        {
            SimulatedMxg mxg = Instrument();
            sxlp client = new sxlp(new RAPID_SCPI_Connection(mxg));
            // Replies now carry a sequence number one off from their request, so the client must
            // reject them.
            mxg.Dsp.SeqNoOffset = 1;

            Exception e = Assert.Throws<Exception>(() => client.GetAppName());
            Assert.Contains("sequence number", e.Message);
            // Peek is checked the same way as the name query.
            Assert.Throws<Exception>(() => client.Peek(0x40000010));
        }
    }
}
