/*
 * Supplies lower and upper limits for MXG self-test operations from an XML limits file in the
 * entry assembly's directory. The constructor passes the file path, instrument and sequence
 * service to the nested singleton's static setters, then loads and parses the file. Parsing walks
 * the root's "test" elements and their nested fw, model, board and option elements, querying the
 * instrument to decide which nested cond entries apply. Limits are stored as strings keyed
 * "test:cond". GetLimits turns an operation number plus the first condition value into that key.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgSelfTest.Measurements;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Agilent.CalTest.Modules.MxgSelfTest.WrapperServices
{
    [DesignerCategory("Code")]
    class MxgDatapointService : DatapointService
    {
        const string SELFTEST_XML_LIMITS = "SelfTestLimits.xml";
        SelfTestLimit m_limit;

        public MxgDatapointService(IConfigurationService configurationService, Agilent.Etms.MeasurementDrivers.Interfaces.IMxgAdjustment dut, ISequenceService sequenceService)
        {
            // These statics must be set before getSelfTestLimit, because the private constructor
            // reads s_filename when the singleton is first created.
            MxgDatapointService.SelfTestLimit.Sequence = sequenceService;
            MxgDatapointService.SelfTestLimit.Filename = Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName, SELFTEST_XML_LIMITS);
            MxgDatapointService.SelfTestLimit.Instrument = dut;
            // The instance is shared by every MxgDatapointService, but loadLimits rereads the file
            // using the static values just assigned.
            m_limit = SelfTestLimit.getSelfTestLimit();
            m_limit.loadLimits();
        }

        public override void GetLimits(object operation, Dictionary<string, object> conditions, out double lowerLimit, out double upperLimit)
        {
            int testNumber = ((MxgSelfTestBase)operation).OperationNumber;
            // Only the first value in the dictionary's enumeration order is used, and it must be a
            // boxed int. Example: operation 12 with conditions {"cond": 3} gives lookup key
            // "12:3".
            object[] conds = new object[conditions.Count];
            conditions.Values.CopyTo(conds, 0);
            int conditionNumber = (int)conds[0];
            if (m_limit.limitExists(((MxgSelfTestBase)operation).OperationNumber, conditionNumber))
            {
                lowerLimit = m_limit.getLowerLimit(testNumber, conditionNumber);
                upperLimit = m_limit.getUpperLimit(testNumber, conditionNumber);
            }
            else
            {
                // If no cond entry applied for this pair, both bounds are NaN.
                lowerLimit = double.NaN;
                upperLimit = double.NaN;
            }

        }

        /// <summary>
        /// Lazily created singleton that holds the raw limit bytes and the parsed limit tables.
        /// </summary>
        class SelfTestLimit
        {
            /// <summary>
            /// Maps keys "test:cond" to the limit text exactly as written in the XML. The text is
            /// converted to double only when a limit is read.
            /// </summary>
            private Hashtable m_lowerLimit = new Hashtable();
            private Hashtable m_upperLimit = new Hashtable();

            private static string s_filename;
            private byte[] m_xmlString;
            private string m_limitRev;

            private static Agilent.Etms.MeasurementDrivers.Interfaces.IMxgAdjustment s_instrument;
            private static ISequenceService s_sequence;
            private static SelfTestLimit theSelfTestLimit;

            /// <summary>
            /// If the read fails, a single zero byte is stored, so a later parse fails and takes
            /// the error path in readXmlLimitString.
            /// </summary>
            private SelfTestLimit()
            {
                try
                {
                    m_xmlString = File.ReadAllBytes(s_filename);
                }
                catch
                {
                    m_xmlString = new byte[1];
                }                    
            }

            public static SelfTestLimit getSelfTestLimit()
            {
                if (theSelfTestLimit == null)
                {
                    theSelfTestLimit = new SelfTestLimit();
                }
                return theSelfTestLimit;
            }

            public static string Filename
            {
                set { s_filename = value; }
            }

            public static Agilent.Etms.MeasurementDrivers.Interfaces.IMxgAdjustment Instrument
            {
                set { s_instrument = value; }
            }

            public static ISequenceService Sequence
            {
                set { s_sequence = value; }
            }

            public string XmlLimits
            {
                // ASCII decoding turns any byte above 127 into '?'.
                get { return Encoding.ASCII.GetString(m_xmlString, 0, m_xmlString.Length); }
                set { m_xmlString = Encoding.ASCII.GetBytes(value); }
            }

            public string LimitRevision
            {
                get { return m_limitRev; }
            }

            /// <summary>
            /// Throws if Filename was never set. Both tables are cleared before parsing so entries
            /// from an earlier load cannot survive.
            /// </summary>
            public void loadLimits()
            {
                if (s_filename == null)
                    throw new Exception("Limits filename not set in class SelfTestLimit");
                try
                {
                    m_xmlString = File.ReadAllBytes(s_filename);
                }
                catch
                {
                    m_xmlString = new byte[1];
                }
                m_lowerLimit.Clear();
                m_upperLimit.Clear();
                readXmlLimitString();
            }

            /// <summary>
            /// Parse errors are caught inside readXmlLimitString, so saveLimits still writes the
            /// new text to the file.
            /// </summary>
            public void updateLimits(string xmlString)
            {
                m_xmlString = Encoding.ASCII.GetBytes(xmlString);
                readXmlLimitString();
                saveLimits();
            }

            public void saveLimits()
            {
                if (s_filename == null)
                    throw new Exception("Limits filename not set in class SelfTestLimit");
                File.WriteAllBytes(s_filename, m_xmlString);
            }

            /// <summary>
            /// A null XmlResolver keeps the parser from fetching external DTDs or entities. Any
            /// exception here empties both tables and sets the revision to "Invalid Limits", so
            /// every lookup returns NaN. This includes a null reference from a missing "rev" or
            /// "num" attribute.
            /// </summary>
            private void readXmlLimitString()
            {
                MemoryStream ms = new MemoryStream(m_xmlString);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;

                try
                {
                    xmlDoc.Load(ms);

                    // Grab limits revision
                    m_limitRev = xmlDoc.DocumentElement.Attributes["rev"].Value;

                    // SelectNodes("test") matches only direct children of the root element.
                    foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("test"))
                    {
                        string testNumbers = node.Attributes["num"].Value;
                        getConditions(node, testNumbers);
                    }
                }
                catch (Exception e)
                {
                    string msg = "An error occurred while reading the XML limit string.\n" + e.Message;
                    if (null != s_sequence)
                        s_sequence.PopupDialogBox(msg, "OK", "", "", "", "");
                    m_limitRev = "Invalid Limits";
                    m_lowerLimit.Clear();
                    m_upperLimit.Clear();
                }
            }

            /// <summary>
            /// Recursive: a test's "num" attribute may list several numbers separated by commas,
            /// and the key uses only the text before any '|'. Example: num="5|x,7" with cond
            /// num="2" stores keys "5:2" and "7:2". Qualifying child elements recurse with a single
            /// test number. Later cond entries overwrite earlier ones with the same key, so
            /// document order decides which limit wins.
            /// </summary>
            private void getConditions(XmlNode node, string testNumbers)
            {
                string[] testNums = testNumbers.Split(new Char[] { ',' });
                foreach (string testNum in testNums)
                {
                    foreach (XmlNode subNode in node.ChildNodes)
                    {
                        switch (subNode.Name)
                        {
                            case "cond":
                                string cond = subNode.Attributes["num"].Value;
                                m_lowerLimit[testNum.Split(new Char[] { '|' })[0] + ":" + cond] = subNode.Attributes["l"].Value;
                                m_upperLimit[testNum.Split(new Char[] { '|' })[0] + ":" + cond] = subNode.Attributes["h"].Value;
                                break;
                            case "fw":
                                // Compares the instrument firmware with the element's "rev" part
                                // by part. Missing or non-numeric parts count as 0, and the
                                // children apply when the instrument is equal or newer. Example:
                                // firmware "1.2.5" against rev "1.2" gives [1,2,5] vs [1,2,0], and
                                // 5 >= 0 applies the children.
                                int[] fwRev1 = new int[3];
                                int[] fwRev2 = new int[3];
                                for (int i = 0; i < 3; i++)
                                {
                                    try { fwRev1[i] = Convert.ToInt32(s_instrument.FWRev.Split('.')[i]); }
                                    catch { fwRev1[i] = 0; }

                                    try { fwRev2[i] = Convert.ToInt32(subNode.Attributes["rev"].Value.Split('.')[i]); }
                                    catch { fwRev2[i] = 0; }
                                }
                                if (fwRev1[0] > fwRev2[0]) getConditions(subNode, testNum);
                                else if ((fwRev1[0] == fwRev2[0]) && (fwRev1[1] > fwRev2[1])) getConditions(subNode, testNum);
                                else if ((fwRev1[0] == fwRev2[0]) && (fwRev1[1] == fwRev2[1]) && (fwRev1[2] >= fwRev2[2])) getConditions(subNode, testNum);
                                break;
                            case "model":
                                // Exact, case-sensitive match against the instrument's reported
                                // model number.
                                if (subNode.Attributes["name"].Value == s_instrument.ModelNumber)
                                {
                                    getConditions(subNode, testNum);
                                }
                                break;
                            case "board":
                                bool isGood = true;
                                string bdName = subNode.Attributes["name"].Value;
                                string bdString;
                                XmlAttribute hwIdNode = subNode.Attributes["hwid"];
                                XmlAttribute rwRevNode = subNode.Attributes["rev"];
                                // Queries the instrument for the named board's data as a
                                // comma-separated reply with surrounding quotes trimmed. An empty
                                // reply skips this element.
                                s_instrument.WriteDevice("serv:prod:card:data? \"" + bdName + "\"");
                                bdString = s_instrument.ReadDevice();
                                bdString = bdString.Trim(new Char[] { '"' });
                                if (bdString == "")
                                {
                                    isGood = false;
                                    break;
                                }
                                string[] bdData = bdString.Split(new Char[] { ',' });
                                if (hwIdNode != null)
                                {
                                    // The first field must be at least the "hwid" value, compared
                                    // as unsigned integers.
                                    if (Convert.ToUInt32(bdData[0]) < Convert.ToUInt32(hwIdNode.Value))
                                        isGood = false;
                                }
                                if (rwRevNode != null)
                                {
                                    // Only the first character of the fifth field is compared with
                                    // the first character of "rev". Example: board revision "B"
                                    // against rev "C" fails, because 'B' < 'C'.
                                    if (bdData[4][0] < rwRevNode.Value[0])
                                        isGood = false;
                                }
                                if (isGood) getConditions(subNode, testNum);
                                break;
                            case "option":
                                // Children apply only when the instrument reports the named option
                                // as present.
                                if (s_instrument.OptionPresent(subNode.Attributes["name"].Value))
                                {
                                    getConditions(subNode, testNum);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            public bool limitExists(int testNumber, int conditionNumber)
            {
                // Only the lower table is checked, since getConditions always writes both tables
                // under the same key.
                return m_lowerLimit.ContainsKey(testNumber.ToString() + ":" + conditionNumber.ToString());
            }

            public double getLowerLimit(int testNumber, int conditionNumber)
            {
                string limitKey = testNumber.ToString() + ":" + conditionNumber.ToString();
                if (m_lowerLimit.ContainsKey(limitKey))
                {
                    // Invariant culture makes '.' the decimal separator whatever the machine's
                    // locale. Text that is not a number throws FormatException here.
                    return Convert.ToDouble(m_lowerLimit[limitKey], CultureInfo.InvariantCulture);
                }
                else return double.NaN;
            }

            public double getUpperLimit(int testNumber, int conditionNumber)
            {
                // Same key format and conversion as getLowerLimit, applied to the upper table.
                string limitKey = testNumber.ToString() + ":" + conditionNumber.ToString();
                if (m_upperLimit.ContainsKey(limitKey))
                {
                    return Convert.ToDouble(m_upperLimit[limitKey], CultureInfo.InvariantCulture);
                }
                else return double.NaN;
            }
        }

    }
}
