/*
 * Carries fixed 4096-byte records over an SCPI instrument link by writing and querying the
 * ":DIAG:EXT:RDSP:DATA" block command. Send and Receive both go through one shared buffer and set
 * the caller's timeout, restoring the previous one afterward. Open and Close only set a flag.
 */
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid
{
	public class RAPID_SCPI_Connection : IRapidConnection
	{
		private IMxgAdjustment scpiIO;
        private bool isOpen = false;
        static readonly int recSize = 4096;
        /// <summary>
        /// Shared by Send and Receive; Receive hands this same array to its caller, so a later call
        /// overwrites data already returned.
        /// </summary>
        byte[] buf = new byte[recSize];

		public RAPID_SCPI_Connection(IMxgAdjustment instrument)
		{
			scpiIO=instrument;
		}

		#region IRapidConnection Members


        public bool IsFixedLengthConnection
        {
            get
            {
                return true;
            }
            // Setters here and below ignore the value, so records stay fixed at 4096 bytes.
            set
            {
                // do nothing
            }
        }

        public int RecordSize
        {
            get
            {
                return recSize;
            }
            set
            {
                // do nothing
            }
        }

		public int Send(byte[] data, int length, int timeOut_ms)
		{
            int rval = Math.Min(recSize, length);
            Array.Copy(data, buf, length);
            int temp = scpiIO.TimeOut_ms;
			scpiIO.TimeOut_ms = timeOut_ms;
			// The whole 4096-byte buffer is written, not only length bytes.
			scpiIO.WriteScpiBlock(":DIAG:EXT:RDSP:DATA ", buf, true); // write data and wait for handshake
            scpiIO.OperationComplete();  // confirm instrument command execution
			scpiIO.TimeOut_ms = temp;
            return rval;
		}

		public int Receive(out byte[] data, int maxLength, int timeOut_ms)
		{
            scpiIO.OperationComplete(); // confirm instrument command execution
			int oldTimeout=scpiIO.TimeOut_ms;
			scpiIO.TimeOut_ms = timeOut_ms;
			scpiIO.WriteDevice(":DIAG:EXT:RDSP:DATA?");
			byte[] temp=scpiIO.ReadScpiBlock();
			scpiIO.TimeOut_ms=oldTimeout;
            for (int i = 0; i < buf.Length; i++)
            {
                // A 100-byte reply gives 100 data bytes then 3996 zeros; longer replies are cut at
                // 4096.
                buf[i] = (i < temp.Length) ? temp[i] : (byte)0;
            }
			data=buf;
            return buf.Length;
		}

		public void Open()
		{
            isOpen = true;
		}

		public void Close()
		{
            isOpen = false;
		}

        public bool IsOpen()
        {
            return isOpen;
        }

		#endregion
	}
}
