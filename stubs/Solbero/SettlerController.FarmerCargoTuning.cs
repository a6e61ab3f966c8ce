// Stand-in for Solbero's SettlerController: the pack, storage and farm cargo a farmer uses.
using System.Linq;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The custom-data key that marks a stack as farm cargo to haul.</summary>
        public const string FarmCargoKey = "inn_farm_cargo";

        /// <summary>Items in the pack marked as farm cargo.</summary>
        public int FarmCargoCount()
        {
            return Inv.GetAllItems().Where(i => i.m_customData != null && i.m_customData.ContainsKey(FarmCargoKey)).Sum(i => i.m_stack);
        }
    }
}
