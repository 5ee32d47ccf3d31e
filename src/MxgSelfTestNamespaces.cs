// The module's own namespaces that its files name only in `using` lines and that hold nothing the files call.
// A namespace with no type does not exist for the compiler, so each gets one internal placeholder type.
namespace Agilent.CalTest.Modules.MxgSelfTest.ContainerIntegration { internal class NamespacePlaceholder { } }
namespace Agilent.CalTest.Modules.MxgSelfTest.Instruments { internal class NamespacePlaceholder { } }
namespace Agilent.CalTest.Modules.MxgSelfTest.MeasurementImplementation { internal class NamespacePlaceholder { } }
namespace Agilent.CalTest.Modules.MxgSelfTest.MxgSelfTestCommon { internal class NamespacePlaceholder { } }
namespace Agilent.CalTest.Modules.MxgSelfTest.Resources { internal class NamespacePlaceholder { } }
