// Stand-in for the game's characters and their AI (Character, Humanoid, Player, BaseAI,
// MonsterAI, VisEquipment, Pathfinding, MessageHud, Hud, EffectList): plain state that the
// plug-in reads and sets, with movement written straight into the transform. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public UnityEngine.UI.Text m_hoverName;

    private void Awake() { instance = this; }

    private void UpdateCrosshair(Player player, float bowDrawPercentage) { }
}

/// <summary>A set of effects a piece plays; it records what it was asked to play.</summary>
public class EffectList
{
    public readonly List<Vector3> Played = new List<Vector3>();

    /// <summary>
    /// Only the position is recorded and nothing is spawned, whereas the game instantiates the
    /// effect prefabs and returns them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerId = default)
    {
        Played.Add(basePos);
        return new GameObject[0];
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    private Vector3 m_currentVel;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir = Vector3.forward;
    private bool m_walk;
    public float m_health = 100f;
    public bool m_sitting;
    public bool m_attached;
    /// <summary>Messages shown to this character, newest last.</summary>
    public readonly List<string> Messages = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public float GetRadius()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? capsule.radius : 0.5f;
    }

    public bool IsDead() { return m_health <= 0f; }
    public bool IsSitting() { return m_sitting; }
    public bool IsAttached() { return m_attached; }
    public Vector3 GetVelocity() { return m_currentVel; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public bool GetWalk() { return m_walk; }
    public Vector3 GetLookDir() { return m_lookDir; }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetWalk(bool walk) { m_walk = walk; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool hideDuplicate = false) { Messages.Add(msg); }

    /// <summary>Writes the velocity to the ZDO of an owned character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncVelocity()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.IsOwner()) zdo.Set("vel", m_currentVel);
    }

    /// <summary>The host moves a character by setting its velocity.</summary>
    public void SetVelocity(Vector3 velocity) { m_currentVel = velocity; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected VisEquipment m_visEquipment;
    public EffectList m_consumeItemEffects = new EffectList();
    public bool m_inAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() { return m_inventory; }
    public bool InAttack() { return m_inAttack; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item ||
            m_legItem == item || m_helmetItem == item || m_shoulderItem == item);
    }

    /// <summary>
    /// This stub does not check that the item is equipable or held in the inventory, and a
    /// two-handed weapon leaves the left hand as it is. Every type not listed, Material included,
    /// goes to the right hand. The game's EquipItem refuses an item that is not in the inventory.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = Swap(m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = Swap(m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = Swap(m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = Swap(m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = Swap(m_shoulderItem, item); break;
            default: m_rightItem = Swap(m_rightItem, item); break;
        }
        return true;
    }

    private static ItemDrop.ItemData Swap(ItemDrop.ItemData old, ItemDrop.ItemData item)
    {
        if (old != null) old.m_equipped = false;
        item.m_equipped = true;
        return item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        item.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    private CraftingStation m_currentStation;
    /// <summary>What the player's crosshair rests on; the host sets it.</summary>
    public GameObject m_hovering;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// Empty in this stub, so none of the game's per-frame player update runs.
    /// </summary>
    private void Update() { }

    public static List<Player> GetAllPlayers() { return s_players; }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        return s_players.Where(p => p != null && Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    }

    public long GetPlayerID() { return m_playerID; }
    public GameObject GetHoverObject() { return m_hovering; }

    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == req.m_resItem.m_itemData.m_shared.m_name);
            if (item != null && need > 0)
            {
                amount = need;
                return item;
            }
        }
        return null;
    }
}

public class VisEquipment : MonoBehaviour
{
    /// <summary>Stable hash of the right-hand item's prefab name (0: empty hand).</summary>
    public int m_rightItem;
    public GameObject m_rightItemInstance;
    public Transform m_rightHand;

    public void SetRightItem(string name) { m_rightItem = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(); }

    /// <summary>
    /// Empty in this stub; the game's UpdateVisuals spawns the equipment models, so
    /// m_rightItemInstance here holds only what is assigned to it.
    /// </summary>
    private void UpdateVisuals() { }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize = 2, HugeSize = 3, HorseSize = 4, HumanoidNoSwim = 5, HumanoidAvoidWater = 6, Fish = 7, HumanoidBig = 8, BigFish = 9, GoblinBruteSize = 10, HumanoidBigNoSwim = 11, Abomination = 12, SeekerQueen = 13 }

    public static Pathfinding instance;

    private void Awake() { instance = this; }

    public int GetAgentID(AgentType agentType) { return (int)agentType; }

    /// <summary>NavMesh polygon corners a host lays out; a path bends at those within 0.5 m of its line.</summary>
    public readonly List<Vector3> m_corners = new List<Vector3>();

    /// <summary>Straight line through the nearby corners: the NavMesh stand-in has no obstacles.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType)
    {
        // This stub returns true every time, whereas the game's GetPath returns false when its
        // NavMesh has no path between the points.
        path.Clear();
        path.Add(from);
        Vector3 line = to - from;
        float length2 = Mathf.Max(line.sqrMagnitude, 1e-6f);
        path.AddRange(m_corners
            .Select(c => new { c, t = Vector3.Dot(c - from, line) / length2 })
            .Where(e => e.t > 0f && e.t < 1f && (from + line * e.t - e.c).magnitude <= 0.5f)
            .OrderBy(e => e.t).Select(e => e.c));
        path.Add(to);
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;
    protected List<Vector3> m_path = new List<Vector3>();
    protected Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    private float m_lastFindPathTime = -999f;
    private Vector3 m_lastFindPathTarget = new Vector3(-999999f, -999999f, -999999f);
    private bool m_lastFindPathResult;
    public bool m_alerted;
    public int m_faction;
    public float m_speed = 2f;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsAlerted() { return m_alerted; }

    /// <summary>
    /// Here any two different faction numbers count as enemies, and a character without BaseAI is
    /// faction 0, so two such characters are never enemies. The game's IsEnemy applies per-faction
    /// rules instead.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        BaseAI aiA = a.GetComponent<BaseAI>();
        BaseAI aiB = b.GetComponent<BaseAI>();
        int fa = aiA != null ? aiA.m_faction : 0;
        int fb = aiB != null ? aiB.m_faction : 0;
        return fa != fb;
    }

    /// <summary>No solid collider of a third object lies on the line from the eyes (1.6 m up)
    /// to the target's middle (1 m up).</summary>
    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        Vector3 eye = transform.position + Vector3.up * 1.6f, to = target.transform.position + Vector3.up - eye;
        return to.magnitude < 0.01f || !Physics.RaycastAll(eye, to, to.magnitude, ~0, QueryTriggerInteraction.Ignore)
            .Any(h => h.collider.transform.root != target.transform.root && h.collider.transform.root != transform.root);
    }

    public void StopMoving()
    {
        m_path.Clear();
        m_character?.SetMoveDir(Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool FindPath(Vector3 target)
    {
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = target;
        m_lastFindPathResult = Pathfinding.instance != null
            ? Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType)
            : BuildStraightPath(target);
        return m_lastFindPathResult;
    }

    private bool BuildStraightPath(Vector3 target)
    {
        m_path.Clear();
        m_path.Add(transform.position);
        m_path.Add(target);
        return true;
    }

    /// <summary>Follows m_path corner by corner; true once within dist of the goal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(point, transform.position) < dist) { StopMoving(); return true; }
        if (m_path.Count == 0 || (m_path[m_path.Count - 1] - point).magnitude > 0.5f)
            if (!FindPath(point)) return false;
        while (m_path.Count > 0 && Utils.DistanceXZ(m_path[0], transform.position) < (run ? 1f : 0.5f)) m_path.RemoveAt(0);
        if (m_path.Count == 0) { StopMoving(); return true; }
        MoveTowards(m_path[0] - transform.position, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        if (Utils.DistanceXZ(point, transform.position) < dist) { StopMoving(); return true; }
        MoveTowards(d, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character?.SetMoveDir(dir.normalized);
        m_character?.SetWalk(!run);
    }
}

public class MonsterAI : BaseAI
{
    protected Character m_targetCreature;

    public Character GetTargetCreature() { return m_targetCreature; }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
