// Stand-in for Solbero's FisherJob: a fisherman finds a boat and a mooring, sails out to a fishing
// ground, fishes, sails home to the jetty and steps ashore.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public class FisherJob
    {
        public enum Leg { Idle, ToBoat, Moor, SailOut, Fish, SailHome, Ashore }

        /// <summary>The point each fisherman has claimed to fish at.</summary>
        public static readonly Dictionary<SettlerController, Vector3> Claimed = new Dictionary<SettlerController, Vector3>();

        public Leg _leg;
        public Ship _ship;
        /// <summary>Where the boat moors and where the fisherman steps ashore (the jetty top).</summary>
        public Vector3 _moor;
        public Vector3 _landing;
        public bool _hasLanding;
        /// <summary>A point to sail through before the mooring.</summary>
        public Vector3 _standoff;
        public bool _hasStandoff;
        public float _sailingSince;
        public Vector3 _ground;
        public int _catch;
        public const int HoldSize = 5;

        private static float DistanceXZ(Vector3 a, Vector3 b) { return Utils.DistanceXZ(a, b); }

        public float FishingRange() { return 40f; }

        /// <summary>At the mooring: takes the nearest boat within discovery reach that no other settler helms.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoorTick(SettlerController settler)
        {
            if (_ship != null) return;
            float reach = FishingRange() + 20f;
            Ship best = null;
            foreach (Ship ship in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
            {
                float d = DistanceXZ(ship.transform.position, settler.transform.position);
                if (d > reach || (best != null && d >= DistanceXZ(best.transform.position, settler.transform.position))) continue;
                if (ShipHelm.Helms.TryGetValue(ship, out SettlerController holder) && holder != null && holder != settler) continue;
                best = ship;
            }
            if (best != null && ShipHelm.Take(best, settler)) _ship = best;
        }

        /// <summary>The nearest piece within fishing range is the jetty: its top is the landing and
        /// the boat moors just off it, on the far side from the settler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindMooring(SettlerController settler)
        {
            Piece best = null;
            Vector3 from = settler.transform.position;
            foreach (Piece piece in SceneObjectCache.Get<Piece>(1f))
            {
                if (piece == null) continue;
                float d = DistanceXZ(piece.transform.position, from);
                if (d <= FishingRange() && (best == null || d < DistanceXZ(best.transform.position, from))) best = piece;
            }
            if (best == null) return false;
            _landing = TopOf(best);
            Vector3 off = _landing - from;
            off.y = 0f;
            _moor = _landing + (off.sqrMagnitude > 0f ? off.normalized : Vector3.forward) * (BeamOf(_ship) + 2f);
            _hasLanding = true;
            return true;
        }

        /// <summary>Looks on rings around the boat for a point deep enough, in open water, reached
        /// by a water route, clear of obstacles and not crowded by another fisherman; claims it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PickFishingGround(SettlerController settler)
        {
            if (_ship == null) return false;
            Vector3 from = _ship.transform.position;
            for (int ring = 1; ring <= 3; ring++)
            {
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 45f * Mathf.Deg2Rad;
                    Vector3 p = from + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * (ring * 20f);
                    if (ShipHelm.WaterDepth(p) < 3.0f || !OpenWaterAround(p) || !RouteIsWater(from, p)) continue;
                    if (!ShipHelm.ClearOfObstacles(p, BeamOf(_ship) + 2f) || CrowdedBySomeoneElse(settler, p)) continue;
                    _ground = p;
                    Claimed[settler] = p;
                    return true;
                }
            }
            settler.SetStatus("No fishing ground with " + 2.6f + " m of water on the way");
            return false;
        }

        /// <summary>True when every point of the ring around the point has route depth.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpenWaterAround(Vector3 point)
        {
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f * Mathf.Deg2Rad;
                if (ShipHelm.WaterDepth(point + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 18f) < 2.6f) return false;
            }
            return true;
        }

        /// <summary>True when the water has route depth every 4 m along the way.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RouteIsWater(Vector3 from, Vector3 to)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(DistanceXZ(from, to) / 4f));
            for (int i = 1; i <= steps; i++)
                if (ShipHelm.WaterDepth(Vector3.Lerp(from, to, i / (float)steps)) < 2.6f) return false;
            return true;
        }

        /// <summary>True when another settler's claimed point or helmed ship lies within 20 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CrowdedBySomeoneElse(SettlerController settler, Vector3 point)
        {
            foreach (KeyValuePair<SettlerController, Vector3> claim in Claimed)
                if (claim.Key != settler && claim.Key != null && claim.Key.IsValidSettler && DistanceXZ(claim.Value, point) < 20f) return true;
            foreach (KeyValuePair<Ship, SettlerController> helm in ShipHelm.Helms)
                if (helm.Value != settler && helm.Value != null && helm.Value.IsValidSettler && helm.Key != null && DistanceXZ(helm.Key.transform.position, point) < 20f) return true;
            return false;
        }

        /// <summary>The top of a piece: its first collider's top over its position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 TopOf(Piece piece)
        {
            Vector3 top = piece.transform.position;
            Collider col = piece.GetComponentInChildren<Collider>();
            if (col != null) top.y = col.bounds.max.y;
            return top;
        }

        /// <summary>Half the boat's width across its diagonal (0 with no boat or hull).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float BeamOf(Ship ship)
        {
            Collider col = ship != null ? ship.GetComponentInChildren<Collider>() : null;
            if (col == null) return 0f;
            Vector3 e = col.bounds.extents;
            return new Vector2(e.x, e.z).magnitude;
        }

        /// <summary>At the fishing ground: one catch a tick; home once the hold is full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FishTick(SettlerController settler)
        {
            if (_leg != Leg.Fish) return;
            if (++_catch >= HoldSize) _leg = Leg.SailHome;
        }

        /// <summary>Sails home: through the standoff if one is set, then to the mooring; moored
        /// within 9 m. Closer than 27 m with no water route to the mooring, or in wading water,
        /// the fisherman gives up the boat and goes ashore.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SailHomeTick(SettlerController settler)
        {
            if (_ship == null) return;
            Vector3 at = _ship.transform.position;
            if (_hasStandoff)
            {
                if (DistanceXZ(at, _standoff) > 9f) { ShipHelm.Steer(_ship, _standoff, true); return; }
                _hasStandoff = false;
            }
            float toMoor = DistanceXZ(at, _moor);
            if (toMoor <= 9f) { _leg = Leg.Ashore; return; }
            if (toMoor <= 27f && !RouteIsWater(at, _moor)) { _leg = Leg.Ashore; return; }
            if (ShipHelm.WaterDepth(at) < 1.8f) { _leg = Leg.Ashore; return; }
            ShipHelm.Steer(_ship, _moor, false);
        }

        /// <summary>Leaves the boat: onto the landing when the helm is within 6 m of it, else over the side.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StepOntoTheJetty(SettlerController settler)
        {
            if (_ship == null) return;
            Vector3 helm = _ship.transform.position;
            if (_hasLanding && DistanceXZ(helm, _landing) <= 6f) settler.PlaceBodyAt(_landing);
            else settler.PlaceBodyAt(helm + _ship.transform.right * (BeamOf(_ship) + 0.5f));
        }
    }
}
