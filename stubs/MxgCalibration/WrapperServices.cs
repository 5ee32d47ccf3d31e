// Stand-in for the MXG calibration framework's wrapped services (Agilent.CalTest.Modules.MxgCalibration.WrapperServices):
// its submodule lookup is the common one over the station's equipment.
using Agilent.CalTest.Common.Services;

namespace Agilent.CalTest.Modules.MxgCalibration.WrapperServices
{
    public class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService
    {
        public SubModuleService(IEquipmentService equipment) : base(equipment) { }
    }
}
