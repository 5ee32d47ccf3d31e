// Stand-in for the maker's MXG utilities library Agilent.Apa.MfgTools.MxgUtils: facts about the instrument
// answered from what the instrument says (board data queried over SCPI, the maximum frequency, and the
// synthesizer lock-indicator latches). Only the members the module calls.
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    public static class MxgUtilities
    {
        /// <summary>Field 2 (serial number) of the board's "serv:prod:card:data?" answer.</summary>
        public static string getBoardSerialNumber(IMxgAdjustment dut, string board)
        {
            return readCardData(dut, board)[2];
        }

        /// <summary>Field 0 (hardware id) of the board's "serv:prod:card:data?" answer.</summary>
        public static int getHwId(IMxgAdjustment dut, string board)
        {
            return Convert.ToInt32(readCardData(dut, board)[0]);
        }

        /// <summary>Maximum frequency of the instrument in Hz.</summary>
        public static double getMaxFreq(IMxgAdjustment dut)
        {
            return dut.MaxFrequency_MHz * 1e6;
        }

        /// <summary>Sum loop lock indicator: 3 locked, 1 under, 2 over.</summary>
        public static int GetSumIndicatorValue(IMxgAdjustment dut)
        {
            return (int)dut.ReadLatch("RF: SUM_LOCK_IND");
        }

        /// <summary>Offset loop lock indicator: 3 locked, 1 under, 2 over.</summary>
        public static int GetOffsetIndicatorValue(IMxgAdjustment dut)
        {
            return (int)dut.ReadLatch("RF: OFFSET_LOCK_IND");
        }

        /// <summary>Fractional-N lock indicator: 1 locked.</summary>
        public static int GetFracnIndicatorValue(IMxgAdjustment dut)
        {
            return (int)dut.ReadLatch("RF: FRACN_LOCK_IND");
        }

        // The quoted, comma-separated card data: hardware id, ..., serial number (field 2), ..., revision (field 4).
        private static string[] readCardData(IMxgAdjustment dut, string board)
        {
            dut.WriteDevice("serv:prod:card:data? \"" + board + "\"");
            string answer = dut.ReadDevice().Trim().Trim('"');
            string[] fields = answer.Split(',');
            for (int i = 0; i < fields.Length; i++) fields[i] = fields[i].Trim();
            return fields;
        }
    }
}
