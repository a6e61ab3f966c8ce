/*
 * Supplies a crop's cycle partner only when the game's CyclePartner lookup returns null.
 * Initialize binds the catalog and crop kind types, the All method and two fields by name through
 * reflection, then adds a last-priority postfix; if anything is missing or throws, it logs a
 * warning and patches nothing. The postfix scans every catalog entry for exactly one candidate at
 * the opposite stage, with the same normalized family and seed name, and returns it. The cached
 * bindings are shared with the postfix, which does nothing while All is unbound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace GalmeRex
{
    /// <summary>
    /// Completes ONLY modded crop cycles whose seedling prefab uses the
    /// "sapling_seed&lt;crop&gt;" convention and whose grown crop uses the paired
    /// "sapling_&lt;crop&gt;" prefab. The comparison by crop family and planting item
    /// prevents one modded crop from partnering every stock crop.
    ///
    /// Strictly additive: stock/game-data crop cycles resolve first. Only when no
    /// partner was found does the fallback connect pairable "sapling_seed&lt;crop&gt;"
    /// and "sapling_&lt;crop&gt;" prefabs that consume the same planting item.
    /// </summary>
    internal static class FarmerCropFamilyTuning
    {
        private static ManualLogSource _log;
        private static MethodInfo _all;
        private static FieldInfo _seedlingPrefabName;
        private static FieldInfo _seedName;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                var catalogType = AccessTools.TypeByName("Solbero.CropCatalog");
                var kindType = AccessTools.TypeByName("Solbero.CropKind");
                if (catalogType == null || kindType == null)
                {
                    _log?.LogWarning("[FARM-FAMILY] CropCatalog/CropKind unavailable; stock crop-family pairing retained.");
                    return;
                }

                // CyclePartner is looked up by its single crop kind parameter, so only that
                // overload is patched.
                var original = AccessTools.Method(catalogType, "CyclePartner", new Type[] { kindType });
                _all = AccessTools.Method(catalogType, "All", Type.EmptyTypes);
                _seedlingPrefabName = AccessTools.Field(kindType, "SeedlingPrefabName");
                _seedName = AccessTools.Field(kindType, "SeedName");
                // All four bindings must resolve before patching, because the postfix reads both
                // fields from every candidate.
                if (original == null || _all == null || _seedlingPrefabName == null || _seedName == null)
                {
                    _log?.LogWarning("[FARM-FAMILY] Crop-family bindings changed; stock crop-family pairing retained.");
                    return;
                }

                // Last priority runs this after other postfixes, so a partner they already set is
                // seen and left alone.
                harmony.Patch(
                    original,
                    postfix: new HarmonyMethod(typeof(FarmerCropFamilyTuning), nameof(CyclePartnerPostfix))
                    {
                        priority = Priority.Last
                    });
                _log?.LogVerbose(
                    "[FARM-FAMILY] Modded seed stages named sapling_seed<crop> are linked to sapling_<crop> " +
                    "when both consume the same planting item. Stock reciprocal crop cycles are unchanged.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-FAMILY] Setup failed; stock crop-family pairing retained. " +
                                 ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Static keys of pairs already logged, compared ignoring case, so each link is reported
        /// only once.
        /// </summary>
        private static readonly HashSet<string> LoggedPairs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static void CyclePartnerPostfix(object __0, ref object __result)
        {
            if (__result != null) return; // stock/game data pairing always wins
            // Plugin.Enabled is read on every call, so turning it off stops new links while the
            // patch stays installed.
            if (__0 == null || Plugin.Enabled == null || !Plugin.Enabled.Value || _all == null) return;

            try
            {
                string seedling = _seedlingPrefabName.GetValue(__0) as string;
                string family = Family(seedling);
                bool isSeed = IsSeedStage(seedling);
                string seedName = _seedName.GetValue(__0) as string;
                // Without a family or a seed name there is nothing to compare, so the null result
                // stands.
                if (string.IsNullOrEmpty(family) || string.IsNullOrEmpty(seedName)) return;

                var enumerable = _all.Invoke(null, null) as IEnumerable;
                if (enumerable == null) return;

                object match = null;
                string matchSeedling = null;
                foreach (object candidate in enumerable)
                {
                    if (candidate == null || ReferenceEquals(candidate, __0)) continue;
                    string candidateSeedling = _seedlingPrefabName.GetValue(candidate) as string;
                    if (string.IsNullOrEmpty(candidateSeedling)) continue;

                    // Only a valid seedling/crop pair is a valid modded partner.
                    if (IsSeedStage(candidateSeedling) == isSeed) continue;
                    // Family compares normalized names, so sapling_seedCorn and sapling_corn both
                    // give corn; the seed name must instead match exactly, including case.
                    if (!string.Equals(Family(candidateSeedling), family,
                                       StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(_seedName.GetValue(candidate) as string, seedName,
                                       StringComparison.Ordinal)) continue;

                    // Returning on a second match leaves __result null rather than picking one by
                    // enumeration order.
                    if (match != null) return; // ambiguous pairing: keep stock result
                    match = candidate;
                    matchSeedling = candidateSeedling;
                }

                if (match == null) return;
                __result = match;

                string left = seedling ?? string.Empty;
                string right = matchSeedling ?? string.Empty;
                // Orders the names so the key is the same from either side: sapling_corn and
                // sapling_seedCorn give sapling_corn|sapling_seedCorn whichever one was looked up.
                string pairKey = string.Compare(left, right, StringComparison.OrdinalIgnoreCase) <= 0
                    ? left + "|" + right
                    : right + "|" + left;
                if (LoggedPairs.Add(pairKey))
                {
                    _log?.LogVerbose("[FARM-FAMILY] Linked modded crop cycle " + left + " <-> " +
                                     right + " using shared planting item " + seedName + ".");
                }
            }
            catch (Exception ex)
            {
                // Reflection or cast failures are logged here instead of being thrown into the
                // game's lookup.
                _log?.LogWarning("[FARM-FAMILY] Fallback crop-family lookup failed; stock result retained. " +
                                 ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool IsSeedStage(string seedling)
        {
            // A seed stage starts with seed and has at least one more character, so a bare core of
            // seed counts as a grown crop.
            string core = Core(seedling);
            return core.StartsWith("seed", StringComparison.OrdinalIgnoreCase) && core.Length > 4;
        }

        private static string Family(string seedling)
        {
            string core = Core(seedling);
            // Same test as IsSeedStage; dropping the leading seed lets a seedling share its crop's
            // family, so seedcorn becomes corn while corn stays corn.
            if (core.StartsWith("seed", StringComparison.OrdinalIgnoreCase) && core.Length > 4)
                core = core.Substring(4);
            return core;
        }

        private static string Core(string seedling)
        {
            // An empty core makes Family empty, which stops the postfix for this crop.
            if (string.IsNullOrEmpty(seedling)) return string.Empty;
            string family = seedling.Trim().ToLowerInvariant();
            if (family.StartsWith("sapling_", StringComparison.Ordinal))
                family = family.Substring("sapling_".Length);
            // After lowercasing and dropping a leading sapling_, underscores, hyphens and spaces
            // are removed, so Sapling_Seed-Corn becomes seedcorn.
            return family.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
        }
    }
}
