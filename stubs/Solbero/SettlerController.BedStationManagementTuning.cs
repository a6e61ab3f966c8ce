// Stand-in for Solbero's settler controller: the resident members (rest, names, identity, home,
// management rights, settlement area, hover text and interaction) that
// BedStationManagementTuning binds.
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        private SettlerRest _rest;
        /// <summary>Set when a player opened the resident's panel.</summary>
        public Humanoid _panelOpenFor;

        public SettlerRest Rest { get { return _rest ?? (_rest = new SettlerRest(this)); } }
        public string StableIdentity { get; set; } = Guid.NewGuid().ToString("N");
        public Vector3 HomePosition { get; set; }

        public ZDOID MyZdoid
        {
            get
            {
                ZNetView view = _nview ?? GetComponent<ZNetView>();
                return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
            }
        }

        /// <summary>The player may manage a frith that covers the resident's home.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanManage(long playerId)
        {
            return Frithstone.Instances.Any(f => f != null && f.isActiveAndEnabled && f.CoversPoint(HomePosition, 0f) && f.CanManage(playerId));
        }

        /// <summary>The point lies in the settlement around the resident's home: the area of the
        /// Frithstone that covers the home, or without one, SettlementAreaRadius around it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InSettlementArea(Vector3 point)
        {
            Frithstone stone = Frithstone.Instances.FirstOrDefault(f => f != null && f.isActiveAndEnabled && f.CoversPoint(HomePosition, 0f));
            return stone != null ? stone.CoversPoint(point, 0f) : Utils.DistanceXZ(point, HomePosition) <= SettlementAreaRadius;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText() { return string.IsNullOrEmpty(PanelName) ? name : PanelName; }

        /// <summary>Use opens the resident's panel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null) return false;
            _panelOpenFor = user;
            return true;
        }
    }
}
