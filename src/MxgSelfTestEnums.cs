/*
 * Nested enums give every self-test group, and every test within a group, a fixed integer code.
 * Groups take multiples of 100, and each test enum numbers its members upward from its group's
 * value plus one. A test code therefore lies in its group's hundred block. For example, 206
 * divided by 100 is 2, times 100 is 200, which is MoabReference. The class only holds these types
 * and has no state or methods.
 */
using System;

namespace Agilent.CalTest.Modules.MxgSelfTest
{
    /// <summary>
    /// Being abstract, the class can't be instantiated, so it serves only as a scope that prefixes
    /// the nested enum names.
    /// </summary>
    abstract class MxgSelfTestEnums
    {
        /// <summary>
        /// Each value is the base of a hundred-wide block, so up to 99 test codes fit per group
        /// (for example, 1101 to 1199 for MwAlc).
        /// </summary>
        public enum GroupsEnum
        {
            MoabDigital = 100,
            MoabReference = 200,
            MoabSynthesizer = 300,
            MoabOutput = 400,
            MoabModulation = 500,
            MoabAttenuator = 600,
            CarronadeDigital = 700,
            CarronadeAnalog = 800,
            CarronadeRf = 900,
            /// <summary>
            /// PowerSupply claims the 1001 to 1099 block, but no nested enum in this class uses it.
            /// </summary>
            PowerSupply = 1000,
            MwAlc = 1100,
            MwMultiplier = 1200,
            MwModFilter = 1300,
            Mw40GHzDoubler = 1400,
            Hermes = 1500
        }

        /// <summary>
        /// Test from PVT : J7249A-723 MOAB ... A&M
        /// </summary>
        public enum MoabDigitalEnum
        {
            /// <summary>
            /// Values are set explicitly, so reordering members keeps their codes. A new member
            /// needs its own explicit value inside the group's block.
            /// </summary>
            Fpga = 101,
            Jtag = 102,
            Voltages = 103,
            Temperature = 104,
            SweepOutBnc = 105,
            Trigger = 106
        }

        /// <summary>
        /// Test from PVT : J7249A-713 MOAB Reference ... A&M
        /// </summary>
        public enum MoabReferenceEnum
        {
            /// <summary>
            /// The member name Voltages recurs in several enums. Each copy carries a different code
            /// from its own block, so the names don't collide as integers.
            /// </summary>
            Voltages = 201,
            MuatTankDac = 202,
            MuatTuningVoltage = 203,
            ReferenceOscillator = 204,
            PllIntegrator = 205,
            PllDivider = 206,
            PllUnlockDetector = 207,
            Detectors = 208
        }

        /// <summary>
        /// Test from PVT : J7249A-703 MOAB Synthesizer ... A&M
        /// </summary>
        public enum MoabSynthesizerEnum
        {
            /// <summary>
            /// This is the largest set, with twenty members. The highest code is 320, still well
            /// inside the 300 block.
            /// </summary>
            Voltages = 301,
            OffsetPretune = 302,
            OffsetDetector = 303,
            OffsetAttenuator = 304,
            OffsetPllUnlockDetector = 305,
            OffsetReferenceSelect = 306,
            OffsetTuningVoltage = 307,
            FracnTuningVoltage = 308,
            FracnDetector = 309,
            FracnUnlockDetector = 310,
            SumPretune = 311,
            SumDetector = 312,
            SumAttenuator = 313,
            SumPllUnlockDetector = 314,
            SumReferenceSelect = 315,
            SumTuningVoltage = 316,
            FirstX2Path = 317,
            SecondX2Path = 318,
            DividerPath = 319,
            MultiplierAttenuator = 320
        }

        /// <summary>
        /// Test from PVT : J7249A-733 MOAB Output ... A&M
        /// </summary>
        public enum MoabOutputEnum
        {
            /// <summary>
            /// The codes run without gaps from 401 to 413. Any new test would take 414 to keep that
            /// sequence.
            /// </summary>
            Voltages = 401,
            AlcDetectorHeater = 402,
            AlcTemperatureCompensation = 403,
            AlcReference = 404,
            AlcModDrive = 405,
            AlcModCurrent = 406,
            AlcDetector = 407,
            AlcLogger = 408,
            AlcDetectorOffset = 409,
            AlcBulkR = 410,
            AlcIntegrator = 411,
            AlcUnlevelDetector = 412,
            AlcPowerLimit = 413
        }

        /// <summary>
        /// Test from PVT : J7249A-743 MOAB Modulation ... A&M
        /// </summary>
        public enum MoabModulationEnum
        {
            AmDac = 501,
            AmToAlc = 502,
            FmDacs = 503,
            FmAttenuators = 504,
            LfOut = 505,
            ExtModInputs = 506,
            PulseMod = 507
        }

        /// <summary>
        /// Test from PVT : J7249A-753 MOAB Attenuator ... A&M
        /// </summary>
        public enum MoabAttenuatorEnum
        {
            Voltages = 601,
            Led = 602,
            RppTrip = 603
        }

        /// <summary>
        /// Carronade Digital ... A&M
        /// </summary>
        public enum CarronadeDigitalEnum
        {
            Voltages = 701,
            InterfaceFpga = 702,
            SpiBus = 703,
            Clocks = 704,
            ArbFpga = 705,
            Memory = 706,
            UserClock = 707,
            DataPath = 708
        }

        /// <summary>
        /// Carronade Analog ... A&M
        /// </summary>
        public enum CarronadeAnalogEnum
        {
            /// <summary>
            /// This enum has only four members, 801 to 804. The rest of the 800 block stays free.
            /// </summary>
            IntIqOffset = 801,
            IqDacs = 802,
            ExtIqOffset = 803,
            ExtIqInCal = 804
        }

        /// <summary>
        /// Carronade RF ... A&M
        /// </summary>
        public enum CarronadeRfEnum
        {
            Prelevel = 901,
            QuadDac = 902,
            IqMod = 903,
            FreqBand = 904,
            RfToMoab = 905,
            Filters = 906
        }

        /// <summary>
        /// Hermes
        /// </summary>
        public enum HermesEnum
        {
            /// <summary>
            /// Hermes is declared before the Mw enums, but its codes come from the 1500 group.
            /// Declaration order plays no part in the numbering.
            /// </summary>
            PcieComm = 1501,
            Fpga = 1502,
            FpgaAlignment = 1503,
            PowerPcSdram = 1504,
            SxQdr = 1505,
            Resampler = 1506,
            TigerSharcDsp = 1507,
            TigerSharcSdram = 1508,
            CarronadeSerdesAlignment = 1509,
            CarronadeMarkTrig = 1510,
            CarronadeClocks = 1511,
            CarronadeFbi = 1512,
            CarronadeSyncRef = 1513
        }

        /// <summary>
        /// Test from M938YA-856 MwAlc
        /// </summary>
        public enum MwAlcEnum
        {
            /// <summary>
            /// The four-digit groups follow the same rule. A code divided by 100 and multiplied
            /// back gives its group: 1107 becomes 11, then 1100, which is MwAlc.
            /// </summary>
            Voltages = 1101,
            Fpga = 1102,
            AlcLevel = 1103,
            AlcModHB = 1104,
            AlcDetector = 1105,
            AlcPowerLimit = 1106,
            AlcLogger = 1107,
            AlcDetOffset = 1108,
            AlcBulkR = 1109,
            AlcLogBreakPoint = 1110,
            AlcFETDrive = 1111,
            AlcIntegrator = 1112,
            AlcUnlevelDet = 1113
        }

        /// <summary>
        /// Test from M938YA-856 MwMultiplier
        /// </summary>
        public enum MwMultiplierEnum
        {
            FirstAttenuator = 1201,
            FirstRFPaths = 1202,
            SecondAttenuator = 1203,
            SecondRFPaths = 1204,
            GainDAC = 1205
        }

        /// <summary>
        /// Test from M938YA-856 MwModFilter
        /// </summary>
        public enum MwModFilterEnum
        {
            BiasBoardVoltages = 1301,
            AlcModulator = 1302,
            PulseMod = 1303,
            /// <summary>
            /// This is the last member of the 1300 block, after BiasBoardVoltages, AlcModulator and
            /// PulseMod.
            /// </summary>
            RFPaths =1304
        }

        /// <summary>
        /// Test from M938YA-856 Mw40GHzDoubler
        /// </summary>
        public enum Mw40GHzDoublerEnum
        {
            /// <summary>
            /// This enum ends the scheme with two codes, 1401 and 1402. Both reduce to group value
            /// 1400.
            /// </summary>
            BiasBoardVoltages = 1401,
            RFPaths = 1402
        }
    }
}
