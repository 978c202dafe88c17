// Stand-in for RoR2 (the game): the inventory's active-slot equipment, which Wake of Vultures compares with an elite's aspect.
namespace RoR2
{
    public partial class Inventory
    {
        public uint activeEquipmentSlot;

        public EquipmentIndex currentEquipmentIndex
        {
            get { EquipmentLocation location = new EquipmentLocation(activeEquipmentSlot, 0); return GetEquipment(ref location).equipmentIndex; }
        }
    }
}
