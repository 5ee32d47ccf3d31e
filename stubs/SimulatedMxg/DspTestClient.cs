// Stand-in for the DSP test-client application that runs on the MXG's TigerSharc DSP and answers
// Rapid requests (the sxlp remote calls plus GetAppName/GetAppVersion/Poke/Peek) sent over
// :DIAG:EXT:RDSP:DATA. No physics: the link ports are simply looped back, port n -> port n+4, complemented.
using System.Collections.Generic;
using System.IO;

namespace Agilent.Etms.MeasurementDrivers.Simulated
{
    public class DspTestClient
    {
        /// <summary>Added to the echoed sequence number; a test sets it to make the reply mismatch.</summary>
        public int SeqNoOffset;

        private readonly Dictionary<uint, uint> memory = new Dictionary<uint, uint>();
        private readonly Dictionary<int, Queue<uint>> ports = new Dictionary<int, Queue<uint>>();

        /// <summary>Handles one request record and returns the reply bytes.</summary>
        public byte[] Handle(byte[] request)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(request));
            MemoryStream replyStream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(replyStream);

            int appId = r.ReadInt32();
            int seqNo = r.ReadInt32();
            w.Write(appId);
            w.Write(seqNo + SeqNoOffset);

            switch (appId)
            {
                case 1: // GetAppName
                    WriteString(w, "DSP Test Client");
                    break;
                case 2: // GetAppVersion
                    WriteString(w, "1.0.0");
                    break;
                case 3: // Poke(addr, data)
                    {
                        uint addr = r.ReadUInt32();
                        memory[addr] = r.ReadUInt32();
                        break;
                    }
                case 4: // Peek(addr)
                    {
                        uint value;
                        memory.TryGetValue(r.ReadUInt32(), out value);
                        w.Write(value);
                        break;
                    }
                case 100: // SetFlag(flagNo, val)
                    break;
                case 101: // ReadIrqState(irq)
                    w.Write(0);
                    break;
                case 102: // SendLpData(lpChannel, len, words[len], nWords, status)
                    {
                        int channel = r.ReadInt32();
                        int len = r.ReadInt32();
                        uint[] words = new uint[len];
                        for (int i = 0; i < len; i++) words[i] = r.ReadUInt32();
                        int nWords = r.ReadInt32();
                        int sent = System.Math.Min(len, nWords);
                        Queue<uint> target = Port(channel + 4);
                        for (int i = 0; i < sent; i++) target.Enqueue(~words[i]);
                        w.Write(sent);
                        w.Write(0);
                        break;
                    }
                case 103: // ReadLpData(lpChannel, len, words[len], nWords, status)
                    {
                        int channel = r.ReadInt32();
                        int len = r.ReadInt32();
                        for (int i = 0; i < len; i++) r.ReadUInt32();
                        int nWords = r.ReadInt32();
                        Queue<uint> source = Port(channel);
                        uint[] words = new uint[len];
                        int read = 0;
                        while (read < len && read < nWords && source.Count > 0) words[read++] = source.Dequeue();
                        w.Write(read);
                        w.Write(len);
                        foreach (uint word in words) w.Write(word);
                        w.Write(0);
                        break;
                    }
                case 104: // ResetLinkPortReceiver(lpChannel)
                    Port(r.ReadInt32()).Clear();
                    break;
            }

            w.Flush();
            return replyStream.ToArray();
        }

        private Queue<uint> Port(int channel)
        {
            Queue<uint> q;
            if (!ports.TryGetValue(channel, out q))
            {
                q = new Queue<uint>();
                ports[channel] = q;
            }
            return q;
        }

        // Same encoding as Request.write(string): length, one byte per char, then 4 - length % 4 zero bytes.
        private static void WriteString(BinaryWriter w, string s)
        {
            w.Write(s.Length);
            foreach (char c in s) w.Write((byte)c);
            for (int i = 0; i < 4 - s.Length % 4; i++) w.Write((byte)0);
        }
    }
}
