/*
 * Stops lumberjack seed sowing from putting trees on painted terrain or inside the Farm Marker
 * areas of the settler's own settlement, using Harmony patches bound by reflection. Initialize
 * resolves the game types and patches the search, the revalidation and the creation step, so each
 * stage asks IsProtectedGround about its point. A prefix and finalizer on the sowing Tick build a
 * per-thread snapshot of the settlement's farm zones for the outermost call and clear it when that
 * call ends. Without the Tick binding the snapshot is never built and only the paint check
 * applies. The first exception is logged once and the stock result is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class LumberjackPathPlantingTuning
    {
        /// <summary>
        /// Copy of one farm marker's centre and radius, taken so IsProtectedGround can test points
        /// without reflection calls.
        /// </summary>
        private struct FarmZone
        {
            internal Vector3 Position;
            internal float Radius;
        }

        /// <summary>
        /// All the reflected members below stay null when their lookup fails, and the code checks
        /// for null before using them.
        /// </summary>
        private static ManualLogSource _log;
        private static Type _treeCatalogType;
        private static Type _seedSowingType;
        private static MethodInfo _findPlantPoint;
        private static MethodInfo _create;
        private static MethodInfo _stillGood;
        private static MethodInfo _seedTick;

        // Direct read of Solbero's FarmMarker registry.
        // Each sowing tick receives a snapshot of the markers that belong to its settler's
        // settlement (via Solbero's own BelongsTo predicate); nested calls reuse it.
        private static Type _farmMarkerType;
        /// <summary>
        /// Static registry field, read with a null target and walked as a plain IEnumerable.
        /// </summary>
        private static FieldInfo _farmMarkerInstancesField;
        private static PropertyInfo _farmMarkerPositionProperty;
        private static PropertyInfo _farmMarkerRadiusProperty;
        private static MethodInfo _farmMarkerBelongsToMethod;
        private static PropertyInfo _settlerHomeProperty;
        private static PropertyInfo _settlerOwnerIdProperty;
        /// <summary>
        /// Null means no farm-zone test for this thread, which happens outside a sowing Tick, or
        /// when no marker belongs to the settler.
        /// </summary>
        [ThreadStatic] private static List<FarmZone> _activeFarmZones;
        /// <summary>
        /// Counts nested sowing Ticks on this thread, so only the outermost one builds the snapshot
        /// and only its exit clears it.
        /// </summary>
        [ThreadStatic] private static int _sowDepth;
        /// <summary>
        /// Set after the first logged failure and never reset, so later failures are silent for the
        /// rest of the process.
        /// </summary>
        private static bool _loggedFailure;

        /// <summary>
        /// Searches only the assembly of the known type and tries the names in order, returning the
        /// first match. A null known type or name list gives null, and an exception from GetType
        /// moves on to the next name.
        /// </summary>
        private static Type FindSolberoType(Type knownSolberoType, params string[] fullNames)
        {
            Assembly assembly = knownSolberoType != null ? knownSolberoType.Assembly : null;
            if (assembly == null || fullNames == null)
                return null;

            foreach (string fullName in fullNames)
            {
                if (string.IsNullOrEmpty(fullName))
                    continue;

                try
                {
                    Type type = assembly.GetType(fullName, false);
                    if (type != null)
                        return type;
                }
                catch
                {
                }
            }

            return null;
        }

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            // Used as the anchor for finding the other types. If it is missing, both lookups below
            // return null and setup stops at the warning.
            Type settlerController = AccessTools.TypeByName("Solbero.SettlerController");
            _treeCatalogType = FindSolberoType(settlerController,
                "Solbero.Jobs.TreeCatalog",
                "Solbero.TreeCatalog");
            _seedSowingType = FindSolberoType(settlerController,
                "Solbero.Jobs.SeedSowing",
                "Solbero.SeedSowing");
            if (_treeCatalogType == null || _seedSowingType == null)
            {
                _log?.LogWarning("[LUMBER-PATH] TreeCatalog/SeedSowing type missing; path-safe tree sowing disabled.");
                return;
            }

            _findPlantPoint = AccessTools.Method(_treeCatalogType, "FindPlantPoint");
            _create = AccessTools.Method(_treeCatalogType, "Create");
            _stillGood = AccessTools.Method(_seedSowingType, "StillGood");
            _seedTick = AccessTools.Method(_seedSowingType, "Tick");
            _settlerHomeProperty = settlerController != null
                ? AccessTools.Property(settlerController, "HomePosition")
                : null;
            _settlerOwnerIdProperty = settlerController != null
                ? AccessTools.Property(settlerController, "OwnerId")
                : null;
            _farmMarkerType = AccessTools.TypeByName("Solbero.FarmMarker");
            _farmMarkerInstancesField = _farmMarkerType != null
                ? AccessTools.Field(_farmMarkerType, "Instances")
                : null;
            _farmMarkerPositionProperty = _farmMarkerType != null
                ? AccessTools.Property(_farmMarkerType, "Position")
                : null;
            _farmMarkerRadiusProperty = _farmMarkerType != null
                ? AccessTools.Property(_farmMarkerType, "Radius")
                : null;
            // The exact (Vector3, long) signature matches the home position and owner id that
            // BuildActiveFarmZones passes in.
            _farmMarkerBelongsToMethod = _farmMarkerType != null && settlerController != null
                ? AccessTools.Method(_farmMarkerType, "BelongsTo", new[] { typeof(Vector3), typeof(long) })
                : null;
            // Only these three are required. Missing Tick or farm-marker members just leave farm
            // zones unchecked, while paint checks still run.
            if (_findPlantPoint == null || _create == null || _stillGood == null)
            {
                _log?.LogWarning("[LUMBER-PATH] Bindings incomplete: FindPlantPoint=" + Ok(_findPlantPoint)
                    + ", Create=" + Ok(_create) + ", StillGood=" + Ok(_stillGood)
                    + "; path-safe tree sowing disabled.");
                return;
            }

            try
            {
                // Priority.Last makes these postfixes run after the other postfixes, so they see
                // the final result.
                harmony.Patch(_findPlantPoint, postfix: new HarmonyMethod(typeof(LumberjackPathPlantingTuning), "FindPlantPointPostfix") { priority = Priority.Last });
                harmony.Patch(_stillGood, postfix: new HarmonyMethod(typeof(LumberjackPathPlantingTuning), "StillGoodPostfix") { priority = Priority.Last });
                // 800 is Harmony's Priority.First, so this prefix can skip Create before
                // normal-priority prefixes run.
                harmony.Patch(_create, prefix: new HarmonyMethod(typeof(LumberjackPathPlantingTuning), "CreatePrefix") { priority = 800 });
                if (_seedTick != null)
                {
                    // A finalizer is used instead of a postfix so the depth is decremented even
                    // when Tick throws.
                    harmony.Patch(_seedTick,
                        prefix: new HarmonyMethod(typeof(LumberjackPathPlantingTuning), "SeedTickPrefix") { priority = 800 },
                        finalizer: new HarmonyMethod(typeof(LumberjackPathPlantingTuning), "SeedTickFinalizer") { priority = Priority.Last });
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[LUMBER-PATH] Harmony binding failed; stock lumberjack seed planting retained. "
                    + ex.GetType().Name + ": " + ex.Message);
                return;
            }

            if (_log == null)
                return;
            VerboseLogBridge.LogVerbose(_log, "[LUMBER-PATH] Lumberjack seed-mode tree planting rejects Valheim hoe dirt paths, paved roads, cultivated terrain, and the owning settlement's Farm Marker areas at search, stale-target revalidation, and final creation. Ordinary bare ground is unchanged.");
        }

        /// <summary>
        /// Read on every call, so toggling the config takes effect without repatching.
        /// </summary>
        private static bool Active { get { return Plugin.Enabled != null && Plugin.Enabled.Value; } }
        private static string Ok(object value) { return value == null ? "missing" : "OK"; }

        /// <summary>
        /// A null result means no spot was found, so nulling a protected point makes the caller
        /// treat the search as empty.
        /// </summary>
        private static void FindPlantPointPostfix(ref Vector3? __result)
        {
            if (!Active || __result == null)
                return;
            try
            {
                if (IsProtectedGround(__result.Value))
                    __result = null;
            }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// __1 is the second argument of StillGood. The postfix only turns true into false, never
        /// the reverse.
        /// </summary>
        private static void StillGoodPostfix(Vector3 __1, ref bool __result)
        {
            if (!Active || !__result)
                return;
            try
            {
                if (IsProtectedGround(__1))
                    __result = false;
            }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// Returning false skips the original Create and leaves its result false. When inactive or
        /// on an error, the original runs.
        /// </summary>
        private static bool CreatePrefix(Vector3 __1, ref bool __result)
        {
            if (!Active)
                return true;
            try
            {
                if (!IsProtectedGround(__1))
                    return true;
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                LogFailure(ex);
                return true;
            }
        }

        /// <summary>
        /// __0 is Tick's first argument, used as the settler. Example: outer Tick, depth 1, builds
        /// zones; a nested Tick, depth 2, reuses them; its finalizer drops depth to 1 and keeps
        /// them; the outer finalizer reaches 0 and clears them.
        /// </summary>
        private static void SeedTickPrefix(object __0)
        {
            if (!Active)
                return;
            _sowDepth++;
            if (_sowDepth != 1)
                return;

            BuildActiveFarmZones(__0);
        }

        /// <summary>
        /// Returning the incoming exception rethrows it unchanged, or returns null when Tick
        /// completed normally.
        /// </summary>
        private static Exception SeedTickFinalizer(Exception __exception)
        {
            if (_sowDepth > 0)
                _sowDepth--;
            if (_sowDepth == 0)
                _activeFarmZones = null;
            return __exception;
        }

        private static void BuildActiveFarmZones(object settler)
        {
            // Cleared first, so any early return or failure leaves no farm zones rather than stale
            // ones from an earlier tick.
            _activeFarmZones = null;
            if (settler == null || _farmMarkerInstancesField == null
                || _farmMarkerPositionProperty == null || _farmMarkerRadiusProperty == null
                || _farmMarkerBelongsToMethod == null || _settlerHomeProperty == null
                || _settlerOwnerIdProperty == null)
            {
                return;
            }

            try
            {
                object home = _settlerHomeProperty.GetValue(settler, null);
                object ownerValue = _settlerOwnerIdProperty.GetValue(settler, null);
                // If either value has an unexpected type, the method returns with the zones still
                // null.
                if (!(home is Vector3) || !(ownerValue is long))
                    return;
                Vector3 homePosition = (Vector3)home;
                long ownerId = (long)ownerValue;

                IEnumerable markers = _farmMarkerInstancesField.GetValue(null) as IEnumerable;
                if (markers == null)
                    return;

                List<FarmZone> zones = null;
                foreach (object marker in markers)
                {
                    if (marker == null)
                        continue;

                    // Membership is decided by the game's own predicate, using the settler's home
                    // and owner id. Anything other than true skips the marker.
                    object descriptionValue = _farmMarkerBelongsToMethod.Invoke(marker, new object[] { homePosition, ownerId });
                    if (!(descriptionValue is bool) || !(bool)descriptionValue)
                        continue;

                    object position = _farmMarkerPositionProperty.GetValue(marker, null);
                    object radius = _farmMarkerRadiusProperty.GetValue(marker, null);
                    if (!(position is Vector3) || !(radius is float))
                        continue;
                    float zoneRadius = (float)radius;
                    // Zero or negative radii are skipped, so a degenerate marker does not protect
                    // its exact centre point.
                    if (zoneRadius <= 0f)
                        continue;

                    if (zones == null)
                        zones = new List<FarmZone>();
                    zones.Add(new FarmZone { Position = (Vector3)position, Radius = zoneRadius });
                }

                // Stays null when no marker qualifies, which lets IsProtectedGround skip the loop.
                _activeFarmZones = zones;
            }
            catch (TargetInvocationException ex)
            {
                // Reflection Invoke wraps exceptions from the called method, so the inner one is
                // logged instead.
                LogFailure(ex.InnerException != null ? ex.InnerException : ex);
            }
            catch (Exception ex) { LogFailure(ex); }
        }

        // Rejects hoe paths, paved roads, cultivated ground and the settlement's
        // Farm Marker areas as tree sowing spots.
        private static bool IsProtectedGround(Vector3 point)
        {
            // With no heightmap at the point, the paint test is skipped and only farm zones are
            // checked.
            Heightmap h = Heightmap.FindHeightmap(point);
            if (h != null)
            {
                Color mask = h.GetPaintMask(point);
                // A channel counts only when it is above 0.5 and both others are below 0.5.
                // Example: (0.1, 0.2, 0.9) is blue and protected, while (0.6, 0.6, 0) matches no
                // colour.
                bool isBlue = mask.b > 0.5f && mask.r < 0.5f && mask.g < 0.5f;
                bool isRed = mask.r > 0.5f && mask.g < 0.5f && mask.b < 0.5f;
                bool isGreen = mask.g > 0.5f && mask.r < 0.5f && mask.b < 0.5f;
                if (isBlue || isRed || isGreen)
                    return true;
            }

            if (_activeFarmZones != null)
            {
                for (int i = 0; i < _activeFarmZones.Count; i++)
                {
                    FarmZone zone = _activeFarmZones[i];
                    // Horizontal distance only; height is ignored, and squared values avoid a
                    // square root. Example: radius 5 at the origin and point (3, y, 4) gives 9 +
                    // 16 = 25 ≤ 25, so the boundary counts as inside.
                    float dx = point.x - zone.Position.x;
                    float dz = point.z - zone.Position.z;
                    if ((dx * dx) + (dz * dz) <= zone.Radius * zone.Radius)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Logs only the first failure, so a per-call error cannot flood the log.
        /// </summary>
        private static void LogFailure(Exception ex)
        {
            if (_loggedFailure)
                return;
            _loggedFailure = true;
            _log?.LogWarning("[LUMBER-PATH] Path-ground check failed; stock planting behavior retained for this check. "
                + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
