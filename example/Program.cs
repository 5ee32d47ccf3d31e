// The example host: does the CalTest host's part for the MxgSelfTest module and no more. It creates the module, hands it
// the host services and a simulated MXG as its "DUT", lists the operations the module offers for that instrument, runs
// the ones named on the command line, and shows each recorded condition and each operation's status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgSelfTest;
using Agilent.Etms.MeasurementDrivers.Simulated;

namespace MxgSelfTestExample
{
    public static class Program
    {
        /// <summary>
        /// Printed to standard error whenever the arguments cannot be used, and Main then returns
        /// 2.
        /// </summary>
        private const string Usage =
            "usage: MxgSelfTestExample <instrument file> [--set \"<line>\"]... [--flag <name>=<value>]... [--panel]\n" +
            "                          [<operation number> | <group such as 4xx or 11xx> | all]...";

        [STAThread]
        public static int Main(string[] args)
        {
            string instrumentFile = null;
            List<string> sets = new List<string>();
            Dictionary<string, string> flags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> selections = new List<string>();
            bool panel = false;
            // The first argument not starting with "--" is the instrument file and any later ones
            // are selections. A "--set" or "--flag" without a usable following value falls through
            // to the last branch and prints the usage.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--set" && i + 1 < args.Length) sets.Add(args[++i]);
                else if (args[i] == "--flag" && i + 1 < args.Length && args[i + 1].Contains("="))
                {
                    // The split keeps at most two parts, so the value may itself contain '='. For
                    // example, "--flag a=b=c" stores "b=c" under "a". A repeated name overwrites
                    // the earlier value, and names match regardless of case.
                    string[] flag = args[++i].Split(new[] { '=' }, 2);
                    flags[flag[0].Trim()] = flag[1].Trim();
                }
                else if (args[i] == "--panel") panel = true;
                else if (instrumentFile == null && !args[i].StartsWith("--")) instrumentFile = args[i];
                else if (!args[i].StartsWith("--")) selections.Add(args[i]);
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            if (instrumentFile == null) { Console.Error.WriteLine(Usage); return 2; }

            // The simulated instrument gets the instrument file and the --set lines in the order
            // they were given.
            SimulatedMxg dut = new SimulatedMxg(instrumentFile, sets);
            MxgSelfTestModule module = new MxgSelfTestModule();
            // All five services are added before StartSequence is called.
            module.AddService(typeof(IDUTInfoService), new DutInfo(dut));
            module.AddService(typeof(IConfigurationService), new Configuration(flags));
            module.AddService(typeof(IStatusService), new ConsoleStatus());
            module.AddService(typeof(IEquipmentService), new Equipment(dut));
            module.AddService(typeof(ISequenceService), new ConsoleSequence());

            module.StartSequence();
            List<int> ids = module.GetOperationsIDs();
            Console.WriteLine("Operations for {0} ({1}):", dut.ModelNumber, string.Join(",", dut.Options));
            string group = null;
            // A group heading is printed only when the group name differs from the previous id's.
            // If a group's ids are not adjacent, its heading appears again.
            foreach (int id in ids)
            {
                if (module.GetOperationGroupName(id) != group)
                    Console.WriteLine("  " + (group = module.GetOperationGroupName(id)));
                Console.WriteLine("    {0,4} {1}", id, module.GetOperationName(id));
            }

            // Ids are run in command-line order and are not deduplicated. For example, "all 4xx"
            // runs every 4xx operation twice.
            List<int> toRun = new List<int>();
            foreach (string selection in selections)
            {
                int number;
                if (selection.Equals("all", StringComparison.OrdinalIgnoreCase)) toRun.AddRange(ids);
                else if (int.TryParse(selection, out number))
                {
                    if (ids.Contains(number)) toRun.Add(number);
                    else Console.WriteLine("{0}: not offered for this instrument", number);
                }
                else if (selection.EndsWith("xx") && int.TryParse(selection.Substring(0, selection.Length - 2), out number))
                    toRun.AddRange(ids.Where(id => id / 100 == number));
                else { Console.Error.WriteLine(Usage); return 2; }
            }

            int failed = 0;
            foreach (int id in toRun)
            {
                Console.WriteLine("Running {0} {1}", id, module.GetOperationName(id));
                CalTestStatusEnum status;
                try
                {
                    // Each operation is performed with an empty argument array.
                    status = module.Perform(id, new object[0]);
                }
                catch (Exception e)
                {
                    // An exception is recorded as Error, so the remaining operations still run.
                    Console.WriteLine("  {0}: {1}", e.GetType().Name, e.Message);
                    status = CalTestStatusEnum.Error;
                }
                // Any status other than Pass counts as a failure, Error included.
                if (status != CalTestStatusEnum.Pass) failed++;
                Console.WriteLine("{0} {1}: {2}", id, module.GetOperationName(id), status);
            }
            module.EndSequence();

            // The panel is shown only after EndSequence. Application.Run blocks until the window
            // is closed, and Dispose runs after that; the STAThread attribute on Main is what
            // Windows Forms needs here.
            if (panel)
            {
                Form form = new Form { Text = "MxgSelfTest - Test Record", Width = 900, Height = 500 };
                // The panel is looked up by the key "Test Record".
                Control record = module.Panels["Test Record"];
                record.Dock = DockStyle.Fill;
                form.Controls.Add(record);
                Application.Run(form);
            }
            module.Dispose();
            // The exit code is 0 when every run operation passed or none ran, 1 when any failed,
            // and 2 for a usage error.
            return failed == 0 ? 0 : 1;
        }

        private class DutInfo : IDUTInfoService
        {
            private readonly SimulatedMxg mDut;
            public DutInfo(SimulatedMxg dut) { mDut = dut; }
            public string ModelNumber { get { return mDut.ModelNumber; } }
            public bool OptionPresent(string option) { return mDut.OptionPresent(option); }
        }

        private class Configuration : IConfigurationService
        {
            private readonly Dictionary<string, string> mFlags;
            public Configuration(Dictionary<string, string> flags) { mFlags = flags; }
            public string GetFlag(string flagName)
            {
                string value;
                // A flag not given on the command line yields null.
                return mFlags.TryGetValue(flagName, out value) ? value : null;
            }
        }

        /// <summary>Records each condition by printing it: name, value, lower and upper limit, status.</summary>
        private class ConsoleStatus : IStatusService
        {
            public void UpdateConditionStatus(object operation, string conditionName, double datum, double upperLimit,
                double lowerLimit, CalTestStatusEnum status)
            {
                // Invariant culture keeps the decimal point a '.' whatever the machine's locale.
                // The lower limit is printed before the upper, the reverse of the parameter order.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0}: value {1}, limits {2} to {3}, {4}",
                    conditionName, datum, lowerLimit, upperLimit, status));
            }
        }

        private class Equipment : IEquipmentService
        {
            private readonly SimulatedMxg mDut;
            public Equipment(SimulatedMxg dut) { mDut = dut; }
            /// <summary>
            /// Only the name "DUT" resolves; any other name gives null.
            /// </summary>
            public object GetEquipment(string name) { return name == "DUT" ? mDut : null; }
        }

        /// <summary>Shows the module's messages without waiting: the run may have no one at the screen.</summary>
        private class ConsoleSequence : ISequenceService
        {
            public string PopupDialogBox(string message, string button1, string button2, string button3, string button4,
                string button5)
            {
                Console.WriteLine("  MESSAGE: " + message);
                // The first button's label is always returned, as if it had been pressed, so the
                // module never waits for input.
                return button1;
            }
        }
    }
}
