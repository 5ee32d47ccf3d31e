// Stand-in for the CalTest common services (Agilent.CalTest.Common.Services): the facts of the instrument under test,
// the test station's equipment, and the lookup of a module's submodules (its instruments) by name.
using System;

namespace Agilent.CalTest.Common.Services
{
    public interface IDUTInfoService
    {
        string ModelNumber { get; }
        bool OptionPresent(string option);
    }

    /// <summary>The station's equipment, by the name the module asks for ("DUT" is the instrument under test).</summary>
    public interface IEquipmentService
    {
        object GetEquipment(string name);
    }

    public class SubModuleService
    {
        private readonly IEquipmentService mEquipment;

        public SubModuleService(IEquipmentService equipment)
        {
            mEquipment = equipment;
        }

        /// <summary>The equipment named <paramref name="name"/> as <paramref name="type"/>; null, or an exception when
        /// <paramref name="required"/>, if the station has none.</summary>
        public object GetSubmodule(object owner, string name, Type type, bool required)
        {
            object equipment = mEquipment == null ? null : mEquipment.GetEquipment(name);
            if (equipment != null && type.IsInstanceOfType(equipment))
                return equipment;
            if (required)
                throw new InvalidOperationException("No submodule '" + name + "' of type " + type.Name + " is available.");
            return null;
        }
    }
}
