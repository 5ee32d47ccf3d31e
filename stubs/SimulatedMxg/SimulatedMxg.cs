// Stand-in for an MXG signal generator (the real driver behind IMxgAdjustment): a plain simulated
// device read from a text file, with no physics. It stores what is written, answers what the file says,
// and passes :DIAG:EXT:RDSP:DATA blocks to the DSP test-client stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Simulated
{
    public class SimulatedMxg : IMxgAdjustment
    {
        /// <summary>Every WriteDevice/WriteScpiBlock command (and programHermesFpga call), in order.</summary>
        public List<string> Commands = new List<string>();

        /// <summary>The DSP test-client stand-in behind :DIAG:EXT:RDSP:DATA.</summary>
        public DspTestClient Dsp = new DspTestClient();

        private string model = "N5182B";
        private string fwRev = "1.80.0";
        private readonly List<string> options = new List<string>();
        private bool uwave, singleLoop, tripleLoop, digital;
        private double maxFreqMHz = 6000;
        private readonly Dictionary<string, string> moduleRevs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> boards = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> abus = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> latches = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> pinnedLatches = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> hermes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> pinnedHermes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> queries = new Dictionary<string, string>();   // normalized query -> answer
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();  // normalized header -> value
        private readonly Queue<string> errors = new Queue<string>();
        private readonly Queue<string> pending = new Queue<string>();
        private byte[] dspReply = new byte[0];
        private byte[] pendingBlock = new byte[0];

        public SimulatedMxg(string path, IEnumerable<string> extraLines)
        {
            Frequency_MHz = 1000;
            foreach (string line in File.ReadAllLines(path)) Apply(line);
            if (extraLines != null)
                foreach (string line in extraLines) Apply(line);
        }

        private void Apply(string line)
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#")) return;
            int eq = text.IndexOf(" = ", StringComparison.Ordinal);
            if (eq < 0) throw new FormatException("Simulated MXG: no ' = ' in line: " + line);
            string left = text.Substring(0, eq).Trim();
            string value = text.Substring(eq + 3).Trim();
            int space = left.IndexOf(' ');
            string kind = (space < 0 ? left : left.Substring(0, space)).ToLowerInvariant();
            string name = space < 0 ? "" : left.Substring(space + 1).Trim();

            switch (kind)
            {
                case "model": model = value; break;
                case "fwrev": fwRev = value; break;
                case "option":
                    if (value.StartsWith("-")) options.RemoveAll(o => string.Equals(o, value.Substring(1), StringComparison.OrdinalIgnoreCase));
                    else if (!OptionPresent(value)) options.Add(value);
                    break;
                case "uwave": uwave = bool.Parse(value); break;
                case "singleloop": singleLoop = bool.Parse(value); break;
                case "tripleloop": tripleLoop = bool.Parse(value); break;
                case "digital": digital = bool.Parse(value); break;
                case "maxfreq_mhz": maxFreqMHz = Number(value); break;
                case "frequency_mhz": Frequency_MHz = Number(value); break;
                case "modulerev": moduleRevs[name] = value; break;
                case "board": boards[name] = value; break;
                case "abus": abus[name] = Number(value); break;
                case "latch": pinnedLatches[name] = Number(value); break;
                case "hermes": pinnedHermes[name] = Number(value); break;
                case "query": queries[Normalize(name)] = value; break;
                case "error": errors.Enqueue(value); break;
                default: throw new FormatException("Simulated MXG: unknown kind '" + kind + "' in line: " + line);
            }
        }

        private static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        // Upper case, runs of whitespace collapsed to one space, trimmed.
        private static string Normalize(string s)
        {
            return Regex.Replace(s.Trim(), @"\s+", " ").ToUpperInvariant();
        }

        // ---- model facts ----
        public string ModelNumber { get { return model; } }
        public string FWRev { get { return fwRev; } }
        public string[] Options { get { return options.ToArray(); } }
        public bool OptionPresent(string option)
        {
            return options.Exists(o => string.Equals(o, option, StringComparison.OrdinalIgnoreCase));
        }
        public bool IsDigital { get { return digital; } }
        public bool IsuWave { get { return uwave; } }
        public bool IsSingleLoop { get { return singleLoop; } }
        public bool IsTripleLoop { get { return tripleLoop; } }
        public double MaxFrequency_MHz { get { return maxFreqMHz; } }
        public string ModuleOfRev(MxgBoardNameEnum board)
        {
            string rev;
            return moduleRevs.TryGetValue(board.ToString(), out rev) ? rev : "0";
        }

        // ---- settings ----
        public double Frequency_MHz { get; set; }
        public int TimeOut_ms { get; set; }
        public void OperationComplete() { }

        // ---- ABUS ----
        public double ReadAbus(string node)
        {
            double v;
            return abus.TryGetValue(node, out v) ? v : 0;
        }
        public double ReadAbus(string node, int averages) { return ReadAbus(node); }
        public double ReadAbus(string node, int averages, double delay_ms) { return ReadAbus(node); }
        public double ReadAbus(string node, int averages, double delay_ms, double settle_ms) { return ReadAbus(node); }

        // ---- latches ----
        public void WriteLatch(string latchName, double value) { Write(latches, pinnedLatches, latchName, value); }
        public double ReadLatch(string latchName) { return Read(latches, pinnedLatches, latchName); }
        public void WriteHermesLatch(string latchName, double value) { Write(hermes, pinnedHermes, latchName, value); }
        public double ReadHermesLatch(string latchName) { return Read(hermes, pinnedHermes, latchName); }

        private static void Write(Dictionary<string, double> store, Dictionary<string, double> pinned, string name, double value)
        {
            if (!pinned.ContainsKey(name)) store[name] = value;
        }
        private static double Read(Dictionary<string, double> store, Dictionary<string, double> pinned, string name)
        {
            double v;
            if (pinned.TryGetValue(name, out v)) return v;
            return store.TryGetValue(name, out v) ? v : 0;
        }

        public bool programHermesFpga(int position, string file)
        {
            Commands.Add("programHermesFpga " + position + " " + file);
            return true;
        }

        // ---- SCPI ----
        public void WriteDevice(string command)
        {
            Commands.Add(command);
            string norm = Regex.Replace(command.Trim(), @"\s+", " ");
            string cmd = norm.ToUpperInvariant();
            int space = cmd.IndexOf(' ');
            string header = space < 0 ? cmd : cmd.Substring(0, space);

            if (cmd == ":DIAG:EXT:RDSP:DATA?")
            {
                pendingBlock = dspReply;
                return;
            }
            if (header == "SERV:PROD:CARD:DATA?")
            {
                string name = space < 0 ? "" : norm.Substring(space + 1).Trim('"');
                string answer;
                pending.Enqueue("\"" + (boards.TryGetValue(name, out answer) ? answer : "") + "\"");
                return;
            }
            // Here a command without a question mark only changes the stored settings. *CLS leaves
            // the queued file errors in place, and *RST keeps every remembered value. An IEEE
            // 488.2 instrument instead empties its error queue on *CLS and returns to its reset
            // state on *RST.
            if (!header.EndsWith("?"))
            {
                if (space >= 0)   // "X value": remember the value so that "X?" answers it, unless the file answers "X?"
                    settings[header] = norm.Substring(space + 1);
                return;
            }

            string bare = cmd.TrimStart(':');
            string reply;
            if (bare == "SYST:ERR?" || bare == "SYST:ERROR?")
                reply = errors.Count > 0 ? errors.Dequeue() : "+0,\"No error\"";
            else if (cmd == "*OPC?")
                reply = "1";
            else if (queries.TryGetValue(cmd, out reply)) { }
            else if (space < 0 && settings.ContainsKey(cmd.TrimEnd('?')))
                reply = settings[cmd.TrimEnd('?')];
            else
                reply = "0";
            // This stub queues "0" for any query that neither the file nor a stored setting
            // answers, and it adds nothing to the error queue. A SCPI instrument gives no answer
            // to a header it does not know and files an undefined-header error instead.
            pending.Enqueue(reply);
        }

        public string ReadDevice()
        {
            // With no answer waiting, this stub returns an empty string at once. A real instrument
            // read would wait until it times out, and the instrument would log a query error.
            return pending.Count > 0 ? pending.Dequeue() : "";
        }

        public void WriteScpiBlock(string command, byte[] data, bool waitForHandshake)
        {
            Commands.Add(command);
            if (Normalize(command) == ":DIAG:EXT:RDSP:DATA")
                dspReply = Dsp.Handle(data);
        }

        public byte[] ReadScpiBlock()
        {
            byte[] block = pendingBlock;
            pendingBlock = new byte[0];
            return block;
        }
    }
}
