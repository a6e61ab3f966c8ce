/*
 * Shows the food a resident carries to a meal in its right hand, and can play the consume effect
 * when it eats. Harmony hooks on the meal routine record the withdrawn or eaten food in a
 * per-controller state. A prefix on the controller's hand-matching method then draws that food
 * either through the native right-hand item slot or, when the prefab has no attach point or
 * nothing is seen near the hand, as a mesh-only copy parented to the hand bone. The owner
 * publishes the fallback choice in two ZDO keys, and a postfix on the controller's Update rebuilds
 * the copy on each peer from them. Ending or restarting a meal search drops the state and restores
 * the humanoid's real right item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Client/server visual parity for resident meal food. Solbero supplies the
    /// food instance being used for a meal; this class only presents that same item.
    /// </summary>
    internal static class MealFoodVisualTuning
    {
        /// <summary>
        /// ZDO keys written only by the object's owner (see SetNetworkFallback) and read on every
        /// peer in ControllerUpdatePostfix; together they say whether the mesh copy is in use and
        /// for which prefab.
        /// </summary>
        private const string FallbackPrefabKey = "isl_meal_visual_prefab";
        private const string FallbackEnabledKey = "isl_meal_visual_fallback";
        /// <summary>
        /// Gates the hand visual; the eat effect is gated separately by _eatSound, so turning one
        /// off leaves the other working.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _eatSound;
        private static ManualLogSource _log;
        /// <summary>
        /// Reflection handles filled once by Initialize; the hooks read them and check for null
        /// where a binding is optional.
        /// </summary>
        private static Type _controllerType;
        private static Type _mealsType;
        private static FieldInfo _mealSettlerField;
        private static FieldInfo _mealFoodNameField;
        private static FieldInfo _controllerInventoryField;
        private static FieldInfo _controllerBodyField;
        private static PropertyInfo _combatOwnsMovementProperty;
        private static MethodInfo _matchVisualHands;
        private static MethodInfo _controllerUpdate;
        private static FieldInfo _visRightItemField;
        private static FieldInfo _visRightItemInstanceField;
        private static MethodInfo _visUpdateVisuals;
        private static FieldInfo _humanoidRightItemField;
        private static FieldInfo _humanoidVisEquipmentField;
        private static MethodInfo _stableHashMethod;
        private static FieldInfo _attachOverrideField;
        private static FieldInfo _consumeEffectsField;
        private static MethodInfo _consumeEffectsCreate;
        /// <summary>
        /// Keyed by the settler controller object; as a weak table, an entry goes away once its
        /// controller is collected, so removed residents need no explicit cleanup here.
        /// </summary>
        private static readonly ConditionalWeakTable<object, MealVisualState> States =
            new ConditionalWeakTable<object, MealVisualState>();
        /// <summary>
        /// Set only while RestoreNormalRightHand runs, so MatchVisualHandsPrefix lets the original
        /// method through during a restore; ThreadStatic gives each thread its own copy.
        /// </summary>
        [ThreadStatic] private static bool _restoring;

        /// <summary>
        /// Binds both config entries, resolves types, fields and methods by name, and installs the
        /// hooks; it must run before any hook fires, since the hooks rely on the fields it sets. If
        /// the settler types or any required binding checked below is missing, it logs a warning
        /// and installs nothing.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Visual", "MealFoodInHand", true,
                "Show the exact food a resident fetched in its hand while walking to a meal seat and during the eating animation. This is visual only and does not equip the food as a weapon/tool.");
            _eatSound = config.Bind("Visual", "MealEatSound", true,
                "Play Valheim's normal consume/eating effect whenever a resident performs its eat animation during a meal.");

            // Both types are looked up by name at runtime, so this code still loads when they are
            // absent.
            _controllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _mealsType = AccessTools.TypeByName("Solbero.SettlerMeals");
            if (_controllerType == null || _mealsType == null)
            {
                _log.LogWarning("[MEAL-VISUAL] Solbero meal/controller types unavailable; meal presentation disabled.");
                return;
            }

            _mealSettlerField = AccessTools.Field(_mealsType, "_settler");
            _mealFoodNameField = AccessTools.Field(_mealsType, "_mealFoodName");
            _controllerInventoryField = AccessTools.Field(_controllerType, "_inv");
            _controllerBodyField = AccessTools.Field(_controllerType, "_body");
            _combatOwnsMovementProperty = AccessTools.Property(_controllerType, "CombatOwnsMovement");
            _matchVisualHands = AccessTools.Method(_controllerType, "MatchVisualHandsToRealHands", Type.EmptyTypes);
            _controllerUpdate = AccessTools.Method(_controllerType, "Update", Type.EmptyTypes);
            _visRightItemField = AccessTools.Field(typeof(VisEquipment), "m_rightItem");
            // The field holding the spawned right-hand object is found by pattern: the first
            // instance field whose name contains "right", "item" and "instance" and whose type is
            // a GameObject or Component. It stays null if none matches, which only disables the
            // first check in NativeHandVisualLooksUsable.
            _visRightItemInstanceField = typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(f =>
                {
                    string lower = f.Name.ToLowerInvariant();
                    return lower.Contains("right") && lower.Contains("item") && lower.Contains("instance") &&
                           (typeof(GameObject).IsAssignableFrom(f.FieldType) || typeof(Component).IsAssignableFrom(f.FieldType));
                });
            _visUpdateVisuals = AccessTools.Method(typeof(VisEquipment), "UpdateVisuals", Type.EmptyTypes);
            _humanoidRightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
            _humanoidVisEquipmentField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
            Type stringExtensions = AccessTools.TypeByName("StringExtensionMethods");
            _stableHashMethod = stringExtensions != null
                ? AccessTools.Method(stringExtensions, "GetStableHashCode", new[] { typeof(string) })
                : null;
            // If the nested type is not found here, NeedsFallback retries the lookup on the
            // runtime type of the item's shared data.
            Type sharedDataType = typeof(ItemDrop.ItemData).GetNestedType("SharedData", BindingFlags.Public | BindingFlags.NonPublic);
            if (sharedDataType != null)
                _attachOverrideField = AccessTools.Field(sharedDataType, "m_attachOverride");
            _consumeEffectsField = AccessTools.Field(typeof(Humanoid), "m_consumeItemEffects");
            // Create is matched by its exact six-parameter signature; if any parameter type
            // differs, the eat-sound hook is not installed.
            if (_consumeEffectsField != null)
                _consumeEffectsCreate = AccessTools.Method(_consumeEffectsField.FieldType, "Create",
                    new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID) });

            MethodInfo withdraw = AccessTools.Method(_mealsType, "Withdraw", Type.EmptyTypes);
            // Overloads are picked by parameter count only: the first method with that name and
            // four (or, below, two) parameters.
            MethodInfo tryStartEating = _mealsType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "TryStartEating" && m.GetParameters().Length == 4);
            MethodInfo clearState = AccessTools.Method(_mealsType, "ClearMealState", Type.EmptyTypes);
            MethodInfo startLookingFor = _mealsType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "StartLookingFor" && m.GetParameters().Length == 2);
            MethodInfo playEatAnimation = AccessTools.Method(_mealsType, "PlayEatAnimation", Type.EmptyTypes);

            // Only these bindings are required; the food name, body, combat property, Update,
            // attach override, consume effects and the rest are optional, and their uses check for
            // null.
            if (_mealSettlerField == null || _controllerInventoryField == null || _matchVisualHands == null ||
                _visRightItemField == null || withdraw == null || tryStartEating == null || clearState == null)
            {
                _log.LogWarning("[MEAL-VISUAL] Required Solbero/VisEquipment bindings unavailable; meal presentation disabled.");
                return;
            }

            try
            {
                harmony.Patch(withdraw, postfix: new HarmonyMethod(typeof(MealFoodVisualTuning), nameof(WithdrawPostfix)));
                harmony.Patch(tryStartEating, postfix: new HarmonyMethod(typeof(MealFoodVisualTuning), nameof(TryStartEatingPostfix)));
                harmony.Patch(clearState, prefix: new HarmonyMethod(typeof(MealFoodVisualTuning), nameof(ClearMealStatePrefix)));
                if (startLookingFor != null)
                    harmony.Patch(startLookingFor, prefix: new HarmonyMethod(typeof(MealFoodVisualTuning), nameof(StartLookingForPrefix)));

                // Runs first among prefixes so that, when it returns false, the hand matching is
                // skipped before other prefixes can redraw the right hand.
                harmony.Patch(_matchVisualHands,
                    prefix: new HarmonyMethod(typeof(MealFoodVisualTuning), nameof(MatchVisualHandsPrefix)) { priority = Priority.First });
                if (_controllerUpdate != null)
                    harmony.Patch(_controllerUpdate, postfix: new HarmonyMethod(typeof(MealFoodVisualTuning), nameof(ControllerUpdatePostfix)));
                if (playEatAnimation != null && _consumeEffectsField != null && _consumeEffectsCreate != null)
                    harmony.Patch(playEatAnimation, postfix: new HarmonyMethod(typeof(MealFoodVisualTuning), nameof(PlayEatAnimationPostfix)));
                VerboseLogBridge.LogVerbose(_log, "[MEAL-VISUAL] Meal food remains visible from storage to seat; native right-hand visuals are verified at runtime and missing/misplaced foods use an attach-aligned mesh-only fallback. Eat gestures play the vanilla consume effect when enabled.");
            }
            catch (Exception ex)
            {
                _log.LogError("[MEAL-VISUAL] Failed to install meal presentation hooks: " + ex);
            }
        }

        /// <summary>
        /// True only when both the plugin-wide switch and this feature's switch exist and are on;
        /// the prefixes that clear state do not check it, so cleanup still runs after the feature
        /// is turned off.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;

        /// <summary>
        /// __result is taken as the number of items withdrawn; zero or less means nothing reached
        /// the pack. The food shown is looked up in the resident's own pack by the meal's food
        /// name, so it is the stack the resident now carries, marked as not yet eating.
        /// </summary>
        private static void WithdrawPostfix(object __instance, int __result)
        {
            if (!Active || __instance == null || __result <= 0) return;
            try
            {
                object settler = _mealSettlerField.GetValue(__instance);
                if (settler == null) return;
                string sharedName = _mealFoodNameField != null ? _mealFoodNameField.GetValue(__instance) as string : null;
                ItemDrop.ItemData food = FindFoodInPack(settler, sharedName);
                if (food != null) SetMealVisual(settler, food, false);
            }
            catch (Exception ex) { LogOnce("withdraw", ex); }
        }

        /// <summary>
        /// Uses the first argument that is an item as the food being eaten and shows it with Eating
        /// set; when no argument is an item, only an existing state is flagged as eating, so
        /// MatchVisualHandsPrefix keeps drawing it after the food leaves the pack. No result is
        /// read, so this acts whether or not eating started.
        /// </summary>
        private static void TryStartEatingPostfix(object __instance, object[] __args)
        {
            if (!Active || __instance == null) return;
            try
            {
                object settler = _mealSettlerField.GetValue(__instance);
                if (settler == null) return;
                ItemDrop.ItemData fallback = null;
                if (__args != null)
                    for (int i = 0; i < __args.Length; i++)
                    {
                        fallback = __args[i] as ItemDrop.ItemData;
                        if (fallback != null) break;
                    }

                if (fallback != null) SetMealVisual(settler, fallback, true);
                else if (States.TryGetValue(settler, out MealVisualState state)) state.Eating = true;
            }
            catch (Exception ex) { LogOnce("eat-start", ex); }
        }

        /// <summary>
        /// Checks only the eat-sound switch, not Active, so the sound can play with the hand visual
        /// off. The effect list is created at the body's position with identity rotation, no
        /// parent, scale 1, variant -1 and a default id.
        /// </summary>
        private static void PlayEatAnimationPostfix(object __instance)
        {
            if (_eatSound == null || !_eatSound.Value || __instance == null || _mealSettlerField == null ||
                _controllerBodyField == null || _consumeEffectsField == null || _consumeEffectsCreate == null) return;
            try
            {
                object settler = _mealSettlerField.GetValue(__instance);
                Humanoid body = settler != null ? _controllerBodyField.GetValue(settler) as Humanoid : null;
                if (body == null) return;
                object effects = _consumeEffectsField.GetValue(body);
                if (effects == null) return;
                Transform bodyTransform = body.transform;
                _consumeEffectsCreate.Invoke(effects,
                    new object[] { bodyTransform.position, Quaternion.identity, null, 1f, -1, default(ZDOID) });
            }
            catch (Exception ex) { LogOnce("eat-sound", ex); }
        }

        /// <summary>
        /// Both prefixes run before the original method, while the meal still references its
        /// settler, and remove the visual with the hand restored to the humanoid's real right item.
        /// </summary>
        private static void StartLookingForPrefix(object __instance)
        {
            if (__instance == null || _mealSettlerField == null) return;
            object settler = _mealSettlerField.GetValue(__instance);
            if (settler != null) ClearVisual(settler, true);
        }

        private static void ClearMealStatePrefix(object __instance)
        {
            if (__instance == null || _mealSettlerField == null) return;
            object settler = _mealSettlerField.GetValue(__instance);
            if (settler != null) ClearVisual(settler, true);
        }

        /// <summary>
        /// Replaces the controller's hand matching while a meal visual is recorded; true runs the
        /// original, false skips it so the food stays in hand. Order matters: combat first hands
        /// the right hand back, then a food no longer in the pack (and not being eaten) drops the
        /// state, and only then is the food drawn.
        /// </summary>
        private static bool MatchVisualHandsPrefix(object __instance)
        {
            if (_restoring || !Active || __instance == null) return true;
            if (!States.TryGetValue(__instance, out MealVisualState state)) return true;
            if (state == null || string.IsNullOrEmpty(state.PrefabName)) return true;

            try
            {
                if (CombatOwnsMovement(__instance))
                {
                    DestroyFallback(state);
                    RestoreNormalRightHand(__instance);
                    return true;
                }

                // Example: when the resident eats its last piece, TryStartEatingPostfix has set
                // Eating, so this pack lookup is skipped and the food stays visible through the
                // animation.
                if (!state.Eating && FindFoodInPack(__instance, state.SharedName) == null)
                {
                    // restore is false because returning true next lets the original method set
                    // the hands from the real equipment.
                    ClearVisual(__instance, false);
                    return true;
                }

                if (state.UseFallback)
                {
                    // A hash of zero empties the native right-hand slot so only the mesh copy is
                    // drawn.
                    ApplyRightHandHash(__instance, 0);
                    EnsureFallback(__instance, state.PrefabName);
                    return false;
                }

                // The native item is re-checked on every call, so a visual that later disappears
                // or drifts from the hand switches to the copy at that point.
                DestroyFallback(state);
                ApplyRightHandHash(__instance, state.PrefabHash);
                if (!NativeHandVisualLooksUsable(__instance, state))
                    SwitchToFallback(__instance, state, "native visual missing or not attached to the right hand");
                return false;
            }
            catch (Exception ex)
            {
                LogOnce("draw", ex);
                return true;
            }
        }

        /// <summary>
        /// Runs on every peer at each controller update and mirrors the owner's fallback choice
        /// from the ZDO; on the owner, EnsureFallback returns early when the copy already matches,
        /// so this mostly acts on other clients. A cleared key, an empty prefab name or combat
        /// removes the local copy but keeps the state.
        /// </summary>
        private static void ControllerUpdatePostfix(object __instance)
        {
            if (!Active || __instance == null) return;
            try
            {
                Component component = __instance as Component;
                if (component == null) return;
                ZNetView view = component.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ZDO zdo = view.GetZDO();
                if (zdo == null) return;

                bool networkedFallback = zdo.GetBool(FallbackEnabledKey, false);
                string networkedPrefab = networkedFallback
                    ? zdo.GetString(FallbackPrefabKey, string.Empty)
                    : string.Empty;
                if (!networkedFallback || string.IsNullOrEmpty(networkedPrefab) || CombatOwnsMovement(__instance))
                {
                    if (States.TryGetValue(__instance, out MealVisualState state)) DestroyFallback(state);
                    return;
                }

                // This is intentionally fail-safe. On a remote/human client, the
                // owner's fallback decision is recreated locally from ZDO without
                // touching the owner-only native right-hand VisEquipment contract.
                MealVisualState remoteState = States.GetOrCreateValue(__instance);
                remoteState.UseFallback = true;
                // The name is recorded after EnsureFallback, which compares it with the copy
                // already shown, so a switch to another food rebuilds the copy.
                EnsureFallback(__instance, networkedPrefab);
                remoteState.PrefabName = networkedPrefab;
            }
            catch (Exception ex) { LogOnce("fallback-sync", ex); }
        }

        /// <summary>
        /// Records the food in the controller's state, publishes the fallback choice, then draws it
        /// as the mesh copy or through the native right-hand hash. A change of prefab destroys the
        /// old copy first so EnsureFallback cannot keep showing the previous food. Example: a
        /// prefab with a child named "attach" gives useFallback false, so the hash is applied and
        /// checked; if no renderer shows up near the hand, SwitchToFallback takes over.
        /// </summary>
        private static void SetMealVisual(object controller, ItemDrop.ItemData food, bool eating)
        {
            if (controller == null || food == null || food.m_shared == null || food.m_dropPrefab == null) return;
            string prefabName = food.m_dropPrefab.name;
            if (string.IsNullOrEmpty(prefabName)) return;

            int hash = StableHash(prefabName);
            bool useFallback = NeedsFallback(food);
            MealVisualState state = States.GetOrCreateValue(controller);
            if (state.PrefabName != prefabName) DestroyFallback(state);

            state.SharedName = food.m_shared.m_name;
            state.PrefabName = prefabName;
            state.PrefabHash = hash;
            state.Eating = eating;
            state.UseFallback = useFallback;

            SetNetworkFallback(controller, useFallback ? prefabName : string.Empty, useFallback);
            if (useFallback)
            {
                ApplyRightHandHash(controller, 0);
                EnsureFallback(controller, prefabName);
                return;
            }

            DestroyFallback(state);
            // A zero hash would empty the hand, so nothing native is applied for it.
            if (hash != 0)
            {
                ApplyRightHandHash(controller, hash);
                if (!NativeHandVisualLooksUsable(controller, state))
                {
                    SwitchToFallback(controller, state, "native visual missing or not attached to the right hand");
                    return;
                }
                LogVisualPath(prefabName, "native right-hand attachment");
            }
        }

        /// <summary>
        /// Returns false, meaning the native slot can hold the item, when the shared data has a
        /// non-zero attach override or any transform in the drop prefab, its root included, is
        /// named like an attach point; otherwise true. An error in either check is ignored and the
        /// next check runs.
        /// </summary>
        private static bool NeedsFallback(ItemDrop.ItemData food)
        {
            if (food?.m_shared == null || food.m_dropPrefab == null) return false;
            try
            {
                if (_attachOverrideField == null)
                    _attachOverrideField = AccessTools.Field(food.m_shared.GetType(), "m_attachOverride");
                object attach = _attachOverrideField?.GetValue(food.m_shared);
                if (attach != null && Convert.ToInt32(attach) != 0) return false;
            }
            catch { }

            try
            {
                foreach (Transform t in food.m_dropPrefab.GetComponentsInChildren<Transform>(true))
                {
                    string compact = t.name.Replace("_", "").Replace("-", "").ToLowerInvariant();
                    // Names are compared after removing underscores and hyphens and lowering case,
                    // so "Attach_Point" becomes "attachpoint" and counts by its start, and
                    // "hand_attach" counts by its ending.
                    if (compact == "attach" || compact.StartsWith("attach") || compact.EndsWith("attach")) return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Only the owner writes, and each key is written only when its value differs, so repeated
        /// calls with the same choice leave the ZDO untouched. A null prefab name is stored as
        /// empty.
        /// </summary>
        private static void SetNetworkFallback(object controller, string prefabName, bool fallback)
        {
            if (!(controller is Component component) || component == null) return;
            ZNetView view = component.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            string currentPrefab = zdo.GetString(FallbackPrefabKey, string.Empty);
            bool current = zdo.GetBool(FallbackEnabledKey, false);
            if (currentPrefab != (prefabName ?? string.Empty)) zdo.Set(FallbackPrefabKey, prefabName ?? string.Empty);
            if (current != fallback) zdo.Set(FallbackEnabledKey, fallback);
        }

        /// <summary>
        /// Builds a render-only copy of the item prefab under the resident's right hand, unless a
        /// copy for the same prefab already exists. The hand is cached in the state after the first
        /// lookup. Nothing is built if the body, hand or prefab is not found, and then the state's
        /// copy and name stay unset, so the next call tries again.
        /// </summary>
        private static void EnsureFallback(object controller, string prefabName)
        {
            MealVisualState state = States.GetOrCreateValue(controller);
            if (state.FallbackObject != null && state.PrefabName == prefabName) return;
            DestroyFallback(state);

            if (!(_controllerBodyField?.GetValue(controller) is Humanoid body) || body == null) return;
            Transform hand = state.Hand;
            if (hand == null)
            {
                hand = FindRightHand(body);
                state.Hand = hand;
            }
            if (hand == null) return;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) return;

            // The root starts at the hand's origin with unit scale; AlignFallbackToAuthoredAttach
            // then sets its scale, position and rotation, and the copied meshes go under it.
            GameObject root = new GameObject("SolberoMealVisual_" + prefabName);
            root.transform.SetParent(hand, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            root.layer = body.gameObject.layer;
            AlignFallbackToAuthoredAttach(prefab, root.transform);

            // The root's own transform is not copied (false) because the alignment above has
            // already placed it.
            int copied = CopyRenderComponents(prefab.transform, root.transform, false, root.layer);
            if (copied <= 0)
            {
                UnityEngine.Object.Destroy(root);
                LogVisualPath(prefabName, "fallback requested but prefab contains no supported render mesh");
                return;
            }
            state.FallbackObject = root;
            state.PrefabName = prefabName;
            LogVisualPath(prefabName, "mesh fallback (" + copied + " render mesh" + (copied == 1 ? string.Empty : "es") + ")");
        }

        /// <summary>
        /// Recursively mirrors the source hierarchy: each child gets a new empty GameObject with
        /// the same name and local transform, and only mesh rendering is copied, with no colliders,
        /// scripts or other components. A skinned mesh is drawn through a plain MeshFilter and
        /// MeshRenderer, so it shows as a static mesh without its bones. Returns how many meshes
        /// were copied across the tree; zero means nothing visible.
        /// </summary>
        private static int CopyRenderComponents(Transform source, Transform target, bool copyTransform, int layer)
        {
            if (source == null || target == null) return 0;
            if (copyTransform)
            {
                target.localPosition = source.localPosition;
                target.localRotation = source.localRotation;
                target.localScale = source.localScale;
            }

            int copied = 0;
            MeshFilter meshFilter = source.GetComponent<MeshFilter>();
            MeshRenderer meshRenderer = source.GetComponent<MeshRenderer>();
            if (meshFilter != null && meshRenderer != null && meshFilter.sharedMesh != null)
            {
                MeshFilter newFilter = target.gameObject.AddComponent<MeshFilter>();
                newFilter.sharedMesh = meshFilter.sharedMesh;
                MeshRenderer newRenderer = target.gameObject.AddComponent<MeshRenderer>();
                newRenderer.sharedMaterials = meshRenderer.sharedMaterials;
                newRenderer.enabled = meshRenderer.enabled;
                newRenderer.shadowCastingMode = meshRenderer.shadowCastingMode;
                newRenderer.receiveShadows = meshRenderer.receiveShadows;
                copied++;
            }
            else
            {
                SkinnedMeshRenderer skinned = source.GetComponent<SkinnedMeshRenderer>();
                if (skinned != null && skinned.sharedMesh != null)
                {
                    MeshFilter newFilter = target.gameObject.AddComponent<MeshFilter>();
                    newFilter.sharedMesh = skinned.sharedMesh;
                    MeshRenderer newRenderer = target.gameObject.AddComponent<MeshRenderer>();
                    newRenderer.sharedMaterials = skinned.sharedMaterials;
                    newRenderer.enabled = skinned.enabled;
                    newRenderer.shadowCastingMode = skinned.shadowCastingMode;
                    newRenderer.receiveShadows = skinned.receiveShadows;
                    copied++;
                }
            }

            // Every copied object takes the body's layer so the copy is drawn with the character.
            target.gameObject.layer = layer;
            for (int i = 0; i < source.childCount; i++)
            {
                Transform sourceChild = source.GetChild(i);
                GameObject child = new GameObject(sourceChild.name);
                child.layer = layer;
                child.transform.SetParent(target, false);
                copied += CopyRenderComponents(sourceChild, child.transform, true, layer);
            }
            return copied;
        }

        /// <summary>
        /// Places the copy so the prefab's attach marker sits at the hand's origin with its
        /// rotation cancelled. Example: with unit scale and a marker at local (0, 0.1, 0) without
        /// rotation, the root gets identity rotation and position (0, -0.1, 0), moving the marker
        /// onto the hand. Without a marker a fixed small offset is used; if the math throws, the
        /// root goes to the hand origin.
        /// </summary>
        private static void AlignFallbackToAuthoredAttach(GameObject prefab, Transform root)
        {
            if (prefab == null || root == null) return;
            Transform attach = FindAttachMarker(prefab.transform);
            root.localScale = prefab.transform.localScale;
            if (attach == null)
            {
                root.localPosition = new Vector3(0f, 0.035f, 0.015f);
                root.localRotation = Quaternion.identity;
                return;
            }

            try
            {
                // Marker position and rotation are taken relative to the prefab root, so the
                // root's own placement as an asset does not enter the result.
                Vector3 attachLocal = prefab.transform.InverseTransformPoint(attach.position);
                Quaternion attachLocalRotation = Quaternion.Inverse(prefab.transform.rotation) * attach.rotation;
                root.localRotation = Quaternion.Inverse(attachLocalRotation);
                // InverseTransformPoint removes the prefab's scale, so it is applied again to
                // match the root scale set above.
                Vector3 scaledAttach = Vector3.Scale(root.localScale, attachLocal);
                root.localPosition = -(root.localRotation * scaledAttach);
            }
            catch
            {
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// An exact "attach" name (after removing underscores and hyphens, lower case) wins at
        /// once; otherwise the first transform whose name contains "attach" is returned, or null.
        /// The root itself is never a candidate.
        /// </summary>
        private static Transform FindAttachMarker(Transform root)
        {
            if (root == null) return null;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            Transform fallback = null;
            for (int i = 0; i < all.Length; i++)
            {
                Transform candidate = all[i];
                if (candidate == null || candidate == root) continue;
                string compact = candidate.name.Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
                if (compact == "attach") return candidate;
                if (fallback == null && compact.Contains("attach")) fallback = candidate;
            }
            return fallback;
        }

        /// <summary>
        /// First, the spawned right-item object, if that field was found, must have an enabled,
        /// active renderer near the hand; failing that, any such renderer under the hand counts,
        /// except ones inside the mesh copy. Returns false when the body or hand cannot be found.
        /// </summary>
        private static bool NativeHandVisualLooksUsable(object controller, MealVisualState state)
        {
            if (!(_controllerBodyField?.GetValue(controller) is Humanoid body) || body == null) return false;
            Transform hand = state != null ? state.Hand : null;
            if (hand == null)
            {
                hand = FindRightHand(body);
                if (state != null) state.Hand = hand;
            }
            if (hand == null) return false;

            VisEquipment visEq = _humanoidVisEquipmentField?.GetValue(body) as VisEquipment;
            if (visEq != null && _visRightItemInstanceField != null)
            {
                try
                {
                    object instanceValue = _visRightItemInstanceField.GetValue(visEq);
                    GameObject instance = instanceValue as GameObject;
                    if (instance == null && instanceValue is Component c) instance = c.gameObject;
                    if (instance != null && HasUsableRenderer(instance, hand)) return true;
                }
                catch { }
            }

            Renderer[] renderers = hand.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (state != null && state.FallbackObject != null && renderer.transform.IsChildOf(state.FallbackObject.transform)) continue;
                if (RendererNearHand(renderer, hand)) return true;
            }
            return false;
        }

        private static bool HasUsableRenderer(GameObject go, Transform hand)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && RendererNearHand(renderer, hand)) return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts a renderer whose bounds centre lies within 0.8 units of the hand and whose size
        /// vector has a squared length of at most 12. Example: bounds of size (3, 2, 1) give 9 + 4
        /// + 1 = 14, so the renderer is rejected even when centred on the hand. If reading the
        /// bounds throws, the renderer is accepted.
        /// </summary>
        private static bool RendererNearHand(Renderer renderer, Transform hand)
        {
            if (renderer == null || hand == null) return false;
            try
            {
                Bounds b = renderer.bounds;
                // Spatial acceptance prevents hidden third-person props that merely
                // remain attached to the transform slot from suppressing fallback.
                if (Vector3.Distance(b.center, hand.position) > 0.8f) return false;
                if (b.size.sqrMagnitude > 12f) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Marks the state, publishes the choice, empties the native slot and builds the copy, in
        /// that order; the network key is set first, so other peers follow even if the copy cannot
        /// be built locally.
        /// </summary>
        private static void SwitchToFallback(object controller, MealVisualState state, string reason)
        {
            if (controller == null || state == null || string.IsNullOrEmpty(state.PrefabName)) return;
            state.UseFallback = true;
            SetNetworkFallback(controller, state.PrefabName, true);
            ApplyRightHandHash(controller, 0);
            EnsureFallback(controller, state.PrefabName);
            LogVisualPath(state.PrefabName, "mesh fallback: " + reason);
        }

        /// <summary>
        /// Looks first for a Transform field on the visual equipment whose name holds "right" and
        /// "hand". Failing that, it scans the body hierarchy twice after removing underscores, dots
        /// and hyphens and lowering case: pass one wants an exact name such as "righthand",
        /// "handright", "handr" or "rhand" (so "Hand_R" matches), pass two any name containing
        /// "right" and "hand", or "handr". The first match in hierarchy order wins; null if none.
        /// </summary>
        private static Transform FindRightHand(Humanoid body)
        {
            if (body == null) return null;
            try
            {
                VisEquipment visEq = _humanoidVisEquipmentField?.GetValue(body) as VisEquipment;
                FieldInfo[] fields = visEq == null ? Array.Empty<FieldInfo>() : visEq.GetType()
                    .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (!typeof(Transform).IsAssignableFrom(field.FieldType)) continue;
                    string name = field.Name.ToLowerInvariant();
                    if (name.Contains("right") && name.Contains("hand") &&
                        field.GetValue(visEq) is Transform value && value != null) return value;
                }
            }
            catch { }

            Transform[] all = body.GetComponentsInChildren<Transform>(true);
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                string n = t.name.Replace("_", "").Replace(".", "").Replace("-", "").ToLowerInvariant();
                bool match = pass == 0
                    ? n == "righthand" || n == "handright" || n == "handr" || n == "rhand"
                    : (n.Contains("right") && n.Contains("hand")) || n.Contains("handr");
                if (match) return t;
            }
            return null;
        }

        /// <summary>
        /// Unity defers Destroy until after the current frame's update, but the reference is
        /// cleared now so later checks treat the copy as gone.
        /// </summary>
        private static void DestroyFallback(MealVisualState state)
        {
            if (state == null) return;
            if (state.FallbackObject != null) UnityEngine.Object.Destroy(state.FallbackObject);
            state.FallbackObject = null;
        }

        /// <summary>
        /// Only consumables with a positive stack and a positive food, stamina or eitr value
        /// qualify. With a shared name, an exact match is returned, else the first qualifying item;
        /// with no name, the first qualifying item is returned at once. Null when the inventory
        /// cannot be read or holds no food.
        /// </summary>
        private static ItemDrop.ItemData FindFoodInPack(object controller, string sharedName)
        {
            if (controller == null || _controllerInventoryField == null) return null;
            if (!(_controllerInventoryField.GetValue(controller) is Inventory inventory)) return null;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null) return null;
            ItemDrop.ItemData fallback = null;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_stack <= 0 || item.m_shared == null || item.m_dropPrefab == null) continue;
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) continue;
                if (!string.IsNullOrEmpty(sharedName))
                {
                    if (item.m_shared.m_name == sharedName) return item;
                    if (fallback == null) fallback = item;
                }
                else if (fallback == null) return item;
            }
            return fallback;
        }

        /// <summary>
        /// A missing property counts as not in combat; any non-bool value also gives false.
        /// </summary>
        private static bool CombatOwnsMovement(object controller)
        {
            if (_combatOwnsMovementProperty == null) return false;
            object value = _combatOwnsMovementProperty.GetValue(controller, null);
            return value is bool b && b;
        }

        /// <summary>
        /// Sets the right-item hash on the visual equipment and in the ZDO, then redraws, without
        /// equipping anything; only the owner does this. The visual equipment comes from the
        /// controller's object or else from its body. When the ZDO already holds the hash, nothing
        /// is written or redrawn; the comparison is against the ZDO, not the field.
        /// </summary>
        private static void ApplyRightHandHash(object controller, int hash)
        {
            if (!(controller is Component component) || component == null) return;
            ZNetView view = component.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            VisEquipment visEq = component.GetComponent<VisEquipment>();
            if (visEq == null && _controllerBodyField?.GetValue(controller) is Humanoid body && body != null)
                visEq = _humanoidVisEquipmentField?.GetValue(body) as VisEquipment;
            if (visEq == null) return;

            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            if (zdo.GetInt(ZDOVars.s_rightItem, 0) == hash) return;

            _visRightItemField.SetValue(visEq, hash);
            zdo.Set(ZDOVars.s_rightItem, hash, false);
            _visUpdateVisuals?.Invoke(visEq, null);
        }

        /// <summary>
        /// Puts back the hash of the humanoid's real right-hand item, or zero when it has none, so
        /// combat and cleanup show the actual weapon or tool. The flag is cleared in finally so an
        /// exception cannot leave MatchVisualHandsPrefix bypassed.
        /// </summary>
        private static void RestoreNormalRightHand(object controller)
        {
            if (controller == null) return;
            try
            {
                _restoring = true;
                Humanoid body = _controllerBodyField?.GetValue(controller) as Humanoid;
                ItemDrop.ItemData weapon = body != null && _humanoidRightItemField != null
                    ? _humanoidRightItemField.GetValue(body) as ItemDrop.ItemData
                    : null;
                int hash = 0;
                if (weapon != null && weapon.m_dropPrefab != null) hash = StableHash(weapon.m_dropPrefab.name);
                ApplyRightHandHash(controller, hash);
            }
            catch (Exception ex) { LogOnce("restore", ex); }
            finally { _restoring = false; }
        }

        /// <summary>
        /// Clears the network keys even when no state exists, so other peers drop their copy;
        /// restore also resets the native right hand.
        /// </summary>
        private static void ClearVisual(object controller, bool restore)
        {
            if (controller == null) return;
            if (States.TryGetValue(controller, out MealVisualState state)) DestroyFallback(state);
            SetNetworkFallback(controller, string.Empty, false);
            States.Remove(controller);
            if (restore) RestoreNormalRightHand(controller);
        }

        /// <summary>
        /// Returns 0 for null or empty input. The game's own hash helper is preferred when it
        /// resolved and returned an int.
        /// </summary>
        private static int StableHash(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            try
            {
                if (_stableHashMethod != null)
                {
                    object hashObject = _stableHashMethod.Invoke(null, new object[] { value });
                    if (hashObject is int stableHash) return stableHash;
                }
            }
            catch { }

            // Same hash as Valheim's GetStableHashCode, used when that helper is
            // unavailable on a modified Valheim build.
            int hash1 = 5381;
            int hash2 = hash1;
            // Two hashes run side by side, hash1 over even positions and hash2 over odd ones,
            // stopping at a null character. Example: for "abc", the first step mixes 'a' into
            // hash1 and 'b' into hash2; the next mixes 'c' into hash1 and breaks at the last
            // index.
            for (int index = 0; index < value.Length && value[index] != '\0'; index += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ value[index];
                if (index == value.Length - 1 || value[index + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ value[index + 1];
            }
            return hash1 + hash2 * 1566083941;
        }

        /// <summary>
        /// Each prefab and path pair is logged once for the life of the process, so per-frame
        /// checks do not flood the log.
        /// </summary>
        private static readonly HashSet<string> LoggedVisualPaths = new HashSet<string>(StringComparer.Ordinal);
        private static void LogVisualPath(string prefab, string path)
        {
            if (_log == null || string.IsNullOrEmpty(prefab)) return;
            if (!LoggedVisualPaths.Add(prefab + "|" + path)) return;
            VerboseLogBridge.LogVerbose(_log, "[MEAL-VISUAL] " + prefab + " -> " + path);
        }

        private static readonly HashSet<string> LoggedFailures = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One warning per stage name for the life of the process; later failures in the same stage
        /// are silent.
        /// </summary>
        private static void LogOnce(string stage, Exception ex)
        {
            if (_log == null || string.IsNullOrEmpty(stage)) return;
            if (!LoggedFailures.Add(stage)) return;
            _log.LogWarning("[MEAL-VISUAL] " + stage + " failed once; falling back to normal presentation: " + ex.Message);
        }

        /// <summary>
        /// Per-controller record of the meal food being shown. SharedName finds the item in the
        /// pack, PrefabName and PrefabHash drive the copy and the native slot, Eating keeps the
        /// food shown after it leaves the pack, UseFallback selects the copy, and Hand caches the
        /// right-hand bone.
        /// </summary>
        private sealed class MealVisualState
        {
            internal string SharedName;
            internal string PrefabName;
            internal int PrefabHash;
            internal bool Eating;
            internal bool UseFallback;
            internal GameObject FallbackObject;
            internal Transform Hand;
        }
    }
}
