/*
 * Lets a settlement manager mark one standing tree as "Never Cut" and makes marked trees ignore
 * impacts from falling logs. Each frame, the Player.Update postfix watches for the management
 * modifier held together with E on a hovered tree. It then sends an RPC through that tree's
 * ZNetView. The view's owner re-checks permission and writes the flag to the tree's ZDO, and
 * IsNeverCut reads that flag back. The ImpactEffect prefix uses the flag to cancel log collisions,
 * and the Hud postfix appends hint lines to the hover text. Initialize must run first, because it
 * sets the logger, the config entry, the reflection bindings and every patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Per-tree professional tree management.
    ///
    /// Ctrl+Use on a standing tree toggles "Never Cut" for that exact tree only.
    ///
    /// "Never Cut" is a real ZDO bool (inn_lagfix_never_cut). It is authenticated by the
    /// tree's owner against the founder / appointed-Leader permission model and stored on
    /// the tree itself. Marked standing trees ignore falling TreeLog impacts, and normal
    /// player chopping is unchanged. Logs and stumps are different objects.
    /// </summary>
    internal static class TreeNeverCutTuning
    {
        /// <summary>
        /// The ZDO bool holding the flag. IsNeverCut reads it, and in this class only Apply writes
        /// it, on the view's owner.
        /// </summary>
        internal const string NeverCutKey = "inn_lagfix_never_cut";
        /// <summary>
        /// The RPC name must match between the Register handler and the InvokeRPC call in Request.
        /// </summary>
        private const string TreeToggleRpc = "InnLagFix_TreeNeverCut_107";

        /// <summary>
        /// Instance ids of ZNetViews that already carry the toggle RPC, so each view registers it
        /// once. An id is removed only when registration throws, which lets a later Register call
        /// retry.
        /// </summary>
        private static readonly HashSet<int> RegisteredViews = new HashSet<int>();
        /// <summary>
        /// Maps a TreeBase instance id to the unscaled time before which further impact-protection
        /// log lines for that tree are suppressed.
        /// </summary>
        private static readonly Dictionary<int, float> NextImpactProtectionLog = new Dictionary<int, float>();
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static MethodInfo _hoverObjectMethod;
        private static FieldInfo _hoverObjectField;
        private static FieldInfo _hudHoverNameField;
        private static PropertyInfo _hudHoverTextProperty;
        private static bool _loggedRpcFailure;
        private static bool _loggedHoverFailure;
        private static bool _loggedHudHoverFailure;
        /// <summary>
        /// A single-entry permission cache keyed by tree id and requester id. Because
        /// _manageCacheUntil starts at zero and Time.unscaledTime is never negative, the first
        /// lookup always misses.
        /// </summary>
        private static int _manageCacheTreeId = int.MinValue;
        private static long _manageCacheRequesterId;
        private static float _manageCacheUntil;
        private static bool _manageCacheResult;
        /// <summary>
        /// Each Harmony patch is applied only when its target method resolves. The impact hook is
        /// wrapped in try/catch, so its failure leaves hover text and Ctrl+Use toggling working.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Lumberjack", "EnableNeverCutTreeToggle", true,
                "Allow settlement founders and appointed Leaders to Ctrl+Use a standing tree and mark that exact tree Never Cut for Solbero lumberjacks and falling TreeLog impacts. Player chopping is unaffected.");
            // Reflection for the hover object is resolved once here, before the Player.Update and
            // Hud postfixes that depend on it are installed.
            BindHoverObject();

            MethodInfo playerUpdate = AccessTools.Method(typeof(Player), "Update", Type.EmptyTypes);
            if (playerUpdate != null)
            {
                harmony.Patch(playerUpdate, postfix: new HarmonyMethod(typeof(TreeNeverCutTuning), nameof(PlayerUpdatePostfix)));
            }

            MethodInfo treeAwake = AccessTools.Method(typeof(TreeBase), "Awake", Type.EmptyTypes);
            if (treeAwake != null)
            {
                harmony.Patch(treeAwake, postfix: new HarmonyMethod(typeof(TreeNeverCutTuning), nameof(TreeAwakePostfix)));
            }

            MethodInfo hudUpdateCrosshair = null;
            _hudHoverNameField = AccessTools.Field(typeof(Hud), "m_hoverName");
            hudUpdateCrosshair = AccessTools.Method(typeof(Hud), "UpdateCrosshair");
            if (hudUpdateCrosshair != null)
            {
                // Run after Valheim / HoverMessages have assigned their normal hover text.
                // Otherwise explanatory hover mods can rebuild m_hoverName after our suffix.
                HarmonyMethod patch = new HarmonyMethod(typeof(TreeNeverCutTuning), nameof(HudUpdateCrosshairPostfix));
                patch.priority = Priority.Last;
                harmony.Patch(
                    hudUpdateCrosshair,
                    postfix: patch);
            }
            VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Hover text binding: Hud.UpdateCrosshair=" + (hudUpdateCrosshair != null ? "OK" : "missing") +
                ", Hud.m_hoverName=" + (_hudHoverNameField != null ? "OK" : "missing") + ".");

            // treeImpact is reset to null on failure, so the verbose summary below reports
            // protection as unavailable.
            MethodInfo treeImpact = null;
            try
            {
                treeImpact = AccessTools.Method(typeof(ImpactEffect), "OnCollisionEnter", new Type[] { typeof(Collision) });
                if (treeImpact != null)
                {
                    harmony.Patch(treeImpact, prefix: new HarmonyMethod(typeof(TreeNeverCutTuning), nameof(TreeImpactPrefix)));
                }
                else
                {
                    _log.LogWarning("[NEVER-CUT] ImpactEffect.OnCollisionEnter(Collision) missing; falling-tree protection is unavailable on this Valheim build.");
                }
            }
            catch (Exception ex)
            {
                treeImpact = null;
                _log.LogWarning("[NEVER-CUT] Falling-tree impact hook failed; Ctrl+Use/hover management remains active. " + ex.GetType().Name + ": " + ex.Message);
            }

            VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Ctrl+Use tree management enabled. 'Never Cut' is per standing tree, persisted on that tree's ZDO, and uses founder/appointed Leader permissions; logs and stumps are unchanged.");

            VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Falling TreeLog impact protection=" + (treeImpact != null ? "active" : "unavailable") +
                "; marked standing trees ignore TreeLog collision damage while player chopping remains unchanged.");

            VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Management coverage is the normal Frith management area OR that settlement's allowed Lumberjack work areas. " +
                "Generated Forbidden hazard anchors remain AI-only exclusions and do not remove tree-management permission.");
        }

        /// <summary>
        /// True only when both the plugin-wide switch and this feature's entry are on. It is false
        /// before Initialize binds _enabled.
        /// </summary>
        private static bool Active
        {
            get
            {
                return Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
            }
        }

        /// <summary>
        /// Returning false skips ImpactEffect.OnCollisionEnter for this collision, so the marked
        /// tree takes no log damage. That happens only when the impacting object has a TreeLog (on
        /// itself, a parent or a child) and the hit collider resolves to a TreeBase whose flag is
        /// set. Every other case returns true and runs the game's normal code.
        /// </summary>
        private static bool TreeImpactPrefix(ImpactEffect __instance, Collision __0)
        {
            if (!Active || __instance == null || __0 == null)
            {
                return true;
            }

            TreeLog log = __instance.GetComponent<TreeLog>() ?? __instance.GetComponentInParent<TreeLog>() ?? __instance.GetComponentInChildren<TreeLog>(true);
            if (log == null)
            {
                return true;
            }

            Collider hitCollider = __0.collider;
            if (hitCollider == null)
            {
                return true;
            }

            TreeBase target = hitCollider.GetComponent<TreeBase>() ?? hitCollider.GetComponentInParent<TreeBase>() ?? hitCollider.GetComponentInChildren<TreeBase>(true);
            if (target == null || !IsNeverCut(target))
            {
                return true;
            }

            // Logging is throttled per tree. For example, a protection at t=10 logs and sets the
            // next time to 13, hits at 11 and 12 stay silent, and a hit at 13.0 logs again. Once
            // the table exceeds 1024 entries it is cleared entirely.
            int targetId = target.GetInstanceID();
            float now = Time.unscaledTime;
            float nextLog;
            if (!NextImpactProtectionLog.TryGetValue(targetId, out nextLog) || now >= nextLog)
            {
                if (NextImpactProtectionLog.Count > 1024)
                {
                    NextImpactProtectionLog.Clear();
                }
                NextImpactProtectionLog[targetId] = now + 3f;
                VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Protected " + target.gameObject.name + " from falling/rolling TreeLog impact " + log.gameObject.name + ".");
            }
            return false;
        }

        /// <summary>
        /// Resolves the tree in this order: on the object itself, then its ancestors, then its
        /// descendants including inactive ones.
        /// </summary>
        internal static bool IsNeverCut(GameObject what)
        {
            if (!Active || what == null)
            {
                return false;
            }
            return IsNeverCut(what.GetComponent<TreeBase>() ?? what.GetComponentInParent<TreeBase>() ?? what.GetComponentInChildren<TreeBase>(true));
        }

        /// <summary>
        /// A null tree, a missing or invalid view, a null ZDO or any exception all read as not
        /// marked. That means failures leave the tree unprotected.
        /// </summary>
        internal static bool IsNeverCut(TreeBase tree)
        {
            if (!Active || tree == null)
            {
                return false;
            }
            ZNetView view = ViewOf(tree);
            if (view == null || !view.IsValid())
            {
                return false;
            }
            try
            {
                ZDO zdo = view.GetZDO();
                return zdo != null && zdo.GetBool(NeverCutKey, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same lookup order as the other resolvers: self, parents, then children including
        /// inactive ones.
        /// </summary>
        private static ZNetView ViewOf(TreeBase tree)
        {
            if (tree == null) return null;
            return tree.GetComponent<ZNetView>() ?? tree.GetComponentInParent<ZNetView>() ?? tree.GetComponentInChildren<ZNetView>(true);
        }

        /// <summary>
        /// Picks the first parameterless Player method named GetHoverObject or GetHoveringObject
        /// that returns a GameObject. Separately, it picks the first GameObject-typed instance
        /// field whose lowercased name contains "hover".
        /// </summary>
        private static void BindHoverObject()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _hoverObjectMethod = typeof(Player).GetMethods(flags).FirstOrDefault(delegate(MethodInfo m)
            {
                return (string.Equals(m.Name, "GetHoverObject", StringComparison.Ordinal) || string.Equals(m.Name, "GetHoveringObject", StringComparison.Ordinal))
                    && m.GetParameters().Length == 0
                    && typeof(GameObject).IsAssignableFrom(m.ReturnType);
            });
            _hoverObjectField = typeof(Player).GetFields(flags).FirstOrDefault(delegate(FieldInfo f)
            {
                string n = f.Name.ToLowerInvariant();
                return typeof(GameObject).IsAssignableFrom(f.FieldType) && n.IndexOf("hover", StringComparison.Ordinal) >= 0;
            });
            VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Hover binding: method=" + (_hoverObjectMethod != null ? _hoverObjectMethod.Name : "none") + ", field=" + (_hoverObjectField != null ? _hoverObjectField.Name : "none") + ".");
        }

        /// <summary>
        /// The bound method is tried first. If it returns null without throwing, that null is
        /// returned and the field is not consulted. The field is used only when the method is
        /// unbound or throws. The warning is logged once, when neither source produced a value.
        /// </summary>
        private static GameObject HoveredObject(Player player)
        {
            if (player == null) return null;
            try
            {
                if (_hoverObjectMethod != null) return _hoverObjectMethod.Invoke(player, null) as GameObject;
            }
            catch { }
            try
            {
                if (_hoverObjectField != null) return _hoverObjectField.GetValue(player) as GameObject;
            }
            catch { }
            if (!_loggedHoverFailure)
            {
                _loggedHoverFailure = true;
                _log.LogWarning("[NEVER-CUT] Could not read Player hover object; Ctrl+Use tree toggling is unavailable on this Valheim build.");
            }
            return null;
        }

        private static TreeBase HoveredTree(Player player)
        {
            GameObject hover = HoveredObject(player);
            if (hover == null) return null;
            return hover.GetComponent<TreeBase>() ?? hover.GetComponentInParent<TreeBase>() ?? hover.GetComponentInChildren<TreeBase>(true);
        }

        /// <summary>
        /// Acts only for the local player, and only on the frame E goes down while the management
        /// modifier is held. The tree must also pass the ward check (PrivateArea.CheckAccess) and
        /// the management check. The requested state is the inverse of the current ZDO flag. The
        /// message shows at once, before the owner has applied the change.
        /// </summary>
        private static void PlayerUpdatePostfix(Player __instance)
        {
            if (!Active || __instance == null || __instance != Player.m_localPlayer || !BedStationManagementTuning.ManagementModifierHeld() || !Input.GetKeyDown(KeyCode.E))
            {
                return;
            }
            TreeBase tree = HoveredTree(__instance);
            ZNetView view = ViewOf(tree);
            if (tree == null || view == null || !view.IsValid())
            {
                return;
            }
            Vector3 worldPosition = tree.transform.position;
            if (!PrivateArea.CheckAccess(worldPosition, 0f, false, false) || !CanLocalPlayerManageTree(tree))
            {
                return;
            }
            bool neverCut = !IsNeverCut(tree);
            Request(tree, neverCut);
            ((Character)__instance).Message(MessageHud.MessageType.Center, neverCut ? "Never Cut" : "Lumberjacks may cut this tree again", 0, (Sprite)null, false);
        }

        /// <summary>Appends the Never Cut hint to the hover text.  Ctrl+E is still authenticated by the tree's owner.</summary>
        private static void HudUpdateCrosshairPostfix(Hud __instance, Player player)
        {
            // Runs every crosshair update. Permission comes from the 0.25 s cache, so hovering
            // does not recompute the area checks each frame.
            if (!Active || __instance == null || player == null || player != Player.m_localPlayer)
            {
                return;
            }
            TreeBase tree = HoveredTree(player);
            ZNetView view = ViewOf(tree);
            if (tree == null || view == null || !view.IsValid())
            {
                return;
            }
            if (!CanLocalPlayerManageTree(tree))
            {
                return;
            }
            try
            {
                // m_hoverName is read by reflection, and its "text" property is looked up on the
                // object's runtime type. The cached property is re-resolved whenever its declaring
                // type does not fit the current object.
                object hoverName = _hudHoverNameField == null ? null : _hudHoverNameField.GetValue(__instance);
                if (hoverName == null)
                {
                    return;
                }
                if (_hudHoverTextProperty == null || !_hudHoverTextProperty.DeclaringType.IsAssignableFrom(hoverName.GetType()))
                {
                    _hudHoverTextProperty = hoverName.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (_hudHoverTextProperty == null || !_hudHoverTextProperty.CanRead || !_hudHoverTextProperty.CanWrite)
                {
                    return;
                }
                string text = _hudHoverTextProperty.GetValue(hoverName, null) as string ?? string.Empty;
                string modifierLabel = BedStationManagementTuning.ManagementModifierLabel();
                string neverCutHint = "\n[<color=yellow><b>" + modifierLabel + "</b></color>] Never Cut";
                string allowCuttingHint = "\n[<color=yellow><b>" + modifierLabel + "</b></color>] Allow Cutting";
                string stateLine = "\n<color=#d99a76>Never Cut by Solbero lumberjacks</color>";
                string protectedStateLine = "\n<color=#d99a76>Never Cut — protected from lumberjacks and falling trees</color>";
                // All four possible suffix lines are stripped first. This keeps repeated frames
                // from stacking duplicates when the text was left over from an earlier frame
                // rather than rebuilt.
                text = text.Replace(neverCutHint, string.Empty).Replace(allowCuttingHint, string.Empty).Replace(stateLine, string.Empty).Replace(protectedStateLine, string.Empty);
                bool neverCut = IsNeverCut(tree);
                // An unmarked tree gets "[label] Never Cut". A marked tree gets "[label] Allow
                // Cutting" plus the coloured state line. The label comes from the shared
                // management modifier.
                text += neverCut ? allowCuttingHint + stateLine : neverCutHint;
                _hudHoverTextProperty.SetValue(hoverName, text, null);
            }
            catch (Exception ex)
            {
                // Warns only on the first failure, so a broken binding does not flood the log
                // every frame.
                if (!_loggedHudHoverFailure)
                {
                    _loggedHudHoverFailure = true;
                    _log.LogWarning("[NEVER-CUT] Could not append Never Cut to Hud.m_hoverName: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the local player's id with the short cache enabled, which suits per-frame hover and
        /// input checks.
        /// </summary>
        private static bool CanLocalPlayerManageTree(TreeBase tree)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            return CanRequesterManageTree(tree, player.GetPlayerID(), true);
        }

        /// <summary>
        /// A zero requester id is always refused. Permission is granted by strict management of the
        /// tree's position, or failing that by a strictly managed lumberjack work area. A cached
        /// result holds for 0.25 s for the same tree and requester. For example, a computation at
        /// t=5.0 is reused at 5.1 and 5.2 and recomputed at 5.25. Apply passes false, so the owner
        /// always recomputes.
        /// </summary>
        private static bool CanRequesterManageTree(TreeBase tree, long requesterId, bool allowShortCache)
        {
            if (tree == null || requesterId == 0L)
            {
                return false;
            }
            int treeId = tree.GetInstanceID();
            if (allowShortCache && treeId == _manageCacheTreeId && requesterId == _manageCacheRequesterId && Time.unscaledTime < _manageCacheUntil)
            {
                return _manageCacheResult;
            }
            Vector3 position = tree.transform.position;
            bool allowed = BedStationManagementTuning.CanRequesterStrictlyManageAt(position, requesterId);
            if (!allowed)
            {
                allowed = LumberjackTargetTuning.IsInsideStrictlyManagedLumberjackWorkArea(position, requesterId);
            }
            if (allowShortCache)
            {
                _manageCacheTreeId = treeId;
                _manageCacheRequesterId = requesterId;
                _manageCacheResult = allowed;
                _manageCacheUntil = Time.unscaledTime + 0.25f;
            }
            return allowed;
        }

        /// <summary>
        /// Registering at Awake gives every loaded tree's view the RPC handler, including on peers
        /// that never send a request.
        /// </summary>
        private static void TreeAwakePostfix(TreeBase __instance)
        {
            Register(__instance);
        }

        /// <summary>
        /// Deduplication is keyed by the ZNetView instance id, while the handler closure captures
        /// this TreeBase.
        /// </summary>
        private static void Register(TreeBase tree)
        {
            ZNetView view = ViewOf(tree);
            if (tree == null || view == null)
            {
                return;
            }
            int id = view.GetInstanceID();
            if (!RegisteredViews.Add(id))
            {
                return;
            }
            try
            {
                // sender comes from the network layer, while requesterId and never are the payload
                // sent by Request. Apply compares them during authentication.
                view.Register<long, bool>(TreeToggleRpc, delegate(long sender, long requesterId, bool never)
                {
                    Apply(tree, sender, requesterId, never);
                });
            }
            catch (Exception ex)
            {
                RegisteredViews.Remove(id);
                if (!_loggedRpcFailure)
                {
                    _loggedRpcFailure = true;
                    _log.LogWarning("[NEVER-CUT] Could not register tree toggle RPC: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Repeats the client-side checks, then registers the RPC on this view in case the Awake
        /// hook did not. When marking, it notifies the lumberjack code locally before the owner
        /// confirms, then sends the player id and desired state.
        /// </summary>
        private static void Request(TreeBase tree, bool never)
        {
            ZNetView view = ViewOf(tree);
            if (!Active || tree == null || view == null || !view.IsValid())
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || !CanRequesterManageTree(tree, player.GetPlayerID(), true))
            {
                return;
            }
            Register(tree);
            if (never)
            {
                LumberjackTargetTuning.NotifyTreeNeverCutChanged(tree, true);
            }
            view.InvokeRPC(TreeToggleRpc, new object[] { player.GetPlayerID(), never });
        }

        /// <summary>
        /// Every peer receiving the RPC reaches this point, but only the view's owner continues. It
        /// authenticates the sender against the claimed requester and re-checks permission without
        /// the cache. Rejections are logged as warnings.
        /// </summary>
        private static void Apply(TreeBase tree, long sender, long requesterId, bool never)
        {
            ZNetView view = ViewOf(tree);
            if (!Active || tree == null || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            if (!BedStationManagementTuning.AuthenticateManagementRequester(sender, requesterId, "tree Never Cut toggle") ||
                !CanRequesterManageTree(tree, requesterId, false))
            {
                if (_log != null) _log.LogWarning("[NEVER-CUT] Rejected unmanaged tree toggle for requester=" + requesterId + ".");
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }
            // Only the owner writes the flag, and other peers read it through their copy of the
            // tree's ZDO in IsNeverCut. Only marking (true) notifies the lumberjack code, and
            // unmarking sends no notification.
            zdo.Set(NeverCutKey, never);
            if (never)
            {
                LumberjackTargetTuning.NotifyTreeNeverCutChanged(tree, true);
            }
            VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] tree=" + zdo.m_uid + " neverCut=" + never + " by " + requesterId + ".");
        }
    }
}
