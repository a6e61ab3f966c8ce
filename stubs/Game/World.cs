// Stand-in for the game's world pieces (Door, Pickable, Plant, TreeBase, TreeLog, MineRock5,
// Destructible, WearNTear, Bed, Chair, Switch, Ship, Vagon, ImpactEffect, Heightmap,
// ZoneSystem, PrivateArea): the state the plug-in reads, kept plainly. Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>0 shut; 1 or -1 open to either side.</summary>
    public void SetState(int state) { m_nview?.GetZDO()?.Set(ZDOVars.s_state, state); }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    private ZNetView m_nview;
    private bool m_picked;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool GetPicked() { return m_picked; }
    public bool CanBePicked() { return !m_picked; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        m_nview?.GetZDO()?.Set("picked", picked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        SetPicked(true);
    }
}

public class Plant : MonoBehaviour
{
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public string m_name = "";
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class TreeBase : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public class TreeLog : MonoBehaviour { }

public class MineRock5 : MonoBehaviour { private void Awake() { } }

public class Destructible : MonoBehaviour { private void Awake() { } }

public class WearNTear : MonoBehaviour { private void Awake() { } }

public class Bed : MonoBehaviour
{
    public string GetHoverText() { return "Bed"; }

    public bool Interact(Humanoid human, bool repeat, bool alt) { return true; }
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_name = "Chair";

    public string GetHoverText() { return m_name; }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (human != null) human.m_sitting = true;
        return true;
    }
}

public class Switch : MonoBehaviour
{
    public string m_hoverText = "";

    public string GetHoverText() { return m_hoverText; }

    public bool Interact(Humanoid character, bool hold, bool alt) { return true; }
}

public class Ship : MonoBehaviour
{
    public float m_stearForce = 0.5f;
    public float m_rudderSpeed = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Vagon : MonoBehaviour { }

public class ImpactEffect : MonoBehaviour
{
    public float m_damage = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision info)
    {
        Destructible target = info?.collider != null ? info.collider.GetComponentInParent<Destructible>() : null;
        if (target != null) Hits.Add(target);
    }

    /// <summary>What the falling object has damaged.</summary>
    public readonly List<Destructible> Hits = new List<Destructible>();
}

/// <summary>Ground tiles. Each knows its biome and a paint mask (r: dirt, g: cultivated,
/// b: paved) that a host paints per point.</summary>
public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_size = 64f;
    public Biome m_biome = Biome.Meadows;
    private readonly Dictionary<Vector2Int, Color> _paint = new Dictionary<Vector2Int, Color>();

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
            if (Mathf.Abs(point.x - h.transform.position.x) <= h.m_size * 0.5f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_size * 0.5f) return h;
        return null;
    }

    private static Vector2Int Cell(Vector3 p) { return new Vector2Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z)); }

    public void SetPaint(Vector3 point, Color mask) { _paint[Cell(point)] = mask; }

    public Color GetPaintMask(Vector3 point) { return _paint.TryGetValue(Cell(point), out Color c) ? c : new Color(0, 0, 0, 0); }

    public Biome GetBiome(Vector3 point) { return m_biome; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() { instance = this; }
}

/// <summary>Wards: an area in which only permitted players may build or take.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    private void Awake() { s_allAreas.Add(this); }
    private void OnDestroy() { s_allAreas.Remove(this); }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area.m_enabled || Utils.DistanceXZ(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.m_permitted.Contains(me)) return false;
        }
        return true;
    }
}
