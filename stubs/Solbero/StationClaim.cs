// Stand-in for Solbero's StationClaim: a timed reservation of a station by one settler, kept on
// the station's ZDO ("inn_station_claim" = claimant, "inn_station_claim_until" = expiry in UTC
// ticks). The station's owner writes the claim, so Take, Renew and Release claim ownership first.
using System;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public static class StationClaim
    {
        private const string ClaimKey = "inn_station_claim";
        private const string UntilKey = "inn_station_claim_until";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsFree(ZNetView station, ZDOID claimant)
        {
            if (station == null || !station.IsValid()) return false;
            ZDO zdo = station.GetZDO();
            ZDOID current = zdo.GetZDOID(ClaimKey);
            return current == ZDOID.None || current == claimant || DateTime.UtcNow.Ticks > zdo.GetLong(UntilKey, 0L);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Take(ZNetView station, ZDOID claimant, float seconds)
        {
            if (station == null || !station.IsValid()) return false;
            ZDO zdo = station.GetZDO();
            ZDOID current = zdo.GetZDOID(ClaimKey);
            if (current != ZDOID.None && current != claimant && DateTime.UtcNow.Ticks <= zdo.GetLong(UntilKey, 0L)) return false;
            Own(station);
            zdo.Set(ClaimKey, claimant);
            zdo.Set(UntilKey, DateTime.UtcNow.AddSeconds(seconds).Ticks);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Renew(ZNetView station, ZDOID claimant, float seconds)
        {
            if (station == null || !station.IsValid() || station.GetZDO().GetZDOID(ClaimKey) != claimant) return;
            Own(station);
            station.GetZDO().Set(UntilKey, DateTime.UtcNow.AddSeconds(seconds).Ticks);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Holds(ZNetView station, ZDOID claimant)
        {
            if (station == null || !station.IsValid()) return false;
            ZDO zdo = station.GetZDO();
            return zdo.GetZDOID(ClaimKey) == claimant && DateTime.UtcNow.Ticks <= zdo.GetLong(UntilKey, 0L);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Release(ZNetView station, ZDOID claimant)
        {
            if (station == null || !station.IsValid() || station.GetZDO().GetZDOID(ClaimKey) != claimant) return;
            Own(station);
            station.GetZDO().Set(ClaimKey, ZDOID.None);
            station.GetZDO().Set(UntilKey, 0L);
        }

        /// <summary>Makes this peer the station's owner before a claim write.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Own(ZNetView station)
        {
            if (!station.IsOwner()) station.ClaimOwnership();
        }
    }
}
