using System.Collections.Generic;
using System.Linq;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.Modules.MxgSelfTest;
using Xunit;

namespace MxgSelfTest.Tests
{
    /// <summary>The operations the module offers the host for an instrument: sorted, grouped, and filtered by model and options.</summary>
    public class OperationListTests
    {
        private class DutInfo : IDUTInfoService
        {
            private readonly string[] mOptions;
            public DutInfo(string model, string[] options) { ModelNumber = model; mOptions = options; }
            public string ModelNumber { get; private set; }
            public bool OptionPresent(string option) { return mOptions.Contains(option); }
        }

        private static List<int> Ids(string model, params string[] options)
        {
            MxgSelfTestModule module = new MxgSelfTestModule();
            module.AddService(typeof(IDUTInfoService), new DutInfo(model, options));
            return module.GetOperationsIDs();
        }

        [Fact]
        public void OperationsAreSortedAndNamedByGroup()
        {
            MxgSelfTestModule module = new MxgSelfTestModule();
            module.AddService(typeof(IDUTInfoService), new DutInfo("N5182B", new[] { "UNT", "UNW", "303", "653", "660" }));
            List<int> ids = module.GetOperationsIDs();

            Assert.Equal(ids.OrderBy(id => id), ids);
            Assert.Equal(new[] { 101, 102, 103, 104, 105 }, ids.Where(id => id < 200));
            Assert.Equal(new[] { "RF: Digital Self Tests", "RF: Reference Self Tests", "RF: Synthesizer Self Tests",
                    "RF: Output Self Tests", "RF: Modulation Self Tests", "RF: Attenuator Self Tests", "BB: Digital Self Tests",
                    "BB: Analog Baseband Self Tests", "BB: RF Self Tests", "RT Board Self Tests" },
                ids.Select(module.GetOperationGroupName).Distinct());
            Assert.Equal("MW: ALC Self Tests", module.GetOperationGroupName(1101));
            Assert.Equal("MW: 40GHz Doubler Self Tests", module.GetOperationGroupName(1402));
        }

        [Fact]
        public void ModelDecidesBasebandAndMicrowaveGroups()
        {
            List<int> rf = Ids("N5182B", "UNT", "653", "660");
            Assert.Contains(801, rf);
            Assert.Contains(302, rf);
            Assert.DoesNotContain(206, rf);
            Assert.DoesNotContain(rf, id => id >= 1100 && id < 1500);
            Assert.DoesNotContain(106, rf);
            Assert.DoesNotContain(1504, rf);

            List<int> mw = Ids("N5183B", "UNT", "660");
            Assert.Contains(1101, mw);
            Assert.Contains(1402, mw);
            Assert.DoesNotContain(mw, id => id >= 700 && id < 1000);
            Assert.Equal(new[] { 401, 402, 405, 406, 407 }, mw.Where(id => id >= 400 && id < 500));
            Assert.DoesNotContain(602, mw);

            List<int> lowCost = Ids("N5172B", "UNT", "653");
            Assert.Contains(206, lowCost);
            Assert.Contains(701, lowCost);
            Assert.Equal(new[] { 301, 312, 314, 316, 317, 318, 319, 320 }, lowCost.Where(id => id >= 300 && id < 400));

            Assert.DoesNotContain(1402, Ids("N5183B", "520"));
        }

        [Fact]
        public void OptionsDecideModulationBasebandAndRtTests()
        {
            List<int> bare = Ids("N5182B");
            Assert.DoesNotContain(bare, id => id >= 501 && id <= 507);
            Assert.DoesNotContain(bare, id => id >= 705 && id <= 708);
            Assert.DoesNotContain(bare, id => id >= 1500);

            Assert.Equal(new[] { 501, 502, 503, 504, 505, 506 }, Ids("N5182B", "UNT").Where(id => id > 500 && id < 600));
            Assert.Equal(new[] { 506, 507 }, Ids("N5182B", "UNW").Where(id => id > 500 && id < 600));
            Assert.Equal(new[] { 505 }, Ids("N5182B", "303").Where(id => id > 500 && id < 600));
            Assert.Equal(new[] { 705, 706, 707 }, Ids("N5182B", "660").Where(id => id >= 705 && id <= 708));
            Assert.Equal(new[] { 705, 706, 707, 708 }, Ids("N5182B", "656").Where(id => id >= 705 && id <= 708));
        }
    }
}
