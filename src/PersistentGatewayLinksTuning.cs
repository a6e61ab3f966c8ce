/*
 * Harmony patches make a door count as a NavMesh gateway while it lies inside a loaded
 * Frithstone's coverage or a settlement work area, whether it is open or shut. The patches also
 * build one zero-width link through that door for each NavMesh agent type. Initialize finds the
 * GatewayLinks, Frithstone and work-area members by reflection and patches Bridgeable, TryBridge,
 * Tick and Clear. The Bridgeable and TryBridge prefixes both ask IsPersistentSettlementDoor, which
 * caches each door's coverage for one second. TryBridge then calls EnsureAgentBridges, which
 * measures the door portal and snaps a centred endpoint pair on both sides before it adds a link
 * to AgentBridges. The Tick and Clear postfixes prune or drop those links, and an exception inside
 * either prefix makes it fall back to the stock method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace GalmeRex
{
    internal static class PersistentGatewayLinksTuning
    {
        private static ManualLogSource _log;
        /// <summary>
        /// Switch bound under Movement in Initialize; Active requires both this entry and the
        /// plugin-wide switch.
        /// </summary>
        private static ConfigEntry<bool> _enabled;

        private static Type _gatewayLinksType;
        private static MethodInfo _bridgeableMethod;
        private static MethodInfo _tryBridgeMethod;
        private static MethodInfo _gatewayTickMethod;
        private static MethodInfo _gatewayClearMethod;
        private static MethodInfo _gatewaySnapMethod;
        /// <summary>
        /// Static field on GatewayLinks, read as an IEnumerable of per-agent descriptors; its
        /// single generic argument selects the Pathfinding.GetAgentID overload.
        /// </summary>
        private static FieldInfo _gatewayAgentsField;
        private static MethodInfo _pathfindingGetAgentIdMethod;

        private static Type _frithstoneType;
        private static Type _innConfigType;
        private static FieldInfo _frithInstancesField;
        private static FieldInfo _workRadiusField;
        private static MethodInfo _frithCoversPointMethod;

        private static PropertyInfo _frithOwnerIdProperty;
        private static Type _workAreaType;
        private static Type _settlerRoleType;
        private static MethodInfo _workAreaAnchorsMethod;
        private static MethodInfo _workAreaContainsMethod;

        /// <summary>
        /// Per-door coverage cache keyed by GameObject instance ID; an entry is trusted for one
        /// second, and PruneEligibility discards stale entries at most every 30 seconds.
        /// </summary>
        private static readonly Dictionary<int, DoorEligibility> Eligibility = new Dictionary<int, DoorEligibility>();
        /// <summary>
        /// Doors already announced by BridgeablePrefix; PruneEligibility removes IDs along with
        /// their cache entries, so a door seen again later is announced again.
        /// </summary>
        private static readonly HashSet<int> ReportedPersistent = new HashSet<int>();
        /// <summary>
        /// Links owned by this class, keyed by AgentBridgeKey(doorId, agentId). Each entry holds
        /// the NavMeshLinkInstance that RemoveAgentBridge or RemoveAllAgentBridges must pass to
        /// NavMesh.RemoveLink.
        /// </summary>
        private static readonly Dictionary<long, PersistentAgentBridge> AgentBridges =
            new Dictionary<long, PersistentAgentBridge>();
        /// <summary>
        /// Reused scratch list, so PruneAgentBridges can collect keys while it enumerates
        /// AgentBridges and remove them only after enumeration ends.
        /// </summary>
        private static readonly List<long> ExpiredAgentBridges = new List<long>();
        /// <summary>
        /// EnsureAgentBridges tries these half-lengths in this order, placing endpoints that far in
        /// front of and behind the portal centre; the first pair that forms a valid link stops the
        /// loop.
        /// </summary>
        private static readonly float[] PortalReach = new[] { 1.85f, 2.4f, 1.35f, 3f, 1.05f };

        // Outward-only secondary search. This is deliberately capped and
        // centre-aligned.
        private const float OutwardIslandStart = 1.85f;
        /// <summary>
        /// From 1.85 in 0.25 steps the loop visits 25 stations per side: 1.85, 2.10 … 7.85; the
        /// next station, 8.10, exceeds the 8.001 bound.
        /// </summary>
        private const float OutwardIslandEnd = 8f;
        private const float OutwardIslandStep = 0.25f;
        /// <summary>
        /// Door/agent keys whose failure has already been logged, so a pair that fails on every
        /// sweep logs once until it connects or Clear runs.
        /// </summary>
        private static readonly HashSet<long> ReportedBridgeFailure = new HashSet<long>();
        /// <summary>
        /// Unscaled time at which IsPersistentSettlementDoor next calls PruneEligibility.
        /// </summary>
        private static float _nextPrune;
        /// <summary>
        /// Unscaled time of the next debug count line written by GatewayTickPostfix.
        /// </summary>
        private static float _nextAgentBridgeReport;
        /// <summary>
        /// Set only after the Bridgeable patch is applied; it stops repeat Initialize calls from
        /// patching twice and gates ReplacesLegacyDoorSearch.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Offsets along the crossing axis that TrySnapPortalEndpoint probes around each desired
        /// endpoint. Zero probes the point itself, and each other radius is tried unshifted,
        /// forward and back, so there are ten probes in all.
        /// </summary>
        private static readonly float[] PortalProjectionRadii = new[] { 0f, 0.45f, 0.85f, 1.25f };

        // Extended centred snap: it never searches beyond 2.75m and rejects
        // forward jumps greater than 0.85m.
        private const float ExtendedCenteredSnapRadius = 2.75f;
        /// <summary>
        /// TryExtendedCenteredSnap compares it with the difference in crossing distance: for a
        /// station 2.0 m across, a sample landing 2.9 m across differs by 0.9 and is rejected.
        /// </summary>
        private const float ExtendedCenteredForwardDrift = 0.85f;

        /// <summary>
        /// Returns at once when already installed or when any argument is null. Every later early
        /// return leaves _installed false, so a repeated call redoes the whole lookup.
        /// </summary>
        internal static void Initialize(
            ConfigFile config,
            ManualLogSource log,
            Harmony harmony)
        {
            if (_installed || config == null || log == null || harmony == null)
                return;

            _log = log;

            // The entry is bound before any type lookup, so it exists in the config file even when
            // the game types cannot be found.
            _enabled = config.Bind(
                "Movement",
                "PersistentFrithDoorNavLinks",
                true,
                "Keep real NavMesh gateway links across valid doors inside a loaded Frith area or any usable settlement work area even while the door is shut, with one link per loaded resident NavMesh agent type. Door topology is not removed by physics corridor probes; real obstruction remains a movement-time concern. SettlerAI still opens the physical door on approach. Doors outside settlement/work coverage retain Solbero's stock open+near-resident rule.");

            _gatewayLinksType = AccessTools.TypeByName("Solbero.GatewayLinks");
            _frithstoneType = AccessTools.TypeByName("Solbero.Frithstone");
            _innConfigType = AccessTools.TypeByName("Solbero.InnConfig");
            _workAreaType = AccessTools.TypeByName("Solbero.WorkArea");
            _settlerRoleType = AccessTools.TypeByName("Solbero.SettlerRole");

			// Without these two types nothing can be patched; the InnConfig, WorkArea and
			// SettlerRole types are optional and only widen the coverage test.
			if (_gatewayLinksType == null || _frithstoneType == null)
			{
                _log.LogWarning(
                    "[GATEWAY-PERSIST] Solbero GatewayLinks/Frithstone type was not found; persistent closed-door nav links are unavailable.");
                return;
			}

            _bridgeableMethod = AccessTools.Method(
                _gatewayLinksType,
                "Bridgeable",
                new Type[] { typeof(Door) });

            _tryBridgeMethod = AccessTools.Method(
                _gatewayLinksType,
                "TryBridge",
                new Type[] { typeof(Door), typeof(int) });
            _gatewayTickMethod = AccessTools.Method(_gatewayLinksType, "Tick", Type.EmptyTypes);
            _gatewayClearMethod = AccessTools.Method(_gatewayLinksType, "Clear", Type.EmptyTypes);
            // Snap takes its point by reference, so the lookup needs MakeByRefType to match the
            // ref Vector3 parameter.
            _gatewaySnapMethod = AccessTools.Method(
                _gatewayLinksType,
                "Snap",
                new Type[] { typeof(Vector3).MakeByRefType(), typeof(int) });
            _gatewayAgentsField = AccessTools.Field(_gatewayLinksType, "Agents");
            // Only a generic field type with exactly one type argument is accepted; that element
            // type is the parameter type used to find GetAgentID.
            if (_gatewayAgentsField != null && _gatewayAgentsField.FieldType.IsGenericType)
            {
                Type[] doorLinks = _gatewayAgentsField.FieldType.GetGenericArguments();
                if (doorLinks != null && doorLinks.Length == 1)
                {
                    _pathfindingGetAgentIdMethod = AccessTools.Method(
                        typeof(Pathfinding),
                        "GetAgentID",
                        new Type[] { doorLinks[0] });
                }
            }

            _frithInstancesField = AccessTools.Field(
                _frithstoneType,
                "Instances");

            // Missing InnConfig leaves this handle null, and ConfiguredWorkRadius then falls back
            // to 30 m.
            _workRadiusField = _innConfigType != null
                ? AccessTools.Field(_innConfigType, "WorkRadius")
                : null;

            _frithCoversPointMethod = AccessTools.Method(
                _frithstoneType,
                "CoversPoint",
                new Type[] { typeof(Vector3), typeof(float) });

            _frithOwnerIdProperty = AccessTools.Property(_frithstoneType, "OwnerId");
            if (_workAreaType != null && _settlerRoleType != null)
            {
                _workAreaAnchorsMethod = AccessTools.Method(
                    _workAreaType,
                    "Anchors",
                    new Type[] { typeof(Vector3), typeof(long), _settlerRoleType });
                // Contains is looked up by name alone; CoveredByAnyRoleWorkArea later invokes it
                // statically with (point, area).
                _workAreaContainsMethod = AccessTools.Method(_workAreaType, "Contains");
            }

			// These three handles are the minimum for the eligibility prefix; each of the others
			// only enables or disables an individual feature.
			if (_bridgeableMethod == null ||
                _frithInstancesField == null ||
                _frithCoversPointMethod == null)
			{
                _log.LogWarning(
                    "[GATEWAY-PERSIST] Could not bind GatewayLinks.Bridgeable or Frithstone coverage; stock gateway lifecycle remains unchanged.");
                return;
			}

			harmony.Patch(
				_bridgeableMethod,
				prefix: new HarmonyMethod(
					typeof(PersistentGatewayLinksTuning),
					nameof(BridgeablePrefix)));

            // Per-agent bridging needs all four handles; otherwise only Bridgeable is patched and
            // the stock TryBridge builds its own link. The transpiler edits the stock body, which
            // still runs for every door the prefix lets through.
            if (_tryBridgeMethod != null && _gatewayAgentsField != null &&
                _gatewaySnapMethod != null && _pathfindingGetAgentIdMethod != null)
            {
                harmony.Patch(
                    _tryBridgeMethod,
                    prefix: new HarmonyMethod(
                        typeof(PersistentGatewayLinksTuning),
                        nameof(TryBridgePrefix)),
                    transpiler: new HarmonyMethod(
                        typeof(PersistentGatewayLinksTuning),
                        nameof(TryBridgeTranspiler)));
            }
            else
            {
                _log.LogWarning(
                    "[GATEWAY-PERSIST] Could not bind the complete per-agent gateway surface; persistent eligibility remains active but Solbero may still create only one agent-specific link per door.");
            }

            // The Tick postfix prunes links and tears them down when the feature is switched off;
            // if Tick is not found, links change only through EnsureAgentBridges and Clear.
            if (_gatewayTickMethod != null)
            {
                harmony.Patch(
                    _gatewayTickMethod,
                    postfix: new HarmonyMethod(
                        typeof(PersistentGatewayLinksTuning),
                        nameof(GatewayTickPostfix)));
            }

            if (_gatewayClearMethod != null)
            {
                harmony.Patch(
                    _gatewayClearMethod,
                    postfix: new HarmonyMethod(
                        typeof(PersistentGatewayLinksTuning),
                        nameof(GatewayClearPostfix)));
            }

			// Marked installed once Bridgeable is patched, even if some optional patches were
			// skipped.
			_installed = true;
            // Mirrors the guard in CoveredByAnyRoleWorkArea; here it only changes the log wording
            // and triggers the warning below.
            bool workAreasAvailable = _frithOwnerIdProperty != null &&
                _workAreaAnchorsMethod != null && _workAreaContainsMethod != null &&
                _settlerRoleType != null && _settlerRoleType.IsEnum;
            float configuredWorkRadius = ConfiguredWorkRadius();
            VerboseLogBridge.LogVerbose(
                _log,
                "[GATEWAY-PERSIST] Persistent doorway nav links enabled for the configured Frith work circle (" +
                configuredWorkRadius.ToString("0.#") +
                "m), wall-following Frith coverage" +
                (workAreasAvailable
                    ? ", and valid external settlement work areas"
                    : "") +
                ": a qualifying Door remains GatewayLinks.Bridgeable while shut and is never removed from doorway topology by the old physics corridor veto. Persistent links are maintained per door AND per loaded settler NavMesh agent type, so every resident can generate a fresh route through the same shut door. Every Door is handled independently: the full footprint midpoint is its portal centre and fixed Door.forward is its through-door direction. Persistent links are zero-width and centreline-only: no lateral/hinge lanes are ever created. If the stock 1.1m endpoint snap misses, a guarded 2.75m 3D snap may recover uneven floor height only while staying within 0.30m of the centreline; if the normal 1.05-3.00m centred runways still miss, each side is searched independently along the same centreline out to 8m, whether the door is shut or open. Real physical obstacles plus door opening/leaf clearance remain movement-time concerns. Newly loaded/built doors are picked up by Solbero's existing gateway sweep.");
            if (!workAreasAvailable)
            {
                _log.LogWarning(
                    "[GATEWAY-PERSIST] WorkArea reflection was unavailable; external configured work-area doors keep stock gateway eligibility while Frith-covered doors still use persistent links.");
            }
		}

        /// <summary>
        /// Read on every patched call, so toggling either config entry takes effect at once without
        /// re-patching.
        /// </summary>
        private static bool Active =>
            Plugin.Enabled != null &&
            Plugin.Enabled.Value &&
            _enabled != null &&
            _enabled.Value;

        /// <summary>
        /// True only when the patches are installed and both switches are on.
        /// </summary>
        internal static bool ReplacesLegacyDoorSearch => _installed && Active;

        /// <summary>
        /// Harmony prefix in which __0 is the Door. Returning true runs the stock rule; returning
        /// false with __result set to true makes a covered door bridgeable whatever its open state.
        /// </summary>
        private static bool BridgeablePrefix(Door __0, ref bool __result)
        {
            if (!Active || __0 == null)
                return true;

            try
            {
                if (!IsPersistentSettlementDoor(__0))
                    return true;

                int id = __0.gameObject.GetInstanceID();
                __result = true;
                // HashSet.Add returns false for a door already reported, so each door logs once.
                // The 64 check caps the number of log lines while the set itself keeps growing.
                if (ReportedPersistent.Add(id) && ReportedPersistent.Count <= 64)
                {
                    ZNetView view = __0.GetComponent<ZNetView>();
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    // A nonzero s_state is read as open; the value only picks the wording of the
                    // log line.
                    bool open = zdo != null && zdo.GetInt(ZDOVars.s_state, 0) != 0;
                    if (_log != null)
                    {
                        VerboseLogBridge.LogVerbose(_log,
                            "[GATEWAY-PERSIST] " + __0.gameObject.name +
                            " is inside " + GetCoverageLabel(__0) +
                            "; its doorway nav link remains eligible while " + (open ? "open" : "shut") + ".");
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogWarning(
                        "[GATEWAY-PERSIST] Eligibility probe failed; using stock gateway rule. " +
                        ex.GetType().Name + ": " + ex.Message);
                }

                return true;
            }
        }

        /// <summary>
        /// __1 is the stock integer door ID, reused as the door half of the bridge key. For a
        /// covered door the stock TryBridge is skipped even when EnsureAgentBridges builds nothing,
        /// for example when geometry fails.
        /// </summary>
        private static bool TryBridgePrefix(Door __0, int __1)
        {
            if (!Active || __0 == null)
                return true;
            try
            {
                if (!IsPersistentSettlementDoor(__0))
                    return true;
                EnsureAgentBridges(__0, __1);
                return false;
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogWarning(
                        "[GATEWAY-PERSIST] Per-agent bridge creation failed; falling back to Solbero's stock one-agent bridge for this sweep. " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                return true;
            }
        }

        /// <summary>
        /// For each agent type listed in Agents, this keeps, rebuilds or creates one link. For each
        /// agent the order is: reuse check, the fixed-reach pass over PortalReach, the outward
        /// fallback, then one success or failure log.
        /// </summary>
        private static void EnsureAgentBridges(Door door, int doorId)
        {
            if (_gatewayAgentsField == null || _gatewaySnapMethod == null ||
                _pathfindingGetAgentIdMethod == null || Pathfinding.instance == null)
                return;
            IEnumerable agents = _gatewayAgentsField.GetValue(null) as IEnumerable;
            if (agents == null)
                return;

            // The pivot is stored with each link and compared later to detect a moved door; it is
            // distinct from the portal centre used for the endpoints.
            Vector3 anchor = door.transform.position;
            Vector3 center, crossing, tangent;
            float halfWidth;
            if (!TryGetDoorPortalGeometry(
                    door, out center, out crossing, out tangent, out halfWidth))
                return;
            foreach (object agentHard in agents)
            {
                if (agentHard == null)
                    continue;
                // GetAgentID is an instance method on Pathfinding.instance; a result that is not
                // an int skips that agent.
                object id = _pathfindingGetAgentIdMethod.Invoke(
                    Pathfinding.instance, new[] { agentHard });
                if (!(id is int))
                    continue;
                int agentId = (int)id;
                long key = AgentBridgeKey(doorId, agentId);

                PersistentAgentBridge stale;
                if (AgentBridges.TryGetValue(key, out stale))
                {
                    Door owner;
                    // The existing link is kept when it is still registered, its weak reference
                    // resolves to this same door, and the pivot has moved at most 0.35 m. If the
                    // door has moved 0.5 m, the link is removed here and rebuilt below.
                    if (stale != null &&
                        NavMesh.IsLinkValid(stale.Instance) &&
                        stale.Door != null && stale.Door.TryGetTarget(out owner) &&
                        owner == door &&
                        Vector3.Distance(stale.Anchor, anchor) <= 0.35f)
                    {
                        continue;
                    }
                    RemoveAgentBridge(key, stale);
                }

                bool connected = false;
                bool outwardIslandSearch = false;
                float reach = 0f;
                float outwardPositiveReach = 0f;
                float outwardNegativeReach = 0f;
                int attempts = 0;
                int validSideA = 0;
                int validSideB = 0;
                int validBoth = 0;
                int centered = 0;
                int invalidLinks = 0;

                // Endpoints sit symmetrically at ±reach along the crossing axis. With centre
                // (0,0,0), crossing +z and reach 1.85, the desired endpoints are A (0,0,1.85) and
                // B (0,0,-1.85). The counters only feed the failure log.
                for (int i = 0; i < PortalReach.Length && !connected; i++)
                {
                    float candidateReach = PortalReach[i];
                    Vector3 desiredA = center + crossing * candidateReach;
                    Vector3 desiredB = center - crossing * candidateReach;
                    attempts++;

                    Vector3 pointA;
                    bool sideA = TrySnapPortalEndpoint(
                        desiredA, center, crossing, tangent, true, agentId, out pointA);
                    Vector3 pointB;
                    bool sideB = TrySnapPortalEndpoint(
                        desiredB, center, crossing, tangent, false, agentId, out pointB);

                    if (sideA)
                        validSideA++;
                    if (sideB)
                        validSideB++;
                    if (!sideA || !sideB)
                        continue;

                    validBoth++;
                    if (!CenteredEndpointPair(center, tangent, pointA, pointB))
                        continue;

                    centered++;
                    if (!TryAddPersistentLink(
                            door, doorId, agentId, key, anchor, pointA, pointB))
                    {
                        invalidLinks++;
                        continue;
                    }

                    connected = true;
                    reach = candidateReach;
                }

                // Each side is searched on its own, so the two reaches may differ, for example
                // +2.35 m and -4.10 m; the whole fallback counts as one attempt.
                if (!connected)
                {
                    // Search outward from the exact portal midpoint in small
                    // steps, independently per side.
                    attempts++;

                    Vector3 outwardA, outwardB;
                    float reachA, reachB;
                    bool hasA = TryFindOutwardIslandEndpoint(
                        center, crossing, tangent, true, agentId,
                        out outwardA, out reachA);
                    bool hasB = TryFindOutwardIslandEndpoint(
                        center, crossing, tangent, false, agentId,
                        out outwardB, out reachB);

                    if (hasA) validSideA++;
                    if (hasB) validSideB++;
                    if (hasA && hasB)
                    {
                        validBoth++;
                        if (CenteredEndpointPair(center, tangent, outwardA, outwardB))
                        {
                            centered++;
                            if (TryAddPersistentLink(
                                    door, doorId, agentId, key, anchor,
                                    outwardA, outwardB))
                            {
                                connected = true;
                                outwardIslandSearch = true;
                                outwardPositiveReach = reachA;
                                outwardNegativeReach = reachB;
                            }
                            else
                            {
                                invalidLinks++;
                            }
                        }
                    }
                }

                // Success clears the failure key, so a later failure for this pair is logged
                // again.
                if (connected)
                {
                    ReportedBridgeFailure.Remove(key);
                    if (_log != null)
                    {
                        string method = outwardIslandSearch
                            ? ", outward islands +" +
                              outwardPositiveReach.ToString("0.00") + "m/-" +
                              outwardNegativeReach.ToString("0.00") + "m"
                            : ", reach " + reach.ToString("0.00") + "m";
                        VerboseLogBridge.LogVerbose(
                            _log,
                            "[GATEWAY-AGENT] " +
                            door.gameObject.name +
                            " now has a persistent doorway NavMesh link for agent " + agentId +
                            " using crossing axis " +
                            CrossingAxisLabel(door, crossing) +
                            method +
                            ", centreline-only, zero-width point link at " +
                            FormatPosition(anchor) +
                            (outwardIslandSearch
                                ? " (centred outward island search)."
                                : "."));
                    }
                }
                else if (_log != null && ReportedBridgeFailure.Add(key))
                {
                    VerboseLogBridge.LogVerbose(
                        _log,
                        "[GATEWAY-AGENT] " +
                        door.gameObject.name +
                        " is persistent/eligible but no doorway portal candidate could form a NavMesh link for agent " +
                        agentId +
                        " (centreline-only portal search: normal reach <=3.00m, guarded 3D snap <=2.75m, centred outward search <=8.00m, at " +
                        FormatPosition(anchor) +
                        "; attempts=" + attempts +
                        ", snapA=" + validSideA +
                        ", snapB=" + validSideB +
                        ", both=" + validBoth +
                        ", opposite=" + centered +
                        ", invalidLink=" + invalidLinks + ").");
                }
            }
        }

        /// <summary>
        /// Measures each endpoint's offset along the tangent, which is its distance from the
        /// centreline. With alongA 0.25 and alongB -0.05, both are within 0.30, but they differ by
        /// 0.30 &gt; 0.20, so the pair is rejected; 0.10 with -0.05 is accepted.
        /// </summary>
        private static bool CenteredEndpointPair(
            Vector3 portalCenter,
            Vector3 tangent,
            Vector3 pointA,
            Vector3 pointB)
        {
            float alongA = Vector3.Dot(pointA - portalCenter, tangent);
            float alongB = Vector3.Dot(pointB - portalCenter, tangent);

            // Both endpoints must sit close to the centreline and to each other.
            return Mathf.Abs(alongA) <= 0.30f &&
                Mathf.Abs(alongB) <= 0.30f &&
                Mathf.Abs(alongA - alongB) <= 0.20f;
        }

        /// <summary>
        /// Registers the link with NavMesh and records it under key. An invalid instance returns
        /// false with nothing stored. The dictionary write overwrites the slot, and
        /// EnsureAgentBridges has already removed any stale entry for this key.
        /// </summary>
        private static bool TryAddPersistentLink(
            Door door,
            int doorId,
            int agentId,
            long key,
            Vector3 anchor,
            Vector3 pointA,
            Vector3 pointB)
        {
            var link = new NavMeshLinkData
            {
                startPosition = pointA,
                endPosition = pointB,
                // Exact centreline is intentional. No width, hinge, lateral, or
                // consecutive-waypoint lane is created through a shut door.
                width = 0f,
                costModifier = 1f,
                bidirectional = true,
                area = 0,
                agentTypeID = agentId
            };
            NavMeshLinkInstance instance = NavMesh.AddLink(link);
            if (!NavMesh.IsLinkValid(instance))
                return false;

            AgentBridges[key] = new PersistentAgentBridge
            {
                Door = new WeakReference<Door>(door),
                DoorId = doorId,
                AgentId = agentId,
                Anchor = anchor,
                Instance = instance
            };
            return true;
        }

        /// <summary>
        /// Walks stations outward from 1.85 m on one side. At each station it tries the stock Snap
        /// first, then the extended snap, and returns the first accepted point with its distance
        /// across. An accepted point lies at least 1 m past the centre on the requested side; on
        /// failure, point is the centre and reach is 0.
        /// </summary>
        private static bool TryFindOutwardIslandEndpoint(
            Vector3 portalCenter,
            Vector3 crossing,
            Vector3 tangent,
            bool positiveSide,
            int agentId,
            out Vector3 point,
            out float reach)
        {
            const float maxCenteredPerpDrift = 0.30f;
            const float maxProbeHeightDrift = 2.50f;

            float outwardSign = positiveSide ? 1f : -1f;
            for (float candidate = OutwardIslandStart;
                 candidate <= OutwardIslandEnd + 0.001f;
                 candidate += OutwardIslandStep)
            {
                Vector3 desired = portalCenter + crossing * (candidate * outwardSign);
                Vector3 snapped = desired;
                if (SnapWithSolbero(ref snapped, agentId))
                {
                    Vector3 delta = snapped - portalCenter;
                    float reached = Vector3.Dot(delta, crossing);
                    float perp = Mathf.Abs(Vector3.Dot(delta, tangent));
                    // On the positive side, a snap landing 0.8 m across is rejected although the
                    // station was 1.85 m, and a snap landing at -1.2 m is rejected too.
                    bool beyondSign = positiveSide ? reached >= 1f : reached <= -1f;
                    if (beyondSign &&
                        Mathf.Abs(snapped.y - portalCenter.y) <= maxProbeHeightDrift &&
                        perp <= maxCenteredPerpDrift)
                    {
                        point = snapped;
                        reach = Mathf.Abs(reached);
                        return true;
                    }
                }

                // Fall back to the bounded extended 3D snap at the same station.
                if (TryExtendedCenteredSnap(
                        desired, portalCenter, crossing, tangent,
                        positiveSide, agentId, out snapped))
                {
                    float reached = Vector3.Dot(snapped - portalCenter, crossing);
                    // TryExtendedCenteredSnap already rejects points less than 0.45 m past the
                    // centre on the requested side, so the absolute value here raises that limit
                    // to 1 m on the correct side.
                    if (Mathf.Abs(reached) >= 1f)
                    {
                        point = snapped;
                        reach = Mathf.Abs(reached);
                        return true;
                    }
                }
            }

            point = portalCenter;
            reach = 0f;
            return false;
        }

        /// <summary>
        /// Exposes the same portal geometry that the link builder uses to code outside this class.
        /// </summary>
        internal static bool TryGetDoorwayGeometry(
            Door door,
            out Vector3 center,
            out Vector3 crossing,
            out Vector3 tangent,
            out float halfWidth)
        {
            return TryGetDoorPortalGeometry(door, out center, out crossing, out tangent, out halfWidth);
        }

        /// <summary>
        /// Any exception is swallowed and the door is treated as not persistent.
        /// </summary>
        internal static bool IsPersistentDoor(Door door)
        {
            if (!Active || door == null)
                return false;
            try { return IsPersistentSettlementDoor(door); }
            catch { return false; }
        }

        /// <summary>
        /// Unlike IsPersistentSettlementDoor, this method falls back to a ZNetView on a parent
        /// object; a nonzero s_state counts as open.
        /// </summary>
        private static bool DoorIsOpen(Door door)
        {
            if (door == null)
                return false;
            ZNetView view = door.GetComponent<ZNetView>();
            if (view == null)
                view = door.GetComponentInParent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetInt(ZDOVars.s_state, 0) != 0;
        }

        /// <summary>
        /// The crossing axis is the door's flattened forward, and the tangent is the horizontal
        /// perpendicular. The centre is the midpoint of the solid colliders' span along the
        /// tangent. The method returns false only for a null door or a forward with almost no
        /// horizontal part; with no colliders, halfWidth keeps 1.15.
        /// </summary>
        private static bool TryGetDoorPortalGeometry(
            Door door,
            out Vector3 center,
            out Vector3 crossing,
            out Vector3 tangent,
            out float halfWidth)
        {
            center = Vector3.zero;
            crossing = Vector3.zero;
            tangent = Vector3.zero;
            halfWidth = 1.15f;
            if (door == null)
                return false;

            // Use the actual Door forward as the through-door direction.
            Transform footprint = door.transform;
            Vector3 doorForward = footprint.forward;
            doorForward.y = 0f;
            // A squared magnitude below 0.01 means the horizontal part is under 0.1, so the
            // forward is nearly vertical.
            if (doorForward.sqrMagnitude < 0.01f)
                return false;
            doorForward.Normalize();

            // For a forward of +z, Cross(up, forward) gives +x.
            Vector3 portalTangent = Vector3.Cross(Vector3.up, doorForward);
            portalTangent.y = 0f;
            if (portalTangent.sqrMagnitude < 0.01f)
                return false;
            portalTangent.Normalize();

            // Measure colliders from the owning piece root, not necessarily
            // from the Door component.
            Transform owner = footprint;
            // Prefers the Piece root, else the ZNetView. Only colliders whose nearest Piece or
            // ZNetView is that same one are counted, which excludes other pieces nested below.
            Piece piece = door.GetComponentInParent<Piece>();
            ZNetView panelView = door.GetComponentInParent<ZNetView>();
            if (piece != null)
                owner = piece.transform;
            else if (panelView != null)
                owner = panelView.transform;

            Collider[] colliders = owner.GetComponentsInChildren<Collider>(true);
            float minExtent = float.MaxValue;
            float maxExtent = float.MinValue;
            bool found = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider candidate = colliders[i];
                if (candidate == null || candidate.isTrigger)
                    continue;
                if (piece != null)
                {
                    if (candidate.GetComponentInParent<Piece>() != piece)
                        continue;
                }
                else if (panelView != null && candidate.GetComponentInParent<ZNetView>() != panelView)
                    continue;

                Bounds b = candidate.bounds;
                Vector3 local = b.center - footprint.position;
                Vector3 ext = b.extents;
                float proj =
                    Vector3.Dot(local, portalTangent);
                // The half-extent of the axis-aligned bounds projected onto the tangent. With
                // tangent (1,0,0), a bounds centre 0.5 m along x and an x extent of 1, the span is
                // [-0.5, 1.5].
                float radius =
                    Mathf.Abs(portalTangent.x) * ext.x +
                    Mathf.Abs(portalTangent.y) * ext.y +
                    Mathf.Abs(portalTangent.z) * ext.z;
                minExtent = Mathf.Min(minExtent, proj - radius);
                maxExtent = Mathf.Max(maxExtent, proj + radius);
                found = true;
            }

            crossing = doorForward;
            tangent = portalTangent;
            if (!found)
            {
                center = footprint.position;
                return true;
            }

            // With spans [-1.2, -0.8] and [0.8, 1.4], min is -1.2 and max is 1.4, giving an offset
            // of 0.1 and a halfWidth of 1.3. The centre's height is reset to the pivot height.
            float portalOffset = (minExtent + maxExtent) * 0.5f;
            halfWidth = Mathf.Max(0f, (maxExtent - minExtent) * 0.5f);
            center = footprint.position + tangent * portalOffset;
            center.y = footprint.position.y;
            return true;
        }

        /// <summary>
        /// Two decimals per axis, using the current culture's decimal separator.
        /// </summary>
        private static string FormatPosition(Vector3 position)
        {
            return "(" + position.x.ToString("0.00") + "," +
                position.y.ToString("0.00") + "," +
                position.z.ToString("0.00") + ")";
        }

        /// <summary>
        /// The 0.94 threshold is about cos 20°. For crossings from TryGetDoorPortalGeometry the
        /// axis is the flattened door forward, so the first test matches. The label is only used in
        /// logs, and any exception is swallowed.
        /// </summary>
        private static string CrossingAxisLabel(Door door, Vector3 axis)
        {
            try
            {
                Transform t = door.transform;
                Vector3 forward = t.forward;
                Vector3 right = t.right;
                forward.y = 0f;
                right.y = 0f;
                if (forward.sqrMagnitude > 0.01f)
                {
                    forward.Normalize();
                    if (Mathf.Abs(Vector3.Dot(axis, forward)) > 0.94f)
                        return "root-forward";
                }
                if (right.sqrMagnitude > 0.01f)
                {
                    right.Normalize();
                    if (Mathf.Abs(Vector3.Dot(axis, right)) > 0.94f)
                        return "root-right";
                }
            }
            catch
            {
            }

            return "door-footprint-axis";
        }

        /// <summary>
        /// Each probe is snapped with the stock Snap, then kept only if it lies at least 0.45 m
        /// past the centre on this side, within 2.5 m of the centre's height and within 0.30 m of
        /// the centreline. The lowest score wins; if no probe survives, the extended snap is tried.
        /// </summary>
        private static bool TrySnapPortalEndpoint(
            Vector3 desired,
            Vector3 portalCenter,
            Vector3 crossing,
            Vector3 tangent,
            bool positiveSide,
            int agentId,
            out Vector3 point)
        {
            bool found = false;
            Vector3 best = desired;
            float bestScore = float.MaxValue;
            float minCrossing = 0.45f;

            // Probes shifted along the crossing axis are only scored choices;
            // the returned endpoint must still be centred and must remain
            // outside the portal threshold on this side.
            for (int pi = 0; pi < PortalProjectionRadii.Length; pi++)
            {
                float radius = PortalProjectionRadii[pi];
                for (int j = 0; j < 3; j++)
                {
                    if (radius == 0f && j != 0)
                        continue;
                    Vector3 delta = Vector3.zero;
                    if (j == 1)
                        delta = crossing * radius;
                    else if (j == 2)
                        delta = -crossing * radius;

                    Vector3 candidate = desired + delta;
                    if (!SnapWithSolbero(ref candidate, agentId))
                        continue;

                    Vector3 delta2 = candidate - portalCenter;
                    float across = Vector3.Dot(delta2, crossing);
                    if (positiveSide ? across < minCrossing : across > -minCrossing)
                        continue;
                    if (Mathf.Abs(candidate.y - portalCenter.y) > 2.5f)
                        continue;

                    float along =
                        Mathf.Abs(Vector3.Dot(delta2, tangent));
                    if (along > 0.30f)
                        continue;

                    Vector3 drift = candidate - desired;
                    drift.y = 0f;
                    float orthogonalDrift =
                        Mathf.Abs(Vector3.Dot(drift, crossing));
                    // Centreline offset is weighted 20 times. With along 0.1, drift along the
                    // crossing axis 0.2 and a height difference of 0.4, the score is 2.0 + 0.2 +
                    // 0.2 = 2.4.
                    float score = along * 20f + orthogonalDrift +
                        Mathf.Abs(candidate.y - desired.y) * 0.5f;
                    if (!found || score < bestScore)
                    {
                        found = true;
                        bestScore = score;
                        best = candidate;
                    }
                }
            }

            if (found)
            {
                point = best;
                return true;
            }

            return TryExtendedCenteredSnap(desired, portalCenter, crossing, tangent, positiveSide, agentId, out point);
        }

        /// <summary>
        /// Samples the NavMesh within 2.75 m for this agent type across all areas. It rejects a hit
        /// that is less than 0.45 m past the centre on this side, more than 0.30 m off the
        /// centreline, more than 2.5 m off in height, or more than 0.85 m off the desired crossing
        /// distance. A rejection returns the desired point with false.
        /// </summary>
        private static bool TryExtendedCenteredSnap(
            Vector3 desired,
            Vector3 portalCenter,
            Vector3 crossing,
            Vector3 tangent,
            bool positiveSide,
            int agentId,
            out Vector3 point)
        {
            const float minCrossing = 0.45f;
            const float maxAlongOffset = 0.30f;
            const float maxHeightOffset = 2.50f;
            const float maxForwardDrift = ExtendedCenteredForwardDrift;

            var filter = new NavMeshQueryFilter
            {
                agentTypeID = agentId,
                areaMask = NavMesh.AllAreas
            };
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(
                    desired, out hit, ExtendedCenteredSnapRadius, filter))
            {
                point = desired;
                return false;
            }

            Vector3 candidate = hit.position;
            Vector3 delta = candidate - portalCenter;
            float across = Vector3.Dot(delta, crossing);
            // The result must be a destination strictly past this door's own
            // threshold.
            if (positiveSide ? across < minCrossing : across > -minCrossing)
            {
                point = desired;
                return false;
            }
            if (Mathf.Abs(Vector3.Dot(delta, tangent)) > maxAlongOffset ||
                Mathf.Abs(candidate.y - portalCenter.y) > maxHeightOffset)
            {
                point = desired;
                return false;
            }

            float desiredAcross = Vector3.Dot(desired - portalCenter, crossing);
            if (Mathf.Abs(across - desiredAcross) > maxForwardDrift)
            {
                point = desired;
                return false;
            }

            point = candidate;
            return true;
        }

        /// <summary>
        /// Reflection writes the by-ref argument back into args[0], which is copied out here. A
        /// result that is not a bool, or is false, leaves point unchanged.
        /// </summary>
        private static bool SnapWithSolbero(ref Vector3 point, int agentId)
        {
            object[] args = new object[] { point, agentId };
            object result = _gatewaySnapMethod.Invoke(null, args);
            if (!(result is bool) || !(bool)result)
                return false;

            if (args[0] is Vector3)
                point = (Vector3)args[0];
            return true;
        }

        /// <summary>
        /// With doorId 5 and agentId -1, the key is 0x0000000500000000 ^ 0xFFFFFFFF =
        /// 0x00000005FFFFFFFF. The uint cast keeps a negative agent ID from sign-extending into the
        /// door bits.
        /// </summary>
        private static long AgentBridgeKey(int doorId, int agentId)
        {
            return ((long)doorId << 32) ^ (uint)agentId;
        }

        /// <summary>
        /// Returns true when any door holding a bridge has its portal centre within 3 m
        /// horizontally of the segment from–to, or of any original path point in the clamped index
        /// range. Each door is checked once per call through DoorId, even with several agent links,
        /// and its geometry is recomputed on every call.
        /// </summary>
        internal static bool NormalPathSmoothingTouchesPersistentDoor(
            Vector3 from, Vector3 to,
            IList<Vector3> originalPath, int firstIndex, int lastIndex)
        {
            if (!Active || AgentBridges.Count == 0)
                return false;

            const float safeClearance = 3f;
            float safeClearanceSqr = safeClearance * safeClearance;
            HashSet<int> seenDoors = new HashSet<int>();
            foreach (PersistentAgentBridge candidate in AgentBridges.Values)
            {
                Door doorObject;
                Vector3 center, crossing, tangent;
                float halfWidth;
                if (candidate == null || candidate.Door == null ||
                    !candidate.Door.TryGetTarget(out doorObject) ||
                    doorObject == null ||
                    !seenDoors.Add(candidate.DoorId) ||
                    !TryGetDoorPortalGeometry(
                        doorObject, out center, out crossing,
                        out tangent, out halfWidth))
                {
                    continue;
                }

                if (DistancePointToSegmentXZSquared(center, from, to) <= safeClearanceSqr)
                    return true;

                if (originalPath != null && originalPath.Count > 0)
                {
                    // With 5 points, firstIndex -2 and lastIndex 1 give 0..1. A lastIndex of 9
                    // clamps to 4, and a lastIndex below first checks only first.
                    int first = Mathf.Clamp(firstIndex, 0, originalPath.Count - 1);
                    int last = Mathf.Clamp(lastIndex, first, originalPath.Count - 1);
                    for (int s = first; s <= last; s++)
                    {
                        Vector3 delta = originalPath[s] - center;
                        delta.y = 0f;
                        if (delta.sqrMagnitude <= safeClearanceSqr)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Ignores height. For point (1,·,1), a (0,·,0) and b (2,·,0), t is 0.5, the closest point
        /// is (1,0) and the result is 1. A segment shorter than 0.01 m yields the squared distance
        /// to a.
        /// </summary>
        private static float DistancePointToSegmentXZSquared(
            Vector3 point, Vector3 a, Vector3 b)
        {
            Vector2 p = new Vector2(point.x, point.z);
            Vector2 pa = new Vector2(a.x, a.z);
            Vector2 ab = new Vector2(b.x, b.z) - pa;
            float lenSq = ab.sqrMagnitude;
            if (lenSq <= 0.0001f)
                return (p - pa).sqrMagnitude;

            float t = Mathf.Clamp01(Vector2.Dot(p - pa, ab) / lenSq);
            Vector2 closest = pa + ab * t;
            return (p - closest).sqrMagnitude;
        }

        /// <summary>
        /// Runs after the stock Tick. When the switch is off, every link is removed immediately;
        /// otherwise links are pruned and a count is logged every 20 unscaled seconds.
        /// </summary>
        private static void GatewayTickPostfix()
        {
            if (!Active)
            {
                RemoveAllAgentBridges();
                return;
            }
            PruneAgentBridges();
            if (_log != null && Time.unscaledTime >= _nextAgentBridgeReport)
            {
                _nextAgentBridgeReport = Time.unscaledTime + 20f;
                _log.LogDebug("[GATEWAY-AGENT] " + AgentBridges.Count +
                    " persistent per-agent doorway link(s) active.");
            }
        }

        /// <summary>
        /// Drops every link; clearing the failure set lets failures log again after the stock
        /// reset.
        /// </summary>
        private static void GatewayClearPostfix()
        {
            RemoveAllAgentBridges();
            ReportedBridgeFailure.Clear();
        }

        /// <summary>
        /// Expires an entry when its link is no longer registered, its door is gone, the door is no
        /// longer covered, or the pivot has moved more than 0.35 m. Removal waits until enumeration
        /// ends, because the dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void PruneAgentBridges()
        {
            if (AgentBridges.Count == 0)
                return;
            ExpiredAgentBridges.Clear();
            foreach (KeyValuePair<long, PersistentAgentBridge> kv in AgentBridges)
            {
                PersistentAgentBridge link = kv.Value;
                Door door;
                if (link == null || !NavMesh.IsLinkValid(link.Instance) ||
                    link.Door == null || !link.Door.TryGetTarget(out door) ||
                    door == null || !IsPersistentSettlementDoor(door) ||
                    Vector3.Distance(door.transform.position, link.Anchor) > 0.35f)
                {
                    ExpiredAgentBridges.Add(kv.Key);
                }
            }
            for (int i = 0; i < ExpiredAgentBridges.Count; i++)
            {
                long key = ExpiredAgentBridges[i];
                PersistentAgentBridge link;
                AgentBridges.TryGetValue(key, out link);
                RemoveAgentBridge(key, link);
            }
            ExpiredAgentBridges.Clear();
        }

        /// <summary>
        /// Enumerates without modifying the dictionary, ignores exceptions from RemoveLink, then
        /// clears every entry in one step.
        /// </summary>
        private static void RemoveAllAgentBridges()
        {
            if (AgentBridges.Count == 0)
                return;
            foreach (PersistentAgentBridge link in AgentBridges.Values)
            {
                if (link != null && NavMesh.IsLinkValid(link.Instance))
                {
                    try { NavMesh.RemoveLink(link.Instance); } catch { }
                }
            }
            AgentBridges.Clear();
        }

        /// <summary>
        /// The dictionary entry is removed even when the bridge is null or its link is already
        /// invalid.
        /// </summary>
        private static void RemoveAgentBridge(long key, PersistentAgentBridge bridge)
        {
            if (bridge != null && NavMesh.IsLinkValid(bridge.Instance))
            {
                try { NavMesh.RemoveLink(bridge.Instance); } catch { }
            }
            AgentBridges.Remove(key);
        }

        /// <summary>
        /// Requires an active, enabled door with a valid ZNetView on the same object and a non-null
        /// ZDO. A cached result is reused for one second while the weak reference still resolves to
        /// this door and the pivot has moved at most 0.2 m (squared 0.04).
        /// </summary>
        private static bool IsPersistentSettlementDoor(Door door)
        {
            if (door == null || !door.isActiveAndEnabled)
                return false;

            ZNetView view = door.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return false;

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return false;

            int id = door.gameObject.GetInstanceID();
            Vector3 pos = door.transform.position;
            float now = Time.unscaledTime;
            DoorEligibility cached;
            Door cachedDoor;
            if (Eligibility.TryGetValue(id, out cached) &&
                cached != null &&
                now < cached.Until &&
                cached.Door != null &&
                cached.Door.TryGetTarget(out cachedDoor) &&
                cachedDoor == door &&
                Vector3.SqrMagnitude(cached.Position - pos) <= 0.04f)
            {
                return cached.Persistent;
            }

            // Recomputes coverage and stores the result with a one-second expiry, along with the
            // label used by GetCoverageLabel.
            bool persistent = CoveredByLoadedFrithOrWorkArea(pos, out string coverage);
            Eligibility[id] = new DoorEligibility
            {
                Door = new WeakReference<Door>(door),
                Position = pos,
                Until = now + 1f,
                Persistent = persistent,
                Coverage = coverage
            };

            // Pruning runs during these lookups, at most once every 30 seconds.
            if (now >= _nextPrune)
            {
                _nextPrune = now + 30f;
                PruneEligibility(now);
            }

            return persistent;
        }

        /// <summary>
        /// Iterates Frithstone.Instances, skips inactive ones and runs three tests per instance in
        /// order; the first success returns with its label. An exception on one instance only moves
        /// on to the next instance.
        /// </summary>
        private static bool CoveredByLoadedFrithOrWorkArea(Vector3 position, out string coverage)
        {
            coverage = null;
            IEnumerable instances = _frithInstancesField.GetValue(null) as IEnumerable;
            if (instances == null)
                return false;

            foreach (object instance in instances)
            {
                Component frith = instance as Component;
                if (frith == null || frith.gameObject == null ||
                    !frith.gameObject.activeInHierarchy)
                {
                    continue;
                }

                try
                {
                    // Fast path first: the configured work radius circle.
                    float configuredRadius = ConfiguredWorkRadius();
                    float dx = position.x - frith.transform.position.x;
                    float dz = position.z - frith.transform.position.z;
                    // This is a horizontal circle test. With radius 30, a door 20 m east and 25 m
                    // north gives 400 + 625 = 1025 > 900, so it falls through to CoversPoint.
                    if (dx * dx + dz * dz <= configuredRadius * configuredRadius)
                    {
                        coverage = "configured Frith work radius (" +
                            configuredRadius.ToString("0.#") + "m)";
                        return true;
                    }

                    // Otherwise ask the Frithstone's own coverage query.
                    object result = _frithCoversPointMethod.Invoke(
                        instance, new object[] { position, 30f });
                    if (result is bool && (bool)result)
                    {
                        coverage = "wall-following Frith coverage";
                        return true;
                    }

                    string roleName;
                    if (CoveredByAnyRoleWorkArea(
                            instance, frith.transform.position, position, out roleName))
                    {
                        coverage = "external settlement work area" +
                            (string.IsNullOrEmpty(roleName) ? string.Empty : " (" + roleName + ")");
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// The configured value has a floor of 8: a setting of 5 gives 8 and 40 gives 40. A missing
        /// field or entry, or any exception, gives 30.
        /// </summary>
        private static float ConfiguredWorkRadius()
        {
            try
            {
                ConfigEntry<float> radius = _workRadiusField != null
                    ? _workRadiusField.GetValue(null) as ConfigEntry<float>
                    : null;
                if (radius != null)
                    return Mathf.Max(8f, radius.Value);
            }
            catch
            {
            }
            return 30f;
        }

        /// <summary>
        /// OwnerId must box as a long. Every value from Enum.GetValues is tried with Anchors(home,
        /// ownerId, role), where home is the Frithstone position. A null area is skipped, and the
        /// first role whose area contains the point is named.
        /// </summary>
        private static bool CoveredByAnyRoleWorkArea(
            object frith, Vector3 home, Vector3 point, out string roleName)
        {
            roleName = null;
            if (_frithOwnerIdProperty == null || _workAreaAnchorsMethod == null ||
                _workAreaContainsMethod == null || _settlerRoleType == null ||
                !_settlerRoleType.IsEnum)
            {
                return false;
            }

            object ownerHard = _frithOwnerIdProperty.GetValue(frith, null);
            if (!(ownerHard is long))
                return false;

            long ownerId = (long)ownerHard;
            Array roles = Enum.GetValues(_settlerRoleType);
            for (int i = 0; i < roles.Length; i++)
            {
                object role = roles.GetValue(i);
                object area = _workAreaAnchorsMethod.Invoke(
                    null, new object[] { home, ownerId, role });
                if (area == null)
                    continue;
                object contains = _workAreaContainsMethod.Invoke(
                    null, new object[] { point, area });
                if (contains is bool && (bool)contains)
                {
                    roleName = role != null ? role.ToString() : null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the label cached by IsPersistentSettlementDoor, which BridgeablePrefix has just
        /// run, then recomputes, then falls back to a generic label.
        /// </summary>
        private static string GetCoverageLabel(Door door)
        {
            try
            {
                if (door == null)
                    return "settlement gateway coverage";
                int id = door.gameObject.GetInstanceID();
                DoorEligibility cached;
                if (Eligibility.TryGetValue(id, out cached) &&
                    cached != null &&
                    !string.IsNullOrEmpty(cached.Coverage))
                {
                    return cached.Coverage;
                }

                string coverage;
                if (CoveredByLoadedFrithOrWorkArea(
                        door.transform.position, out coverage) &&
                    !string.IsNullOrEmpty(coverage))
                {
                    return coverage;
                }
            }
            catch
            {
            }
            return "settlement gateway coverage";
        }

        /// <summary>
        /// Removes entries that expired more than 5 s ago or whose door is gone; with Until 100,
        /// now 104 keeps the entry and now 106 removes it. The matching ReportedPersistent IDs go
        /// too, so those doors are announced again.
        /// </summary>
        private static void PruneEligibility(float now)
        {
            if (Eligibility.Count == 0)
                return;
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, DoorEligibility> kv in Eligibility)
            {
                DoorEligibility candidate = kv.Value;
                Door door;
                if (candidate == null || candidate.Until + 5f < now ||
                    candidate.Door == null ||
                    !candidate.Door.TryGetTarget(out door) ||
                    door == null)
                {
                    expired.Add(kv.Key);
                }
            }

            for (int i = 0; i < expired.Count; i++)
            {
                Eligibility.Remove(expired[i]);
                ReportedPersistent.Remove(expired[i]);
            }
        }

        // Replace the stock "open" wording in TryBridge's diagnostic string,
        // since Bridgeable may now accept a shut door.
        private static IEnumerable<CodeInstruction> TryBridgeTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldstr)
                {
                    string value = instruction.operand as string;
                    // Only this exact literal is replaced; any other string passes through
                    // unchanged.
                    if (value != null &&
                        value == " while it stands open; a route across it ")
                    {
                        instruction.operand = " as a gateway; a route across it ";
                    }
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// One cached coverage answer: Door is held through a WeakReference, Position and Until
        /// invalidate the entry, and Coverage is the log label.
        /// </summary>
        private sealed class DoorEligibility
        {
            internal WeakReference<Door> Door;
            internal Vector3 Position;
            internal float Until;
            internal bool Persistent;
            internal string Coverage;
        }

        /// <summary>
        /// One registered link. Anchor is the pivot at creation, compared with a 0.35 m tolerance,
        /// and DoorId lets NormalPathSmoothingTouchesPersistentDoor check each door once.
        /// </summary>
        private sealed class PersistentAgentBridge
        {
            internal WeakReference<Door> Door;
            internal int DoorId;
            internal int AgentId;
            internal Vector3 Anchor;
            internal NavMeshLinkInstance Instance;
        }
    }
}
