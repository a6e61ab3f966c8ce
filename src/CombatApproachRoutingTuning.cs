/*
 * Replaces the straight-line steering in Solbero's SettlerAI.DriveCombat with routed movement. A
 * Harmony prefix either hands the frame back to the stock method by returning true, or issues its
 * own move and skips the stock method by returning false. Initialize resolves every private
 * Solbero member by reflection and installs the patches only when the required ones bind. Each
 * frame the prefix first checks the weapon, retreat and in-reach exits, issues the combat move,
 * and then walks either the committed physical route or a BaseAI path, escalating a stalled chase
 * to a step-out and then a recovery route. When that route crosses a shut persistent door,
 * TryOpenCombatPathDoor opens it inside a static scope that lets HostileNearDoorPrefix relax the
 * hostile veto for that one door, and for up to four seconds afterwards the resident is steered
 * through the doorway centre. Progress, door and report-throttle state sits in static dictionaries
 * shared by every resident.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Makes active Solbero combat follow BaseAI's NavMesh path, or the
    /// resident's committed physical route, instead of steering straight at the
    /// hostile. When the chase makes no progress it first tries Solbero's local
    /// step-out, then a committed physical recovery route; if neither helps, the
    /// stock combat fallback runs. A shut persistent doorway actually crossed by
    /// the combat route may be opened, and the resident is then driven through
    /// that doorway's centre.
    /// </summary>
    internal static class CombatApproachRoutingTuning
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Reflection handles are resolved once in Initialize. Any handle outside the set checked
        /// before patching may stay null, and each helper below then falls back to a default.
        /// </summary>
        private static Type _settlerAiType;
        private static Type _settlerType;
        private static FieldInfo _controllerField;
        private static FieldInfo _targetCreatureField;
        private static FieldInfo _characterField;
        private static FieldInfo _doorRouteField;
        private static FieldInfo _recoveryRouteField;
        private static FieldInfo _moveTargetField;
        private static FieldInfo _pathField;

        /// <summary>
        /// Members of the declared types of the _recoveryRoute and _doorRoute fields, which
        /// AppendPhysicalRoute reads to rebuild the route polyline. They are resolved only when
        /// those outer fields bind.
        /// </summary>
        private static FieldInfo _recoveryPointsField;
        private static FieldInfo _recoveryIndexField;
        private static FieldInfo _doorApproachField;
        private static FieldInfo _doorApproachIndexField;
        private static FieldInfo _doorCrossingField;
        private static FieldInfo _doorEntryField;
        private static FieldInfo _doorExitField;

        private static MethodInfo _hasStructuralObstructionMethod;
        private static MethodInfo _tryBeginRecoveryRouteMethod;
        private static MethodInfo _tryStepOutOfWedgeMethod;
        private static MethodInfo _commandCombatMoveMethod;
        private static MethodInfo _maintainDoorRouteMethod;
        private static MethodInfo _maintainRecoveryRouteMethod;
        private static MethodInfo _walkTheRouteMethod;
        private static MethodInfo _tryOpenDoorMethod;
        private static MethodInfo _hostileNearDoorMethod;
        private static MethodInfo _meleeReachMethod;
        private static MethodInfo _rangedReachMethod;
        private static MethodInfo _canSeeTargetMethod;
        private static MethodInfo _findWeaponMethod;
        private static MethodInfo _baseMoveToMethod;
        private static MethodInfo _setWalkMethod;
        private static MethodInfo _setCombatStatusMethod;
        private static PropertyInfo _isSneakingProperty;
        private static PropertyInfo _woundedRetreatProperty;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _currentRoleProperty;

        /// <summary>
        /// Set only after the patches have been applied, so a repeat Initialize call returns early
        /// and Active stays false if binding stopped part way.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Scope shared between TryOpenCombatPathDoor and HostileNearDoorPrefix. While the depth is
        /// positive, the two ids name the single AI game object and door game object whose
        /// hostile-near veto is relaxed during the nested TryOpenDoor call.
        /// </summary>
        private static int _combatDoorScopeDepth;
        private static int _combatDoorAiId;
        private static int _combatDoorId;

        /// <summary>
        /// ProgressDistance and StalledSeconds drive NoteProgress: less than 0.45 m of XZ movement
        /// for 2.25 s counts as a stall. TargetResetDistance restarts progress tracking when the
        /// goal moves 2.5 m, and it also marks a melee target as vertically out of reach when the
        /// height gap exceeds it.
        /// </summary>
        private const float ProgressDistance = 0.45f;
        private const float StalledSeconds = 2.25f;
        private const float TargetResetDistance = 2.5f;
        /// <summary>
        /// The sphere probe gathers colliders within 4.1 m, but a door's centre must also lie
        /// within 3.35 m on XZ and within 2.75 m vertically to be considered.
        /// </summary>
        private const float CombatDoorProbeRadius = 4.1f;
        private const float CombatDoorInteractRange = 3.35f;

        /// <summary>
        /// Progress and NextReport are keyed by the AI component's instance id, while
        /// RecentCombatDoors is keyed by the AI game object's instance id.
        /// </summary>
        private static readonly Dictionary<int, ProgressState> Progress = new Dictionary<int, ProgressState>();
        private static readonly Dictionary<int, float> NextReport = new Dictionary<int, float>();
        private static readonly Dictionary<int, CombatDoorState> RecentCombatDoors = new Dictionary<int, CombatDoorState>();
        /// <summary>
        /// Reused buffer for OverlapSphereNonAlloc. FindBlockingPersistentDoor nulls every slot
        /// after each probe, so no collider stays referenced between frames; hits beyond 32 are
        /// dropped.
        /// </summary>
        private static readonly Collider[] DoorProbe = new Collider[32];
        /// <summary>
        /// Limits ReportFailure to a single warning for as long as this static state lives.
        /// </summary>
        private static bool _reportedFailure;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            // Repeat calls and missing dependencies are ignored, and nothing is patched.
            if (_installed || config == null || log == null || harmony == null)
            {
                return;
            }

            _log = log;
            _enabled = config.Bind(
                "Combat",
                "CombatApproachRoutingFix",
                true,
                "Make active combat follow its real NavMesh/physical route instead of straight-line twitching. A shut persistent doorway crossed by that route may be opened for the already-selected hostile, and the resident then uses the same centred doorway crossing as normal movement. Hostile acquisition and defensive-ground fallback are unchanged.");

            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");

            // If either Solbero type is absent by full name, nothing is patched and the game's own
            // combat runs.
            if (_settlerAiType == null || _settlerType == null)
            {
                _log.LogWarning("[COMBAT-PATH] Solbero SettlerAI/SettlerController not found; combat approach routing repair disabled.");
                return;
            }

            _controllerField = AccessTools.Field(_settlerAiType, "_controller");
            // The base game field on MonsterAI or BaseAI is tried first, then a field of the same
            // name declared on SettlerAI.
            _targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature")
                                   ?? AccessTools.Field(_settlerAiType, "m_targetCreature");
            _characterField = AccessTools.Field(typeof(BaseAI), "m_character")
                              ?? AccessTools.Field(_settlerAiType, "m_character");
            _doorRouteField = AccessTools.Field(_settlerAiType, "_doorRoute");
            _recoveryRouteField = AccessTools.Field(_settlerAiType, "_recoveryRoute");
            _moveTargetField = AccessTools.Field(_settlerAiType, "_moveTarget");
            _pathField = AccessTools.Field(typeof(BaseAI), "m_path")
                         ?? AccessTools.Field(_settlerAiType, "m_path");

            // The nested route members are looked up on the declared field types, so they bind
            // only when _recoveryRoute and _doorRoute bind first.
            Type recoveryType = _recoveryRouteField != null ? _recoveryRouteField.FieldType : null;
            if (recoveryType != null)
            {
                _recoveryPointsField = AccessTools.Field(recoveryType, "Points");
                _recoveryIndexField = AccessTools.Field(recoveryType, "Index");
            }

            Type doorRouteType = _doorRouteField != null ? _doorRouteField.FieldType : null;
            if (doorRouteType != null)
            {
                _doorApproachField = AccessTools.Field(doorRouteType, "Approach");
                _doorApproachIndexField = AccessTools.Field(doorRouteType, "ApproachIndex");
                _doorCrossingField = AccessTools.Field(doorRouteType, "Crossing");
                _doorEntryField = AccessTools.Field(doorRouteType, "Entry");
                _doorExitField = AccessTools.Field(doorRouteType, "Exit");
            }

            MethodInfo driveCombat = AccessTools.Method(_settlerAiType, "DriveCombat", new[] { typeof(float) });
            _hasStructuralObstructionMethod = AccessTools.Method(_settlerAiType, "HasStructuralObstructionTowards", new[] { typeof(Vector3) });
            _tryBeginRecoveryRouteMethod = AccessTools.Method(_settlerAiType, "TryBeginRecoveryRoute", new[] { typeof(bool) });
            _tryStepOutOfWedgeMethod = AccessTools.Method(_settlerAiType, "TryStepOutOfWedge", Type.EmptyTypes);
            _commandCombatMoveMethod = AccessTools.Method(_settlerAiType, "CommandCombatMove", new[] { typeof(Vector3), typeof(float), typeof(bool) });
            _maintainDoorRouteMethod = AccessTools.Method(_settlerAiType, "MaintainDoorRoute", Type.EmptyTypes);
            _maintainRecoveryRouteMethod = AccessTools.Method(_settlerAiType, "MaintainRecoveryRoute", Type.EmptyTypes);
            _walkTheRouteMethod = AccessTools.Method(_settlerAiType, "WalkTheRoute", new[] { typeof(float), typeof(Vector3), typeof(float) });
            _tryOpenDoorMethod = AccessTools.Method(_settlerAiType, "TryOpenDoor", new[] { typeof(Door) });
            _hostileNearDoorMethod = AccessTools.Method(_settlerAiType, "HostileNearDoor", new[] { typeof(Door), typeof(float) });
            _meleeReachMethod = AccessTools.Method(_settlerAiType, "MeleeReach", Type.EmptyTypes);
            _rangedReachMethod = AccessTools.Method(_settlerAiType, "RangedReach", new[] { typeof(ItemDrop.ItemData) });
            _canSeeTargetMethod = AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Character) })
                                  ?? AccessTools.Method(_settlerAiType, "CanSeeTarget", new[] { typeof(Character) });
            _findWeaponMethod = AccessTools.Method(_settlerType, "FindWeapon", Type.EmptyTypes);
            _baseMoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            _setWalkMethod = AccessTools.Method(typeof(Character), "SetWalk", new[] { typeof(bool) });
            _setCombatStatusMethod = AccessTools.Method(_settlerType, "SetCombatStatus", new[] { typeof(string) });
            _isSneakingProperty = AccessTools.Property(_settlerType, "IsSneaking");
            _woundedRetreatProperty = AccessTools.Property(_settlerType, "WoundedRetreatActive");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _currentRoleProperty = AccessTools.Property(_settlerType, "CurrentRole")
                                   ?? AccessTools.Property(_settlerType, "Role");

            // Only these bindings are required. The rest degrade to defaults through the wrapper
            // helpers: 2 m melee reach, 12 m ranged reach, not sneaking, no obstruction, and so
            // on.
            if (driveCombat == null || _controllerField == null || _targetCreatureField == null ||
                _characterField == null || _commandCombatMoveMethod == null ||
                _maintainDoorRouteMethod == null || _maintainRecoveryRouteMethod == null ||
                _walkTheRouteMethod == null || _tryBeginRecoveryRouteMethod == null ||
                _baseMoveToMethod == null || _tryOpenDoorMethod == null)
            {
                _log.LogWarning("[COMBAT-PATH] Combat routing bindings incomplete; stock combat movement retained.");
                return;
            }

            // Registered at Priority.First so this prefix is ordered ahead of other prefixes on
            // DriveCombat.
            harmony.Patch(
                original: driveCombat,
                prefix: new HarmonyMethod(typeof(CombatApproachRoutingTuning), nameof(DriveCombatPrefix)) { priority = Priority.First });
            // Without this patch, combat still routes and may try to open doors, but Solbero's own
            // hostile veto applies unchanged.
            if (_hostileNearDoorMethod != null)
            {
                harmony.Patch(
                    original: _hostileNearDoorMethod,
                    prefix: new HarmonyMethod(typeof(CombatApproachRoutingTuning), nameof(HostileNearDoorPrefix)) { priority = Priority.First });
            }
            else
            {
                _log.LogWarning("[COMBAT-DOOR] Could not bind HostileNearDoor; combat will retain Solbero's hostile-near-gate veto.");
            }

            _installed = true;

            VerboseLogBridge.LogVerbose(_log, "[COMBAT-PATH] Active combat now follows BaseAI/NavMesh pathing (or Solbero's committed physical route) instead of straight-line MoveAndAvoid steering. Stalled valid-path chases may promote to physical recovery; stock unreachable/defensive fallback remains available when no route can be produced.");
            VerboseLogBridge.LogVerbose(_log, "[COMBAT-DOOR] Combat may open only the exact shut persistent doorway crossed by the current hostile path. The current hostile does not veto that one deliberate opening; unrelated door logic, persistent gateway geometry, and adjacent-door independence are unchanged.");
        }

        /// <summary>
        /// True only after installation, and only while both the plugin-wide switch and this
        /// feature's config entry are on. It is read every frame, so toggling either switch takes
        /// effect immediately.
        /// </summary>
        private static bool Active
        {
            get
            {
                return _installed && Plugin.Enabled != null && Plugin.Enabled.Value &&
                       _enabled != null && _enabled.Value;
            }
        }

        /// <summary>
        /// Harmony prefix for SettlerAI.DriveCombat. __0 is the frame's delta time, which is passed
        /// on to MoveTo, WalkTheRoute and the door drive. Returning true runs the stock method;
        /// returning false replaces it for this frame.
        /// </summary>
        private static bool DriveCombatPrefix(object __instance, float __0)
        {
            if (!Active || __instance == null)
            {
                return true;
            }

            try
            {
                Character target = _targetCreatureField.GetValue(__instance) as Character;
                object controller = _controllerField.GetValue(__instance);
                Character self = _characterField.GetValue(__instance) as Character;
                Component aiComponent = __instance as Component;
                BaseAI ai = __instance as BaseAI;

                // Any missing piece, or a dead target, leaves the frame to stock combat.
                if (target == null || target.IsDead() || controller == null || self == null || aiComponent == null || ai == null)
                {
                    return true;
                }

                if (FindWeapon(controller) == null)
                {
                    // Controller.DriveCombat's stock relaunch/recall branch owns
                    // this dependency wreckage. Do not issue a command first.
                    ForgetProgress(__instance);
                    return true;
                }

                if (WoundedRetreat(controller))
                {
                    // Last-stand retreat and suppression are first-class
                    // decisions. This prefix only repairs ordinary fighting.
                    ForgetProgress(__instance);
                    return true;
                }

                // Only a Bow counts as ranged. Every other weapon, or no current weapon on a
                // non-Humanoid, uses the melee reach.
                Humanoid humanoid = self as Humanoid;
                ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
                bool ranged = weapon != null && weapon.m_shared != null &&
                              weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

                // Distance is measured centre to centre minus the target's radius. Melee also
                // requires a height gap of no more than 2.5 m and no structural obstruction;
                // ranged requires only line of sight. Example: reach 2 and distance 2.8 with
                // radius 0.6 gives 2.2, so the chase continues.
                float reach = ranged ? RangedReach(__instance, weapon) : MeleeReach(__instance);
                Vector3 stockGoal = target.transform.position;
                float stockDistance = Vector3.Distance(aiComponent.transform.position, stockGoal) - target.GetRadius();
                bool stockVertical = !ranged && Mathf.Abs(stockGoal.y - aiComponent.transform.position.y) > TargetResetDistance;
                bool stockVisible = !ranged || CanSee(__instance, target);
                bool stockObstructed = !ranged && HasStructuralObstruction(__instance, stockGoal);
                if (stockDistance <= reach && !stockVertical && stockVisible && !stockObstructed)
                {
                    // Arrival, swing cadence, blocking and guard stance are
                    // deliberately left to the mature stock Controller.
                    ForgetProgress(__instance);
                    return true;
                }

                // Sneaking residents walk and do not run. The arrival radius is 70% of reach with
                // a 0.6 m floor: reach 2 gives 1.4 m, and reach 0.5 gives 0.6 m.
                bool sneaking = IsSneaking(controller);
                _setWalkMethod?.Invoke(self, new object[] { sneaking });
                float arrival = Mathf.Max(0.6f, reach * 0.7f);
                bool run = !sneaking;
                _setCombatStatusMethod?.Invoke(controller, new object[] { "$inn_status_fighting" });
                // CommandCombatMove and both Maintain calls run before the move target and route
                // fields are read below, so those reads see the state left by this frame's
                // command.
                _commandCombatMoveMethod.Invoke(__instance, new object[] { stockGoal, arrival, run });
                _maintainDoorRouteMethod.Invoke(__instance, null);
                _maintainRecoveryRouteMethod.Invoke(__instance, null);

                Vector3 moveTarget = MoveTarget(__instance, stockGoal);
                // A door opened in a recent frame takes priority. While its window lasts and the
                // door reads open, the resident is steered through its centre and nothing else
                // moves it this frame.
                if (TryDriveRecentCombatDoor(__instance, __0))
                {
                    return false;
                }

                // A committed door or recovery route means Solbero's walker is in charge. Its
                // polyline is checked for a shut door before the route is walked.
                bool confirmedPhysicalRoute = HasPhysicalRoute(__instance);
                if (confirmedPhysicalRoute)
                {
                    // After a successful open the resident stops, so it waits while the door
                    // changes state; later frames reach TryDriveRecentCombatDoor once the door
                    // reads open.
                    if (TryOpenCombatPathDoor(__instance, target, moveTarget))
                    {
                        ai.StopMoving();
                        return false;
                    }

                    if (TryDriveRecentCombatDoor(__instance, __0))
                    {
                        return false;
                    }

                    WalkPhysicalRoute(__instance, __0, moveTarget);
                    // Called here only to keep the progress record current; the stall result is
                    // not used on this branch.
                    NoteProgress(__instance, aiComponent.transform.position, stockGoal);
                    return false;
                }

                // No committed physical route: let BaseAI path towards the
                // hostile, then check whether that route crosses a shut door.
                bool moveResult = InvokeBaseMoveTo(ai, __0, stockGoal, arrival, run);
                // stockGoal is used only to close the polyline; BuildRoutePolyline prefers
                // BaseAI's m_path when one is present.
                if (TryOpenCombatPathDoor(__instance, target, stockGoal))
                {
                    ai.StopMoving();
                    return false;
                }

                if (TryDriveRecentCombatDoor(__instance, __0))
                {
                    return false;
                }

                // A true MoveTo result while still farther than arrival + 1.25 m counts as a
                // failed move. Example: arrival 1.4 gives a 2.65 m threshold, so a hostile 3 m
                // away on XZ fails. Either a failed move or a 2.25 s stall escalates: step-out
                // first, then a committed recovery route.
                bool stalled = NoteProgress(__instance, aiComponent.transform.position, stockGoal);
                float distanceToGoal = DistanceXZ(aiComponent.transform.position, stockGoal);
                bool failedMove = moveResult && distanceToGoal > arrival + 1.25f;
                if (failedMove || stalled)
                {
                    if (InvokeBool(_tryStepOutOfWedgeMethod, __instance))
                    {
                        Report(__instance, controller, "Fighting was physically wedged; used Solbero's local step-out before replanning");
                        return false;
                    }

                    // Only a boxed true result from TryBeginRecoveryRoute counts as a newly
                    // committed route.
                    object recovery = _tryBeginRecoveryRouteMethod.Invoke(__instance, new object[] { true });
                    bool promotedPhysicalRoute = recovery is bool && (bool)recovery;
                    if (promotedPhysicalRoute)
                    {
                        // The move target is read again after the recovery route begins, rather
                        // than reusing the earlier read.
                        moveTarget = MoveTarget(__instance, stockGoal);
                        Report(__instance, controller, "Fighting made no real progress; promoted the chase to a committed physical route");
                        WalkPhysicalRoute(__instance, __0, moveTarget);
                        return false;
                    }

                    // BaseAI could find no usable surface either. Preserve the
                    // stock Controller's recall/relaunch as the cannot-reach
                    // fallback instead of inventing an endless impossible walk.
                    if (failedMove)
                    {
                        return true;
                    }
                }

                // The movement request succeeded and the controller still has its
                // target. Do not add a stock steering/approach/swing frame behind
                // the routed move.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including one wrapped by reflection, is logged once, and the
                // frame falls back to stock combat.
                ReportFailure("navigation override", ex);
                return true;
            }
        }

        /// <summary>
        /// Prefix for Solbero's HostileNearDoor, where a true result vetoes the opening. It
        /// intervenes only inside the TryOpenCombatPathDoor scope and only for that AI and that
        /// door. __1 is the caller's radius, compared on XZ against the door's transform position.
        /// </summary>
        private static bool HostileNearDoorPrefix(object __instance, Door __0, float __1, ref bool __result)
        {
            if (!Active || _combatDoorScopeDepth <= 0 || __instance == null || __0 == null)
            {
                return true;
            }

            Component aiComponent = __instance as Component;
            Character self = _characterField?.GetValue(__instance) as Character;
            if (aiComponent == null || self == null)
            {
                return true;
            }

            int aiId = aiComponent.gameObject.GetInstanceID();
            int doorId = __0.gameObject.GetInstanceID();
            // A different resident or door within the same scope still gets Solbero's own check.
            if (aiId != _combatDoorAiId || doorId != _combatDoorId)
            {
                return true;
            }

            // A fighter may open the persistent doorway on its own combat route
            // even while its current hostile is near it. Any other hostile within
            // the caller's radius keeps Solbero's gate-security veto. Guards
            // never open persistent doors.
            if (IsGuard(_controllerField?.GetValue(__instance)))
            {
                __result = true;
                return false;
            }

            // The current target is skipped, so the hostile being chased cannot block the door it
            // is reached through. Any other living enemy of this resident within the radius still
            // vetoes.
            Character firedTarget = _targetCreatureField?.GetValue(__instance) as Character;
            Vector3 doorway = __0.transform.position;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == self || candidate == firedTarget || candidate.IsDead() ||
                    !BaseAI.IsEnemy(self, candidate))
                {
                    continue;
                }

                if (DistanceXZ(candidate.transform.position, doorway) <= __1)
                {
                    __result = true;
                    return false;
                }
            }

            // No other hostile is near: the opening is allowed and the original check is skipped.
            __result = false;
            return false;
        }

        /// <summary>
        /// Compares the role's string form with "Guard" exactly. A missing property, a null role or
        /// a throwing getter all mean not a guard.
        /// </summary>
        private static bool IsGuard(object controller)
        {
            if (controller == null || _currentRoleProperty == null)
            {
                return false;
            }

            try
            {
                object role = _currentRoleProperty.GetValue(controller, null);
                return role != null &&
                       string.Equals(role.ToString(), "Guard", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens at most one door per call: the best-scoring shut persistent door crossed by the
        /// current route. fallbackTarget closes the polyline when no route points exist. On success
        /// it records which side of the doorway the resident started on, for
        /// TryDriveRecentCombatDoor.
        /// </summary>
        private static bool TryOpenCombatPathDoor(object aiObject, Character target, Vector3 fallbackTarget)
        {
            if (_tryOpenDoorMethod == null || aiObject == null || target == null)
            {
                return false;
            }

            Component aiComponent = aiObject as Component;
            if (aiComponent == null)
            {
                return false;
            }

            // Only a shut persistent door crossed by the current route counts.
            Door door = FindBlockingPersistentDoor(aiObject, aiComponent.transform.position, fallbackTarget);
            if (door == null)
            {
                return false;
            }

            int aiId = aiComponent.gameObject.GetInstanceID();
            int doorId = door.gameObject.GetInstanceID();
            try
            {
                // The depth and ids are set just around the TryOpenDoor call so
                // HostileNearDoorPrefix can recognise the nested check. The finally block clamps
                // the depth at zero and clears the ids when the outermost scope ends, even if
                // TryOpenDoor throws.
                _combatDoorScopeDepth++;
                _combatDoorAiId = aiId;
                _combatDoorId = doorId;
                object result = _tryOpenDoorMethod.Invoke(aiObject, new object[] { door });
                if (result is bool && (bool)result)
                {
                    // The starting side is the sign of the resident's offset along the doorway
                    // axis, for example -1 for an offset of -0.3. Within 0.05 m of the plane, or
                    // without geometry, it defaults to +1.
                    float startingSide = 1f;
                    Vector3 center;
                    Vector3 axis;
                    Vector3 tangent;
                    float halfWidth;
                    if (PersistentGatewayLinksTuning.TryGetDoorwayGeometry(
                            door, out center, out axis, out tangent, out halfWidth))
                    {
                        float side = Vector3.Dot(aiComponent.transform.position - center, axis);
                        if (Mathf.Abs(side) >= 0.05f)
                        {
                            startingSide = Mathf.Sign(side);
                        }
                    }
                    // The crossing window lasts 4 s. A later open by the same resident replaces
                    // the entry.
                    RecentCombatDoors[aiId] = new CombatDoorState { Door = door, StartingSide = startingSide, Until = Time.time + 4f };
                    object controller = _controllerField.GetValue(aiObject);
                    Report(aiObject, controller, "opened the persistent doorway actually crossed by its combat path");
                    return true;
                }
            }
            finally
            {
                _combatDoorScopeDepth = Math.Max(0, _combatDoorScopeDepth - 1);
                if (_combatDoorScopeDepth == 0)
                {
                    _combatDoorAiId = 0;
                    _combatDoorId = 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Steers the resident through the centre of the door it opened until the window expires,
        /// the door is gone, the geometry is lost or the resident is past the doorway. A door that
        /// is still shut keeps its entry but returns false, so other movement runs this frame.
        /// </summary>
        private static bool TryDriveRecentCombatDoor(object aiObject, float dt)
        {
            Component aiComponent = aiObject as Component;
            if (aiComponent == null)
            {
                return false;
            }

            int key = aiComponent.gameObject.GetInstanceID();
            CombatDoorState state;
            if (!RecentCombatDoors.TryGetValue(key, out state) || state == null)
            {
                return false;
            }

            if (state.Door == null || Time.time > state.Until)
            {
                RecentCombatDoors.Remove(key);
                return false;
            }

            if (!DoorIsOpen(state.Door))
            {
                return false;
            }

            Vector3 center;
            Vector3 axis;
            Vector3 tangent;
            float halfWidth;
            if (!PersistentGatewayLinksTuning.TryGetDoorwayGeometry(state.Door, out center, out axis, out tangent, out halfWidth))
            {
                RecentCombatDoors.Remove(key);
                return false;
            }

            // Example with starting side +1: an offset of -0.8 along the axis lies beyond 0.65 on
            // the far side, so the entry is dropped. An offset of -0.4 still counts as inside the
            // doorway, and the drive continues.
            float side = Vector3.Dot(aiComponent.transform.position - center, axis);
            float preferred = state.StartingSide == 0f ? 1f : Mathf.Sign(state.StartingSide);
            if (Mathf.Abs(side) > 0.65f && Mathf.Sign(side) != preferred)
            {
                // The opening resident has completed/reversed the crossing; do
                // not keep pulling it back into the doorway.
                RecentCombatDoors.Remove(key);
                return false;
            }

            return DoorRoutingTuning.TryDriveSpecificOpenPersistentDoorCenter(aiObject, dt, state.Door, preferred);
        }

        /// <summary>
        /// Probes every non-trigger collider on all layers and maps each to its parent Door once.
        /// It keeps only shut persistent doors with doorway geometry, a near enough centre and a
        /// crossing by the route polyline. The score is XZ distance plus four times the crossing's
        /// lateral offset, and the lowest wins: 2 m away and 0.3 m off-centre scores 3.2.
        /// </summary>
        private static Door FindBlockingPersistentDoor(object aiObject, Vector3 here, Vector3 fallbackTarget)
        {
            int count;
            try
            {
                count = Physics.OverlapSphereNonAlloc(here, CombatDoorProbeRadius, DoorProbe, ~0,
                    QueryTriggerInteraction.Ignore);
            }
            catch
            {
                count = 0;
            }
            if (count <= 0)
            {
                return null;
            }

            List<Vector3> route = BuildRoutePolyline(aiObject, here, fallbackTarget);
            Door best = null;
            float bestScore = float.MaxValue;
            HashSet<int> seen = new HashSet<int>();
            int considered = Mathf.Min(count, DoorProbe.Length);
            for (int index = 0; index < considered; index++)
            {
                Collider collider = DoorProbe[index];
                // Each slot is cleared as it is read; the loop after this one clears the slots
                // that were not reached.
                DoorProbe[index] = null;
                if (collider == null)
                {
                    continue;
                }

                Door door = collider.GetComponentInParent<Door>();
                if (door == null)
                {
                    continue;
                }

                int doorId = door.gameObject.GetInstanceID();
                // seen stops a door with several colliders from being scored more than once.
                if (!seen.Add(doorId) || !PersistentGatewayLinksTuning.IsPersistentDoor(door) ||
                    DoorIsOpen(door))
                {
                    continue;
                }

                Vector3 center;
                Vector3 axis;
                Vector3 tangent;
                float halfWidth;
                if (!PersistentGatewayLinksTuning.TryGetDoorwayGeometry(
                        door, out center, out axis, out tangent, out halfWidth))
                {
                    continue;
                }

                float distance = DistanceXZ(here, center);
                if (distance > CombatDoorInteractRange || Mathf.Abs(center.y - here.y) > 2.75f)
                {
                    continue;
                }

                // Do not ask a shut persistent door to open merely because
                // it is nearby. It must lie on the actual combat path.
                float lateral;
                if (!PolylineCrossesDoor(route, center, axis, tangent, halfWidth, out lateral))
                {
                    continue;
                }

                float score = distance + lateral * 4f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = door;
                }
            }

            for (int index = considered; index < DoorProbe.Length; index++)
            {
                DoorProbe[index] = null;
            }
            return best;
        }

        /// <summary>
        /// Builds a forward-looking polyline that starts at the resident: the committed physical
        /// route if there is one, otherwise up to 12 points or about 12 m of BaseAI's m_path. With
        /// no points it becomes one segment to fallbackTarget. A path ending within 4 m of
        /// fallbackTarget is extended to it, and one ending farther away is left open.
        /// </summary>
        private static List<Vector3> BuildRoutePolyline(object aiObject, Vector3 here, Vector3 fallbackTarget)
        {
            List<Vector3> result = new List<Vector3>(12);
            result.Add(here);

            // The physical route is the actual path Walk is following.
            if (AppendPhysicalRoute(aiObject, result, here, 12f))
            {
                return result;
            }

            // Otherwise use the leading part of BaseAI's own path.
            try
            {
                List<Vector3> raw = _pathField != null ? _pathField.GetValue(aiObject) as List<Vector3> : null;
                AppendRoutePoints(result, raw, 0, here, 12f, 12);
            }
            catch
            {
            }

            if (result.Count == 1)
            {
                result.Add(fallbackTarget);
            }
            else if (DistanceXZ(result[result.Count - 1], fallbackTarget) < 4f)
            {
                // Close a route that already ends near the goal.
                result.Add(fallbackTarget);
            }

            return result;
        }

        /// <summary>
        /// A recovery route wins over a door route, contributing its points from the current Index
        /// onward. From the door route, approach points from ApproachIndex are added only while
        /// Crossing is false, followed by Entry and Exit. The result says whether anything beyond
        /// the start point was added; a throw keeps whatever was appended before it.
        /// </summary>
        private static bool AppendPhysicalRoute(object aiObject, List<Vector3> points,
            Vector3 here, float maxLength)
        {
            try
            {
                object recovery = _recoveryRouteField != null ? _recoveryRouteField.GetValue(aiObject) : null;
                if (recovery != null && _recoveryPointsField != null)
                {
                    List<Vector3> recoveryPoints = _recoveryPointsField.GetValue(recovery) as List<Vector3>;
                    int recoveryIndex = _recoveryIndexField != null ? Math.Max(0, (int)_recoveryIndexField.GetValue(recovery)) : 0;
                    AppendRoutePoints(points, recoveryPoints, recoveryIndex, here, maxLength, 12);
                    if (points.Count > 1)
                    {
                        return true;
                    }
                }

                object route = _doorRouteField != null ? _doorRouteField.GetValue(aiObject) : null;
                if (route == null)
                {
                    return false;
                }

                bool crossing = _doorCrossingField != null && (bool)_doorCrossingField.GetValue(route);
                if (!crossing && _doorApproachField != null)
                {
                    List<Vector3> approach = _doorApproachField.GetValue(route) as List<Vector3>;
                    int approachIndex = _doorApproachIndexField != null ? Math.Max(0, (int)_doorApproachIndexField.GetValue(route)) : 0;
                    AppendRoutePoints(points, approach, approachIndex, here, maxLength, 12);
                }

                if (_doorEntryField != null)
                {
                    AppendOne(points, (Vector3)_doorEntryField.GetValue(route), maxLength);
                }

                if (_doorExitField != null)
                {
                    AppendOne(points, (Vector3)_doorExitField.GetValue(route), maxLength);
                }

                return points.Count > 1;
            }
            catch
            {
                return points.Count > 1;
            }
        }

        /// <summary>
        /// Skips any point within 0.15 m on XZ of the last kept point. It stops after maxPoints
        /// kept points, or once the summed XZ length reaches maxLength, and the point that reaches
        /// the limit is still included. Example: gaps of 5, 5 and 5 m with a 12 m limit keep all
        /// three, because the total reaches 15 only at the third.
        /// </summary>
        private static void AppendRoutePoints(List<Vector3> into, List<Vector3> route, int startIndex,
            Vector3 here, float maxLength, int maxPoints)
        {
            if (into == null || route == null || route.Count == 0)
            {
                return;
            }

            Vector3 last = into.Count > 0 ? into[into.Count - 1] : here;
            float length = 0f;
            int count = 0;
            // Clamping to route.Count means a start index past the end appends nothing.
            int first = Mathf.Clamp(startIndex, 0, route.Count);
            for (int index = first; index < route.Count && count < maxPoints; index++)
            {
                Vector3 point = route[index];
                float gap = DistanceXZ(last, point);
                if (gap < 0.15f)
                {
                    continue;
                }

                length += gap;
                into.Add(point);
                last = point;
                count++;
                if (length >= maxLength)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Adds a single point only if it lies between 0.15 m and maxLength on XZ from the last
        /// point. An empty list is left alone, because there is no start to measure from.
        /// </summary>
        private static void AppendOne(List<Vector3> into, Vector3 point, float maxLength)
        {
            if (into == null || into.Count == 0)
            {
                return;
            }

            float gap = DistanceXZ(into[into.Count - 1], point);
            if (gap >= 0.15f && gap <= maxLength)
            {
                into.Add(point);
            }
        }

        /// <summary>
        /// Flattens each segment to the door's height and tests whether it crosses the doorway
        /// plane: the signed offsets along axis must have opposite signs, and the crossing point
        /// must lie within tolerance along the tangent. The result is the smallest lateral offset
        /// over all crossing segments.
        /// </summary>
        private static bool PolylineCrossesDoor(List<Vector3> route, Vector3 center, Vector3 axis,
            Vector3 tangent, float halfWidth, out float bestLateral)
        {
            bestLateral = float.MaxValue;
            if (route == null || route.Count < 2)
            {
                return false;
            }

            // The tolerance is halfWidth + 0.2 with a 0.55 m floor: halfWidth 0.5 gives 0.7, and
            // halfWidth 0.2 gives 0.55.
            float tolerance = Mathf.Max(0.55f, halfWidth + 0.2f);
            for (int index = 0; index + 1 < route.Count; index++)
            {
                Vector3 a = route[index];
                Vector3 b = route[index + 1];
                a.y = center.y;
                b.y = center.y;
                float da = Vector3.Dot(a - center, axis);
                float db = Vector3.Dot(b - center, axis);
                // An endpoint within 0.05 m of the plane is pushed 0.05 m to the side opposite the
                // other endpoint, so a segment that just touches the plane still counts as
                // crossing it.
                if (Mathf.Abs(da) < 0.05f) da = -Mathf.Sign(db == 0f ? 1f : db) * 0.05f;
                if (Mathf.Abs(db) < 0.05f) db = -Mathf.Sign(da == 0f ? 1f : da) * 0.05f;
                if (Mathf.Sign(da) == Mathf.Sign(db))
                {
                    continue;
                }

                float denominator = da - db;
                if (Mathf.Abs(denominator) < 0.001f)
                {
                    continue;
                }

                // fraction locates the crossing along the segment: da = 1 and db = -3 give 1 / 4 =
                // 0.25, a quarter of the way from a to b.
                float fraction = da / denominator;
                if (fraction < -0.05f || fraction > 1.05f)
                {
                    continue;
                }

                Vector3 cross = Vector3.Lerp(a, b, Mathf.Clamp01(fraction));
                float lateral = Mathf.Abs(Vector3.Dot(cross - center, tangent));
                if (lateral <= tolerance && lateral < bestLateral)
                {
                    bestLateral = lateral;
                }
            }

            return bestLateral < float.MaxValue;
        }

        /// <summary>
        /// Reads the networked door state from the door's ZDO, where any non-zero state counts as
        /// open. A door without a valid ZNetView or ZDO reports not open.
        /// </summary>
        private static bool DoorIsOpen(Door door)
        {
            if (door == null)
            {
                return false;
            }

            ZNetView view = door.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            return zdo != null && zdo.GetInt(ZDOVars.s_state, 0) != 0;
        }

        /// <summary>
        /// Hands Solbero's walker the delta time, the move target and the current XZ distance to
        /// it. With no Component, the distance passed is 0.
        /// </summary>
        private static void WalkPhysicalRoute(object aiObject, float dt, Vector3 moveTarget)
        {
            Component aiComponent = aiObject as Component;
            float goalDistance = aiComponent != null ? DistanceXZ(aiComponent.transform.position, moveTarget) : 0f;
            _walkTheRouteMethod.Invoke(aiObject, new object[] { dt, moveTarget, goalDistance });
        }

        /// <summary>
        /// Unboxes the reflected MoveTo result; anything other than a boxed bool counts as false.
        /// </summary>
        private static bool InvokeBaseMoveTo(BaseAI ai, float dt, Vector3 target, float stopDistance, bool run)
        {
            object result = _baseMoveToMethod.Invoke(ai, new object[] { dt, target, stopDistance, run });
            return result is bool && (bool)result;
        }

        /// <summary>
        /// Returns SettlerAI's _moveTarget, or fallback when the field is unbound, unreadable or
        /// not a Vector3.
        /// </summary>
        private static Vector3 MoveTarget(object ai, Vector3 fallback)
        {
            try
            {
                object value = _moveTargetField != null ? _moveTargetField.GetValue(ai) : null;
                if (value is Vector3)
                {
                    return (Vector3)value;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// A non-null door route or recovery route counts as committed. Unlike most helpers here,
        /// this one catches nothing, so a throw reaches DriveCombatPrefix's handler.
        /// </summary>
        private static bool HasPhysicalRoute(object ai)
        {
            return (_doorRouteField != null && _doorRouteField.GetValue(ai) != null) ||
                   (_recoveryRouteField != null && _recoveryRouteField.GetValue(ai) != null);
        }

        /// <summary>
        /// With the method unbound nothing counts as obstructed; a throw from the invoke is not
        /// caught here.
        /// </summary>
        private static bool HasStructuralObstruction(object ai, Vector3 target)
        {
            if (_hasStructuralObstructionMethod == null)
            {
                return false;
            }

            object result = _hasStructuralObstructionMethod.Invoke(ai, new object[] { target });
            return result is bool && (bool)result;
        }

        /// <summary>
        /// With no bound FindWeapon method this returns null, which DriveCombatPrefix treats as
        /// having no weapon, so the frame goes to the stock method.
        /// </summary>
        private static object FindWeapon(object controller)
        {
            try
            {
                return _findWeaponMethod != null ? _findWeaponMethod.Invoke(controller, null) : null;
            }
            catch
            {
                // If Solbero's dependency check dereferences a torn-down
                // inventory, present the owned not-ready state to its stock
                // method and let that method perform the recall/relaunch.
                return new object();
            }
        }

        /// <summary>
        /// A missing property, a non-bool value or a throw all read as not retreating.
        /// </summary>
        private static bool WoundedRetreat(object controller)
        {
            try
            {
                object value = _woundedRetreatProperty != null ? _woundedRetreatProperty.GetValue(controller, null) : null;
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to 2 m when MeleeReach is unbound, throws or returns something other than a
        /// float.
        /// </summary>
        private static float MeleeReach(object ai)
        {
            try
            {
                object value = _meleeReachMethod != null ? _meleeReachMethod.Invoke(ai, null) : null;
                if (value is float)
                {
                    return (float)value;
                }
            }
            catch
            {
            }

            return 2f;
        }

        /// <summary>
        /// Falls back to 12 m under the same conditions as MeleeReach.
        /// </summary>
        private static float RangedReach(object ai, ItemDrop.ItemData weapon)
        {
            try
            {
                object value = _rangedReachMethod != null ? _rangedReachMethod.Invoke(ai, new object[] { weapon }) : null;
                if (value is float)
                {
                    return (float)value;
                }
            }
            catch
            {
            }

            return 12f;
        }

        /// <summary>
        /// A failed check reads as not visible, which keeps a ranged resident moving instead of
        /// treating the target as in reach.
        /// </summary>
        private static bool CanSee(object ai, Character target)
        {
            try
            {
                object value = _canSeeTargetMethod != null ? _canSeeTargetMethod.Invoke(ai, new object[] { target }) : null;
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSneaking(object controller)
        {
            try
            {
                object value = _isSneakingProperty != null ? _isSneakingProperty.GetValue(controller, null) : null;
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Invokes a parameterless bool method. A null method or instance, a throw or a non-bool
        /// result all give false.
        /// </summary>
        private static bool InvokeBool(MethodInfo method, object instance)
        {
            if (method == null || instance == null)
            {
                return false;
            }

            try
            {
                object value = method.Invoke(instance, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true once the resident has chased roughly the same goal without moving 0.45 m
        /// for 2.25 s. Tracking restarts when there is no record, when the goal has moved 2.5 m or
        /// more, or when the record was last touched over 3 s ago, so an interrupted chase does not
        /// inherit an old stall. Example: 0.2 m moved in 2.5 s while the goal shifted 1 m reports a
        /// stall.
        /// </summary>
        private static bool NoteProgress(object ai, Vector3 position, Vector3 target)
        {
            Component aiComponent = ai as Component;
            // Falls back to the object's hash code for a non-Component instance; ForgetProgress
            // and Report key the same way.
            int key = aiComponent != null ? aiComponent.GetInstanceID() : ai.GetHashCode();
            float now = Time.time;
            ProgressState saved;
            if (!Progress.TryGetValue(key, out saved) || DistanceXZ(saved.Target, target) >= TargetResetDistance || now - saved.SeenAt > 3f)
            {
                Progress[key] = new ProgressState { Position = position, Target = target, ProgressAt = now, SeenAt = now };
                return false;
            }

            // Target is refreshed on every call, so a goal that drifts less than 2.5 m between
            // calls never resets the record.
            saved.SeenAt = now;
            saved.Target = target;
            if (DistanceXZ(saved.Position, position) >= ProgressDistance)
            {
                saved.Position = position;
                saved.ProgressAt = now;
                return false;
            }

            return now - saved.ProgressAt >= StalledSeconds;
        }

        /// <summary>
        /// Drops the progress record so the next routed frame starts a fresh stall timer. It is
        /// called whenever a frame goes to the stock method for weapon, retreat or in-reach
        /// reasons.
        /// </summary>
        private static void ForgetProgress(object ai)
        {
            Component aiComponent = ai as Component;
            int key = aiComponent != null ? aiComponent.GetInstanceID() : ai != null ? ai.GetHashCode() : 0;
            Progress.Remove(key);
        }

        /// <summary>
        /// Horizontal distance only; height is handled separately wherever y is compared
        /// explicitly.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Emits a verbose line only when Plugin.Diagnostics is on, and at most once every 3 s per
        /// AI across all messages. The name falls back to "resident" when PanelName is unavailable
        /// or empty.
        /// </summary>
        private static void Report(object ai, object controller, string message)
        {
            if (Plugin.Diagnostics == null || !Plugin.Diagnostics.Value)
            {
                return;
            }

            Component aiComponent = ai as Component;
            int key = aiComponent != null ? aiComponent.GetInstanceID() : ai != null ? ai.GetHashCode() : 0;
            float now = Time.time;
            float next;
            if (NextReport.TryGetValue(key, out next) && now < next)
            {
                return;
            }

            NextReport[key] = now + 3f;
            string name = "resident";
            try
            {
                string panelName = _panelNameProperty != null ? _panelNameProperty.GetValue(controller, null) as string : null;
                if (!string.IsNullOrEmpty(panelName))
                {
                    name = panelName;
                }
            }
            catch
            {
            }

            if (_log != null)
            VerboseLogBridge.LogVerbose(_log, "[COMBAT-PATH] " + name + ": " + message + ".");
        }

        /// <summary>
        /// Warns only for the first failure; later failures are silent. Reflection wraps exceptions
        /// in TargetInvocationException, so the inner exception is reported when one is present.
        /// </summary>
        private static void ReportFailure(string where, Exception ex)
        {
            if (_reportedFailure)
            {
                return;
            }

            _reportedFailure = true;
            Exception inner = ex as TargetInvocationException != null && ex.InnerException != null ? ex.InnerException : ex;
            if (_log != null)
            _log.LogWarning("[COMBAT-PATH] Combat " + where + " failed once; stock behavior continues. " + inner.GetType().Name + ": " + inner.Message);
        }

        /// <summary>
        /// Per-AI stall record: the last position that counted as progress, the current goal, when
        /// progress was last made and when the record was last touched.
        /// </summary>
        private sealed class ProgressState
        {
            internal Vector3 Position;
            internal Vector3 Target;
            internal float ProgressAt;
            internal float SeenAt;
        }

        /// <summary>
        /// The door a resident opened, the sign of its side of the doorway at opening time, and the
        /// Time.time at which the crossing window closes.
        /// </summary>
        private sealed class CombatDoorState
        {
            internal Door Door;
            internal float StartingSide;
            internal float Until;
        }
    }
}
