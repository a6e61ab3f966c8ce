/*
 * Replaces scene scans for a fixed list of component types with registries fed by Harmony
 * postfixes. Initialize binds each LiveSet to the static Items, RefreshedAt and Initialized fields
 * of a generic Entry type found by name, then patches Awake methods so new components land in the
 * matching set's Items. Tick does nothing until Initialize has set _ready; after that it rebuilds
 * the snapshot of any set marked Dirty, rechecks one set in a round-robin every 0.18 seconds, and
 * writes every enabled snapshot into its bound fields. A set that cannot be bound, fed or
 * published is switched off on its own while the rest keep working, and callers can also read
 * snapshots through the TryGetKnown and Known methods.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.Reflection;

namespace GalmeRex
{
    /// <summary>
    /// All state is static and unsynchronized, and is shared by Initialize, the Awake postfixes,
    /// Tick and the read methods.
    /// </summary>
    internal static class PlannerSceneRegistryTuning
    {
        /// <summary>
        /// Stays null until Initialize runs; every log call goes through ?. so the class works
        /// without it.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// True only after Initialize finished with at least one set enabled, and reset to false if
        /// setup throws; Tick does nothing while it is false.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Unscaled time at or after which Tick runs the next round-robin refresh; its starting
        /// value of 0 makes the first Tick run one.
        /// </summary>
        private static float _nextMaintenance;
        /// <summary>
        /// Round-robin cursor taken modulo 17, with one slot per LiveSet in the switch in Tick.
        /// </summary>
        private static int _maintenanceIndex;

        /// <summary>
        /// One LiveSet per cached component type, whose label appears in log lines; each starts
        /// disabled with no Entry until Configure binds it.
        /// </summary>
        private static readonly LiveSet<Fireplace> Fireplaces = new LiveSet<Fireplace>("Fireplace");
        private static readonly LiveSet<Door> Doors = new LiveSet<Door>("Door");
        private static readonly LiveSet<Chair> Chairs = new LiveSet<Chair>("Chair");
        private static readonly LiveSet<Bed> Beds = new LiveSet<Bed>("Bed");
        private static readonly LiveSet<Container> Containers = new LiveSet<Container>("Container");
        private static readonly LiveSet<ItemDrop> ItemDrops = new LiveSet<ItemDrop>("ItemDrop");
        private static readonly LiveSet<Pickable> Pickables = new LiveSet<Pickable>("Pickable");
        private static readonly LiveSet<Smelter> Smelters = new LiveSet<Smelter>("Smelter");
        private static readonly LiveSet<CookingStation> CookingStations = new LiveSet<CookingStation>("CookingStation");
        private static readonly LiveSet<Piece> Pieces = new LiveSet<Piece>("Piece");
        private static readonly LiveSet<WearNTear> WearNTears = new LiveSet<WearNTear>("WearNTear");
        private static readonly LiveSet<Character> Characters = new LiveSet<Character>("Character");
        private static readonly LiveSet<Destructible> Destructibles = new LiveSet<Destructible>("Destructible");
        private static readonly LiveSet<MineRock5> MineRocks = new LiveSet<MineRock5>("MineRock5");
        private static readonly LiveSet<Plant> Plants = new LiveSet<Plant>("Plant");
        private static readonly LiveSet<TreeBase> TreeBases = new LiveSet<TreeBase>("TreeBase");
        private static readonly LiveSet<TreeLog> TreeLogs = new LiveSet<TreeLog>("TreeLog");

        /// <summary>
        /// Must run once before Tick. Any exception inside the try, including one from
        /// MakeGenericType in BindEntry, leaves _ready false so Tick stays idle, while patches
        /// applied before the throw stay in place.
        /// </summary>
        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                // The cache type is found by name at runtime; if it or its nested generic Entry`1
                // is missing, nothing is configured or patched.
                var cacheType = AccessTools.TypeByName("Solbero.SceneObjectCache");
                var entryDefinition = cacheType?.GetNestedType(
                    "Entry`1",
                    BindingFlags.NonPublic | BindingFlags.Public);
                if (entryDefinition == null)
                {
                    _log?.LogWarning(
                        "[PATH-SCENE-CACHE] Solbero SceneObjectCache.Entry<T> was not found; " +
                        "stock scene scans remain in use.");
                    return;
                }

                // Configuring comes first because PatchLifecycle and the later checks read
                // Enabled, which Configure sets from whether all three fields were found.
                Configure(entryDefinition, Fireplaces);
                Configure(entryDefinition, Doors);
                Configure(entryDefinition, Chairs);
                Configure(entryDefinition, Beds);
                Configure(entryDefinition, Containers);
                Configure(entryDefinition, ItemDrops);
                Configure(entryDefinition, Pickables);
                Configure(entryDefinition, Smelters);
                Configure(entryDefinition, CookingStations);
                Configure(entryDefinition, Pieces);
                Configure(entryDefinition, WearNTears);
                Configure(entryDefinition, Characters);
                Configure(entryDefinition, Destructibles);
                Configure(entryDefinition, MineRocks);
                Configure(entryDefinition, Plants);
                Configure(entryDefinition, TreeBases);
                Configure(entryDefinition, TreeLogs);

                // These ten types are fed straight from their own Awake, and a missing Awake
                // disables only that set. Chair, Bed, CookingStation, Plant, TreeBase, TreeLog and
                // Piece are fed by the shared postfixes below.
                PatchLifecycle(harmony, typeof(Fireplace), "Awake", "FireplaceAwakePostfix",
                    Fireplaces);
                PatchLifecycle(harmony, typeof(Door), "Awake", "DoorAwakePostfix", Doors);
                PatchLifecycle(harmony, typeof(Container), "Awake", "ContainerAwakePostfix",
                    Containers);
                PatchLifecycle(harmony, typeof(ItemDrop), "Awake", "ItemDropAwakePostfix",
                    ItemDrops);
                PatchLifecycle(harmony, typeof(Pickable), "Awake", "PickableAwakePostfix",
                    Pickables);
                PatchLifecycle(harmony, typeof(Smelter), "Awake", "SmelterAwakePostfix", Smelters);
                PatchLifecycle(harmony, typeof(WearNTear), "Awake", "WearNTearAwakePostfix",
                    WearNTears);
                PatchLifecycle(harmony, typeof(Character), "Awake", "CharacterAwakePostfix",
                    Characters);
                PatchLifecycle(harmony, typeof(Destructible), "Awake", "DestructibleAwakePostfix",
                    Destructibles);
                PatchLifecycle(harmony, typeof(MineRock5), "Awake", "MineRock5AwakePostfix",
                    MineRocks);

                // Record which of the two possible feeds CookingStation ends up with; both are
                // checked together further down.
                bool znetViewComponentsPatched = false;
                bool pieceCookingPatched = false;
                MethodInfo znetViewAwake = AccessTools.Method(typeof(ZNetView), "Awake");
                // One ZNetView.Awake postfix serves four types, so it is installed when any of
                // them is still enabled.
                if ((CookingStations.Enabled || Plants.Enabled ||
                     TreeBases.Enabled || TreeLogs.Enabled) &&
                    znetViewAwake != null)
                {
                    harmony.Patch(
                        original: znetViewAwake,
                        postfix: new HarmonyMethod(
                            typeof(PlannerSceneRegistryTuning),
                            nameof(ZNetViewSceneComponentsAwakePostfix))
                        { priority = Priority.Last });
                    znetViewComponentsPatched = true;
                }
                else if (CookingStations.Enabled || Plants.Enabled ||
                         TreeBases.Enabled || TreeLogs.Enabled)
                {
                    // CookingStation is not disabled here because Piece.Awake may still feed it;
                    // that is decided after the Piece patch.
                    if (CookingStations.Enabled)
                    {
                        _log?.LogWarning(
                            "[PATH-SCENE-CACHE] ZNetView.Awake unavailable; CookingStation will " +
                            "rely on Piece.Awake discovery if available.");
                    }
                    // Plant, TreeBase and TreeLog have no other feed, so each is switched off when
                    // ZNetView.Awake is missing.
                    if (Plants.Enabled)
                    {
                        Plants.Enabled = false;
                        _log?.LogWarning(
                            "[PATH-SCENE-CACHE] ZNetView.Awake unavailable; Plant keeps stock " +
                            "scene scans.");
                    }
                    if (TreeBases.Enabled)
                    {
                        TreeBases.Enabled = false;
                        _log?.LogWarning(
                            "[PATH-SCENE-CACHE] ZNetView.Awake unavailable; TreeBase keeps stock " +
                            "scene scans.");
                    }
                    if (TreeLogs.Enabled)
                    {
                        TreeLogs.Enabled = false;
                        _log?.LogWarning(
                            "[PATH-SCENE-CACHE] ZNetView.Awake unavailable; TreeLog keeps stock " +
                            "scene scans.");
                    }
                }

                MethodInfo pieceAwake = AccessTools.Method(typeof(Piece), "Awake");
                // The Piece postfix feeds Pieces itself plus any Chair, Bed and CookingStation
                // components found under each piece.
                if (pieceAwake != null &&
                    (Pieces.Enabled || Chairs.Enabled || Beds.Enabled || CookingStations.Enabled))
                {
                    harmony.Patch(
                        original: pieceAwake,
                        postfix: new HarmonyMethod(
                            typeof(PlannerSceneRegistryTuning),
                            nameof(PieceAwakePostfix))
                        { priority = Priority.Last });
                    pieceCookingPatched = true;
                }
                else
                {
                    // Reached when Piece.Awake is missing or none of the four sets is enabled; in
                    // the second case these assignments change nothing.
                    Pieces.Enabled = false;
                    Chairs.Enabled = false;
                    Beds.Enabled = false;
                    _log?.LogWarning(
                        "[PATH-SCENE-CACHE] Piece.Awake unavailable; Piece, static Chair and Bed " +
                        "caches retain stock scene scans.");
                }

                // Example: with ZNetView.Awake missing and Piece.Awake present,
                // pieceCookingPatched is true and CookingStation stays enabled; with both missing
                // it is switched off here.
                if (CookingStations.Enabled &&
                    !znetViewComponentsPatched &&
                    !pieceCookingPatched)
                {
                    CookingStations.Enabled = false;
                    _log?.LogWarning(
                        "[PATH-SCENE-CACHE] Neither ZNetView.Awake nor Piece.Awake can feed " +
                        "CookingStation; CookingStation keeps stock scene scans.");
                }

                // Ship chairs get a separate feed. Without it, static chairs are still registered
                // through Piece, so Chairs stays enabled and only a warning is written.
                MethodInfo shipAwake = AccessTools.Method(typeof(Ship), "Awake");
                if (shipAwake != null && Chairs.Enabled)
                {
                    harmony.Patch(
                        original: shipAwake,
                        postfix: new HarmonyMethod(
                            typeof(PlannerSceneRegistryTuning),
                            nameof(ShipAwakePostfix))
                        { priority = Priority.Last });
                }
                else if (Chairs.Enabled)
                {
                    _log?.LogWarning(
                        "[PATH-SCENE-CACHE] Ship.Awake unavailable; static chairs are cached " +
                        "live but ship-chair discovery keeps its fallback risk.");
                }

                // Computed after every disabling step above so it reflects the final state of all
                // seventeen sets.
                _ready = AnyEnabled();
                if (!_ready)
                {
                    _log?.LogWarning(
                        "[PATH-SCENE-CACHE] No live SceneObjectCache registries could be installed; " +
                        "stock global scans remain in use.");
                    return;
                }

                if (_log != null)
                {
                    VerboseLogBridge.LogVerbose(_log,
                        "[PATH-SCENE-CACHE] Live SceneObjectCache registries enabled for: " +
                        EnabledLabels() + ". Whole-scene FindObjectsByType refreshes for these " +
                        "types are replaced by lifecycle-fed snapshots; CookingStation is fed from " +
                        "ZNetView/Piece ownership, Plant/TreeBase/TreeLog from ZNetView, " +
                        "Chair from Piece/Ship ownership, and Bed from Piece ownership. " +
                        "Snapshot maintenance is staggered across frames.");
                }
            }
            catch (Exception ex)
            {
                _ready = false;
                _log?.LogWarning(
                    "[PATH-SCENE-CACHE] Setup failed; stock scene scans remain in use. " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads Time.unscaledTime, so time scaling does not stretch the maintenance interval. The
        /// steps run in a fixed order: dirty refreshes so newly registered items appear at once,
        /// then at most one maintenance refresh, then publishing, so each publish uses the snapshot
        /// built in the same call.
        /// </summary>
        internal static void Tick()
        {
            if (!_ready) return;

            var now = Time.unscaledTime;
            RefreshIfDirty(Fireplaces);
            RefreshIfDirty(Doors);
            RefreshIfDirty(Chairs);
            RefreshIfDirty(Beds);
            RefreshIfDirty(Containers);
            RefreshIfDirty(ItemDrops);
            RefreshIfDirty(Pickables);
            RefreshIfDirty(Smelters);
            RefreshIfDirty(CookingStations);
            RefreshIfDirty(Pieces);
            RefreshIfDirty(WearNTears);
            RefreshIfDirty(Characters);
            RefreshIfDirty(Destructibles);
            RefreshIfDirty(MineRocks);
            RefreshIfDirty(Plants);
            RefreshIfDirty(TreeBases);
            RefreshIfDirty(TreeLogs);

            // The maintenance refresh catches changes that never set Dirty, such as objects
            // destroyed or deactivated after registering. With 17 slots at 0.18 seconds each, a
            // given set is rechecked about every 3.06 seconds; for example, _maintenanceIndex 20
            // gives 20 % 17 = 3, which refreshes Beds.
            if (now >= _nextMaintenance)
            {
                // Scheduled from now rather than from the previous deadline, so a long frame
                // pushes later slots back instead of letting them bunch up.
                _nextMaintenance = now + 0.18f;
                switch (_maintenanceIndex++ % 17)
                {
                    case 0: Refresh(Fireplaces); break;
                    case 1: Refresh(Doors); break;
                    case 2: Refresh(Chairs); break;
                    case 3: Refresh(Beds); break;
                    case 4: Refresh(Containers); break;
                    case 5: Refresh(ItemDrops); break;
                    case 6: Refresh(Pickables); break;
                    case 7: Refresh(Smelters); break;
                    case 8: Refresh(CookingStations); break;
                    case 9: Refresh(Pieces); break;
                    case 10: Refresh(WearNTears); break;
                    case 11: Refresh(Characters); break;
                    case 12: Refresh(Destructibles); break;
                    case 13: Refresh(MineRocks); break;
                    case 14: Refresh(Plants); break;
                    case 15: Refresh(TreeBases); break;
                    case 16: Refresh(TreeLogs); break;
                }
            }

            // Every enabled set is written on each call even if unchanged, which keeps RefreshedAt
            // at the current time for all of them.
            Publish(Fireplaces, now);
            Publish(Doors, now);
            Publish(Chairs, now);
            Publish(Beds, now);
            Publish(Containers, now);
            Publish(ItemDrops, now);
            Publish(Pickables, now);
            Publish(Smelters, now);
            Publish(CookingStations, now);
            Publish(Pieces, now);
            Publish(WearNTears, now);
            Publish(Characters, now);
            Publish(Destructibles, now);
            Publish(MineRocks, now);
            Publish(Plants, now);
            Publish(TreeBases, now);
            Publish(TreeLogs, now);
        }

        /// <summary>
        /// A set is enabled only if all three static fields exist on Entry&lt;T&gt;; otherwise it
        /// stays off and is never patched, fed or published.
        /// </summary>
        private static void Configure<T>(Type entryDefinition, LiveSet<T> set) where T : Component
        {
            set.Entry = BindEntry(entryDefinition, typeof(T));
            set.Enabled = Valid(set.Entry);
            if (!set.Enabled)
            {
                _log?.LogWarning(
                    "[PATH-SCENE-CACHE] Could not bind Solbero SceneObjectCache<" + set.Label +
                    "> fields; that type keeps stock scene scans.");
            }
        }

        /// <summary>
        /// Skips sets already disabled, so no postfix is installed for a type whose fields did not
        /// bind. callbackName must name a static method on this class that takes the patched type
        /// as __instance, which HarmonyMethod resolves by name.
        /// </summary>
        private static void PatchLifecycle<T>(
            Harmony harmony,
            Type type,
            string methodName,
            string callbackName,
            LiveSet<T> set) where T : Component
        {
            if (!set.Enabled) return;
            MethodInfo method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                set.Enabled = false;
                _log?.LogWarning(
                    "[PATH-SCENE-CACHE] " + type.Name + "." + methodName + " unavailable; " +
                    set.Label + " keeps stock scene scans.");
                return;
            }
            harmony.Patch(
                original: method,
                postfix: new HarmonyMethod(
                    typeof(PlannerSceneRegistryTuning),
                    callbackName)
                { priority = Priority.Last });
        }

        /// <summary>
        /// Each Awake postfix hands the new component to Register, which ignores it if the set is
        /// disabled or the component is null.
        /// </summary>
        private static void FireplaceAwakePostfix(Fireplace __instance) =>
            Register(Fireplaces, __instance);

        private static void DoorAwakePostfix(Door __instance) =>
            Register(Doors, __instance);

        private static void ContainerAwakePostfix(Container __instance) =>
            Register(Containers, __instance);

        private static void ItemDropAwakePostfix(ItemDrop __instance) =>
            Register(ItemDrops, __instance);

        private static void PickableAwakePostfix(Pickable __instance) =>
            Register(Pickables, __instance);

        private static void SmelterAwakePostfix(Smelter __instance) =>
            Register(Smelters, __instance);

        private static void WearNTearAwakePostfix(WearNTear __instance) =>
            Register(WearNTears, __instance);

        private static void CharacterAwakePostfix(Character __instance) =>
            Register(Characters, __instance);

        private static void DestructibleAwakePostfix(Destructible __instance) =>
            Register(Destructibles, __instance);

        private static void MineRock5AwakePostfix(MineRock5 __instance) =>
            Register(MineRocks, __instance);

        /// <summary>
        /// Only components on the ZNetView's own GameObject are checked, not its children. The
        /// empty catch keeps a failed lookup from escaping into the patched Awake.
        /// </summary>
        private static void ZNetViewSceneComponentsAwakePostfix(ZNetView __instance)
        {
            if (__instance == null) return;
            try
            {
                Component component = __instance;
                if (CookingStations.Enabled)
                {
                    var station = component.GetComponent<CookingStation>();
                    if (station != null) Register(CookingStations, station);
                }
                if (Plants.Enabled)
                {
                    var plant = component.GetComponent<Plant>();
                    if (plant != null) Register(Plants, plant);
                }
                if (TreeBases.Enabled)
                {
                    var tree = component.GetComponent<TreeBase>();
                    if (tree != null) Register(TreeBases, tree);
                }
                if (TreeLogs.Enabled)
                {
                    var log = component.GetComponent<TreeLog>();
                    if (log != null) Register(TreeLogs, log);
                }
            }
            catch { }
        }

        /// <summary>
        /// Register runs before the null check because it handles null itself. Children are
        /// searched with includeInactive true, so stations, chairs and beds on inactive children
        /// are registered; Refresh leaves them out of the snapshot until their GameObject is active
        /// in hierarchy.
        /// </summary>
        private static void PieceAwakePostfix(Piece __instance)
        {
            Register(Pieces, __instance);
            if (__instance == null) return;
            try
            {
                if (CookingStations.Enabled)
                {
                    var stations =
                        __instance.GetComponentsInChildren<CookingStation>(true);
                    for (int i = 0; i < stations.Length; i++)
                        Register(CookingStations, stations[i]);
                }
                if (Chairs.Enabled)
                {
                    var chairs = __instance.GetComponentsInChildren<Chair>(true);
                    for (int i = 0; i < chairs.Length; i++)
                        Register(Chairs, chairs[i]);
                }
                if (Beds.Enabled)
                {
                    var beds = __instance.GetComponentsInChildren<Bed>(true);
                    for (int i = 0; i < beds.Length; i++)
                        Register(Beds, beds[i]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Chairs under a ship are registered here too; the HashSet absorbs a chair that is also
        /// reached through Piece.
        /// </summary>
        private static void ShipAwakePostfix(Ship __instance)
        {
            if (!Chairs.Enabled || __instance == null) return;
            try
            {
                var chairs = __instance.GetComponentsInChildren<Chair>(true);
                for (int i = 0; i < chairs.Length; i++) Register(Chairs, chairs[i]);
            }
            catch { }
        }

        /// <summary>
        /// These three readers share TryGetSnapshot, and the array they return is the set's
        /// Snapshot object itself, the same one Publish writes.
        /// </summary>
        internal static bool TryGetKnownCookingStations(out CookingStation[] stations)
        {
            return TryGetSnapshot(CookingStations, out stations);
        }

        internal static bool TryGetKnownSmelters(out Smelter[] stations)
        {
            return TryGetSnapshot(Smelters, out stations);
        }

        internal static bool TryGetKnownFireplaces(out Fireplace[] stations)
        {
            return TryGetSnapshot(Fireplaces, out stations);
        }

        /// <summary>
        /// Returns false with a null array when the set is off, so callers can fall back to their
        /// own search; on success the array is never null.
        /// </summary>
        private static bool TryGetSnapshot<T>(
            LiveSet<T> set,
            out T[] snapshot) where T : Component
        {
            if (!set.Enabled)
            {
                snapshot = null;
                return false;
            }

            // Refreshing here lets a caller see items registered since the last Tick, and the next
            // Publish then writes that same snapshot.
            RefreshIfDirty(set);
            snapshot = set.Snapshot ?? Array.Empty<T>();
            return true;
        }

        /// <summary>
        /// Unlike the snapshot, the result includes plants on inactive GameObjects, because only
        /// null or GameObject-less entries are skipped, and a new array is built on each call.
        /// Stale entries are gathered first and removed after the loop because a HashSet cannot be
        /// changed while it is being enumerated; removing them marks the set Dirty so the next
        /// refresh rebuilds the snapshot.
        /// </summary>
        internal static Plant[] KnownPlants()
        {
            if (!Plants.Enabled) return Array.Empty<Plant>();
            var result = new List<Plant>(Plants.Items.Count);
            List<Plant> stale = null;
            foreach (Plant plant in Plants.Items)
            {
                if (plant == null || plant.gameObject == null)
                {
                    if (stale == null) stale = new List<Plant>();
                    stale.Add(plant);
                    continue;
                }
                result.Add(plant);
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                    Plants.Items.Remove(stale[i]);
                Plants.Dirty = true;
            }
            return result.Count == 0 ? Array.Empty<Plant>() : result.ToArray();
        }

        /// <summary>
        /// Same pruning and inclusion rules as KnownPlants, applied to Pickables.
        /// </summary>
        internal static Pickable[] KnownPickables()
        {
            if (!Pickables.Enabled) return Array.Empty<Pickable>();
            var result = new List<Pickable>(Pickables.Items.Count);
            List<Pickable> stale = null;
            foreach (Pickable pickable in Pickables.Items)
            {
                if (pickable == null || pickable.gameObject == null)
                {
                    if (stale == null) stale = new List<Pickable>();
                    stale.Add(pickable);
                    continue;
                }
                result.Add(pickable);
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                    Pickables.Items.Remove(stale[i]);
                Pickables.Dirty = true;
            }
            return result.Count == 0 ? Array.Empty<Pickable>() : result.ToArray();
        }

        /// <summary>
        /// HashSet.Add returns false for an item already present, so a component reached twice, for
        /// example through both Piece and Ship, does not mark the set Dirty again.
        /// </summary>
        private static void Register<T>(LiveSet<T> set, T item) where T : Component
        {
            if (!set.Enabled || item == null) return;
            if (set.Items.Add(item)) set.Dirty = true;
        }

        private static void RefreshIfDirty<T>(LiveSet<T> set) where T : Component
        {
            if (set.Enabled && set.Dirty) Refresh(set);
        }

        /// <summary>
        /// Rebuilds the snapshot from Items. Entries that test as null or have no GameObject are
        /// removed from Items for good, while inactive ones stay in Items and are only left out of
        /// this snapshot. Clearing Dirty last means a later Register sets it again, and the next
        /// Tick then refreshes once more.
        /// </summary>
        private static void Refresh<T>(LiveSet<T> set) where T : Component
        {
            if (!set.Enabled) return;
            List<T> stale = null;
            var active = new List<T>(set.Items.Count);
            foreach (T item in set.Items)
            {
                if (item == null || item.gameObject == null)
                {
                    if (stale == null) stale = new List<T>();
                    stale.Add(item);
                    continue;
                }
                if (item.gameObject.activeInHierarchy)
                    active.Add(item);
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                    set.Items.Remove(stale[i]);
            }

            set.Snapshot = active.Count == 0 ? Array.Empty<T>() : active.ToArray();
            set.Dirty = false;
        }

        /// <summary>
        /// Closes Entry`1 over the element type and looks up its three static fields, public or
        /// not; a missing field is left null for Valid to reject.
        /// </summary>
        private static CacheEntryFields BindEntry(Type definition, Type elementType)
        {
            Type constructed = definition.MakeGenericType(elementType);
            return new CacheEntryFields
            {
                Items = constructed.GetField(
                    "Items",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static),
                RefreshedAt = constructed.GetField(
                    "RefreshedAt",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static),
                Initialized = constructed.GetField(
                    "Initialized",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            };
        }

        private static bool Valid(CacheEntryFields entry)
        {
            return entry != null &&
                   entry.Items != null &&
                   entry.RefreshedAt != null &&
                   entry.Initialized != null;
        }

        /// <summary>
        /// Writes go through static SetValue calls in the order Items, RefreshedAt, Initialized. If
        /// any of them throws, for example because a field's type does not accept the value, the
        /// remaining writes are skipped, values already written stay, and the set is disabled, so
        /// it is neither refreshed, fed nor published again.
        /// </summary>
        private static void Publish<T>(LiveSet<T> set, float now) where T : Component
        {
            if (!set.Enabled || set.Entry == null) return;
            try
            {
                set.Entry.Items.SetValue(null, set.Snapshot);
                set.Entry.RefreshedAt.SetValue(null, now);
                set.Entry.Initialized.SetValue(null, true);
            }
            catch (Exception ex)
            {
                set.Enabled = false;
                _log?.LogWarning(
                    "[PATH-SCENE-CACHE] Publishing live " + set.Label +
                    " cache failed; that type returns to stock scene scans. " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Checked once in Initialize to decide _ready; a set disabled later by Publish does not
        /// clear _ready.
        /// </summary>
        private static bool AnyEnabled()
        {
            return Fireplaces.Enabled || Doors.Enabled || Chairs.Enabled || Beds.Enabled ||
                   Containers.Enabled || ItemDrops.Enabled || Pickables.Enabled || Smelters.Enabled ||
                   CookingStations.Enabled || Pieces.Enabled || WearNTears.Enabled ||
                   Characters.Enabled || Destructibles.Enabled || MineRocks.Enabled ||
                   Plants.Enabled || TreeBases.Enabled || TreeLogs.Enabled;
        }

        /// <summary>
        /// Builds the comma-separated list of enabled labels for the startup log, in declaration
        /// order.
        /// </summary>
        private static string EnabledLabels()
        {
            var labels = new List<string>();
            AddLabel(labels, Fireplaces);
            AddLabel(labels, Doors);
            AddLabel(labels, Chairs);
            AddLabel(labels, Beds);
            AddLabel(labels, Containers);
            AddLabel(labels, ItemDrops);
            AddLabel(labels, Pickables);
            AddLabel(labels, Smelters);
            AddLabel(labels, CookingStations);
            AddLabel(labels, Pieces);
            AddLabel(labels, WearNTears);
            AddLabel(labels, Characters);
            AddLabel(labels, Destructibles);
            AddLabel(labels, MineRocks);
            AddLabel(labels, Plants);
            AddLabel(labels, TreeBases);
            AddLabel(labels, TreeLogs);
            return string.Join(", ", labels.ToArray());
        }

        private static void AddLabel<T>(List<string> labels, LiveSet<T> set) where T : Component
        {
            if (set.Enabled) labels.Add(set.Label);
        }

        /// <summary>
        /// Holds the reflected static fields of one closed Entry&lt;T&gt;; Valid requires all three
        /// to be non-null.
        /// </summary>
        private sealed class CacheEntryFields
        {
            internal FieldInfo Items;
            internal FieldInfo RefreshedAt;
            internal FieldInfo Initialized;
        }

        /// <summary>
        /// Per-type registry. Items holds every registered component not yet pruned, Snapshot is
        /// the active subset last built by Refresh, and Dirty says Items gained or lost entries
        /// since then.
        /// </summary>
        private sealed class LiveSet<T> where T : Component
        {
            internal readonly string Label;
            internal CacheEntryFields Entry;
            /// <summary>
            /// False until Configure binds the fields; later steps may turn it off, and nothing
            /// after Configure turns it back on.
            /// </summary>
            internal bool Enabled;
            internal readonly HashSet<T> Items = new HashSet<T>();
            internal T[] Snapshot = Array.Empty<T>();
            /// <summary>
            /// Starts true so the first Tick builds a snapshot even if nothing has registered yet.
            /// </summary>
            internal bool Dirty = true;

            internal LiveSet(string label)
            {
                Label = label;
            }
        }
    }
}
