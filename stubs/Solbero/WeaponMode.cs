// Stand-in for Solbero's per-resident weapon mode: Mixed (bow, then blade), Melee, Ranged.
namespace Solbero
{
    public enum WeaponMode { Mixed = 0, Melee = 1, Ranged = 2 }
}
