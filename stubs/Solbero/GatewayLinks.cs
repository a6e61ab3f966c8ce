// Stand-in for Solbero's GatewayLinks: NavMesh links through doorways. A door is a gateway while
// it stands open with a resident near; each sweep links such doors for the settler agent type.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace Solbero
{
    public static partial class GatewayLinks
    {
        /// <summary>The NavMesh agent types the loaded settlers walk with.</summary>
        public static readonly List<Pathfinding.AgentType> Agents = new List<Pathfinding.AgentType> { Pathfinding.AgentType.Humanoid, Pathfinding.AgentType.HumanoidBig };

        private static readonly Dictionary<int, NavMeshLinkInstance> Links = new Dictionary<int, NavMeshLinkInstance>();

        /// <summary>What the last bridge attempt reported.</summary>
        public static string LastReport = "";

        /// <summary>Open, with a resident within 10 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Bridgeable(Door door)
        {
            if (door == null || !door.isActiveAndEnabled) return false;
            ZNetView view = door.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0) return false;
            foreach (SettlerController settler in SettlerController.Instances)
                if (settler != null && Vector3.Distance(settler.transform.position, door.transform.position) <= 10f) return true;
            return false;
        }

        /// <summary>Links the two sides of the doorway, 1.1 m out, for the first agent type.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryBridge(Door door, int doorId)
        {
            if (Links.ContainsKey(doorId) || Agents.Count == 0 || Pathfinding.instance == null) return;
            int agent = Pathfinding.instance.GetAgentID(Agents[0]);
            Vector3 forward = door.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 a = door.transform.position + forward * 1.1f, b = door.transform.position - forward * 1.1f;
            if (!Snap(ref a, agent) || !Snap(ref b, agent))
            {
                LastReport = door.name + " has no ground on both sides.";
                return;
            }
            Links[doorId] = NavMesh.AddLink(new NavMeshLinkData { startPosition = a, endPosition = b, width = 1f, costModifier = 1f, bidirectional = true, area = 0, agentTypeID = agent });
            LastReport = "Linked " + door.name + " while it stands open; a route across it " + Agents[0] + " agents may take.";
        }

        /// <summary>Moves the point onto the NavMesh of that agent type (within 1.1 m).</summary>
        public static bool Snap(ref Vector3 point, int agentId)
        {
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, 1.1f, new NavMeshQueryFilter { agentTypeID = agentId, areaMask = NavMesh.AllAreas })) return false;
            point = hit.position;
            return true;
        }

        /// <summary>One sweep: bridge every bridgeable door, unlink the rest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                int id = door.GetInstanceID();
                if (Bridgeable(door)) TryBridge(door, id);
                else if (Links.TryGetValue(id, out NavMeshLinkInstance link)) { NavMesh.RemoveLink(link); Links.Remove(id); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Clear()
        {
            foreach (NavMeshLinkInstance link in Links.Values) NavMesh.RemoveLink(link);
            Links.Clear();
        }
    }
}
