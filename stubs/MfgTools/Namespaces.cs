// Stand-in for namespaces of the maker's manufacturing-tools libraries (Agilent.Apa.MfgTools.*) that the module
// names only in using lines: a namespace with no type in a referenced assembly does not exist for the compiler,
// so each gets one internal placeholder class and nothing else.
namespace Agilent.Apa.MfgTools { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.DataStructures { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.MfgDevices { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.MfgUtils.DataAquisition { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.Modules.CalTest.Utilities.FrequencyList { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.MxgUtils.Instruments { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.MxgUtils.Instruments.RfConverters { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.MxgUtils.MeasurementDrivers.Utilities { internal class NamespacePlaceholder { } }
namespace Agilent.Apa.MfgTools.MxgUtils.Measurements { internal class NamespacePlaceholder { } }
