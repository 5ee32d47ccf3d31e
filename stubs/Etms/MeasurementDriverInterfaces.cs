// Stand-in for the maker's measurement-driver interfaces (Agilent.Etms.MeasurementDrivers.Interfaces):
// the source-adjustment and MXG-adjustment driver contracts, with only the members the module calls.
namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    /// <summary>Boards whose module revision the driver can report.</summary>
    public enum MxgBoardNameEnum
    {
        BOARD_RF,
        RFMother
    }

    /// <summary>A signal source that can be adjusted through its latches and analog bus (ABUS).</summary>
    public interface ISourceAdjustment
    {
        void WriteLatch(string latchName, double value);
        double ReadLatch(string latchName);
        double ReadAbus(string node, int averages, double delay_ms, double settle_ms);
        double Frequency_MHz { get; set; }
        bool OptionPresent(string option);
        bool IsDigital { get; }
    }

    /// <summary>An MXG signal generator under adjustment: SCPI, Hermes latches and model facts.</summary>
    public interface IMxgAdjustment : ISourceAdjustment
    {
        void WriteDevice(string command);
        string ReadDevice();
        void OperationComplete();
        int TimeOut_ms { get; set; }
        void WriteScpiBlock(string command, byte[] data, bool waitForHandshake);
        byte[] ReadScpiBlock();
        double ReadAbus(string node);
        double ReadAbus(string node, int averages);
        double ReadAbus(string node, int averages, double delay_ms);
        void WriteHermesLatch(string latchName, double value);
        double ReadHermesLatch(string latchName);
        bool programHermesFpga(int position, string file);
        bool IsuWave { get; }
        bool IsSingleLoop { get; }
        bool IsTripleLoop { get; }
        double MaxFrequency_MHz { get; }
        string ModuleOfRev(MxgBoardNameEnum board);
        string FWRev { get; }
        string ModelNumber { get; }
    }
}
