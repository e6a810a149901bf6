// Stand-in of the game's pieces and nature: Piece, CraftingStation, WearNTear (health, support), Container, Ship,
// OfferingBowl, and what breaks into item drops (ObjectDB's items): TreeBase (falls into a TreeLog), TreeLog,
// MineRock, MineRock5, Destructible, Pickable; Plant grows into its prefab. Health lives in the ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What a tree, log, rock or bush leaves when it breaks: m_dropMin to m_dropMax stacks of its items.</summary>
[System.Serializable]
public class DropTable
{
    public struct DropData
    {
        public string m_item;
        public int m_stackMin, m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;

    public DropTable() { }
    public DropTable(string item, int stackMin, int stackMax, int drops = 1)
    {
        m_drops.Add(new DropData { m_item = item, m_stackMin = stackMin, m_stackMax = stackMax });
        m_dropMin = m_dropMax = drops;
    }

    /// <summary>Drops the stacks spread along from-to.</summary>
    public void Drop(Vector3 from, Vector3 to)
    {
        int n = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && m_drops.Count > 0; i++)
        {
            var d = m_drops[Random.Range(0, m_drops.Count)];
            var p = Vector3.Lerp(from, to, (i + 0.5f) / n) + new Vector3(Random.Range(-0.4f, 0.4f), 0f, Random.Range(-0.4f, 0.4f));
            SpawnItem(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.m_item) : null, Random.Range(d.m_stackMin, d.m_stackMax + 1), p);
        }
    }

    /// <summary>An item drop of the prefab with the stack, on the ground at p.</summary>
    public static ItemDrop SpawnItem(GameObject prefab, int stack, Vector3 p)
    {
        if (prefab == null || stack <= 0) return null;
        if (ZoneSystem.instance != null) p.y = Mathf.Max(p.y, ZoneSystem.instance.GetGroundHeight(p)) + 0.1f;
        var drop = Object.Instantiate(prefab, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<ItemDrop>();
        if (drop != null && drop.m_itemData != null) drop.m_itemData.m_stack = stack;
        return drop;
    }

    /// <summary>The health left in the ZDO after the damage.</summary>
    internal static float Hurt(ZNetView nv, float full, float damage, string key = "health")
    {
        var z = nv.GetZDO();
        float h = z.GetFloat(key, full) - damage;
        z.Set(key, h);
        return h;
    }

    /// <summary>True when a hit of the tool tier and damage breaks a networked object of that health.</summary>
    internal static bool Breaks(ZNetView nv, HitData hit, int minTier, float damage, float full, string key = "health") =>
        nv != null && nv.IsValid() && hit.m_toolTier >= minTier && damage > 0f && Hurt(nv, full, damage, key) <= 0f;

    internal static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
    }
}

/// <summary>A station pieces and items are made at.</summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
}

/// <summary>A building piece: its name, icon, recipe and the station it is built at.</summary>
public class Piece : MonoBehaviour
{
    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    /// <summary>False for pieces the hammer can't take down.</summary>
    public bool m_canBeRemoved = true;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Drops the recoverable materials of a networked piece.</summary>
    public void DropResources()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        foreach (var r in m_resources)
            if (r != null && r.m_recover && r.m_resItem != null)
                DropTable.SpawnItem(r.m_resItem.gameObject, r.m_amount, transform.position + Vector3.up * 0.5f);
    }
}

/// <summary>A piece's health and support: on the ground full, else the best of the touching pieces not above it,
/// less a loss per step (more sideways than down); below its material's minimum it breaks.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public MaterialType m_materialType;
    public float m_health = 400f;
    static readonly List<WearNTear> s_all = new List<WearNTear>();
    ZNetView m_nview;
    Piece m_piece;
    float m_support = 1f;
    float m_cover = 1f;
    float m_updateTimer, m_coverTimer;

    // Max support, minimum support, loss per step down, loss per step sideways.
    static readonly float[,] s_support = { { 100f, 10f, 10f, 16f }, { 1000f, 100f, 50f, 200f }, { 1500f, 20f, 3f, 50f }, { 140f, 10f, 5f, 20f } };
    float MaxSupport => s_support[(int)m_materialType, 0];
    float MinSupport => s_support[(int)m_materialType, 1];

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_support = MaxSupport;
        m_updateTimer = Random.Range(0.2f, 0.7f);
        if (m_nview != null && m_nview.IsValid()) s_all.Add(this);
    }

    void OnDestroy() => s_all.Remove(this);

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || (m_updateTimer -= Time.deltaTime) > 0f) return;
        m_updateTimer = 0.5f;
        UpdateSupport();
        if ((m_coverTimer -= 0.5f) <= 0f)
        {
            m_coverTimer = 5f;
            UpdateCover(5f);
        }
        if (!HaveSupport()) Destroy(null, false);
        // Wood out in the rain wears away.
        else if (m_cover < 0.5f && m_materialType == MaterialType.Wood && EnvMan.instance != null && EnvMan.instance.IsWet()
            && DropTable.Hurt(m_nview, m_health, m_health * 0.001f) <= 0f) Destroy(null, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSupport() => m_support >= MinSupport;

    public float GetSupport() => m_support;

    Bounds Box()
    {
        var cols = GetComponentsInChildren<Collider>();
        if (cols.Length == 0) return new Bounds(transform.position, Vector3.one * 0.2f);
        var b = cols[0].bounds;
        foreach (var c in cols) b.Encapsulate(c.bounds);
        return b;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSupport()
    {
        var b = Box();
        float ground = float.MinValue;
        if (ZoneSystem.instance != null)
            for (int i = 0; i < 5; i++)
            {
                var p = i == 4 ? b.center : new Vector3((i & 1) == 0 ? b.min.x : b.max.x, 0f, (i & 2) == 0 ? b.min.z : b.max.z);
                ground = Mathf.Max(ground, ZoneSystem.instance.GetGroundHeight(p));
            }
        if (b.min.y <= ground + 0.3f) { m_support = MaxSupport; return; }
        float best = 0f;
        var near = new Bounds(b.center, b.size + Vector3.one * 0.2f);
        foreach (var o in s_all)
        {
            if (o == this || o == null || !o.enabled || (o.transform.position - transform.position).sqrMagnitude > 100f) continue;
            var ob = o.Box();
            if (!near.Intersects(ob) || ob.center.y > b.center.y + 0.3f) continue;
            float loss = ob.center.y < b.center.y - 0.3f ? s_support[(int)m_materialType, 2] : s_support[(int)m_materialType, 3];
            best = Mathf.Max(best, Mathf.Min(o.m_support, MaxSupport) - loss);
        }
        m_support = best;
    }

    /// <summary>Whether the piece is under a roof: a ray up from its top meets another piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCover(float dt)
    {
        var b = Box();
        m_cover = Physics.Raycast(new Vector3(b.center.x, b.max.y + 0.05f, b.center.z), Vector3.up, out _, 30f, LayerMask.GetMask("piece")) ? 1f : 0f;
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dmg = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (dmg > 0f && DropTable.Hurt(m_nview, m_health, dmg) <= 0f) Destroy(hit, false);
    }

    /// <summary>Breaks the piece; its materials and goods drop unless blockDrop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData, bool blockDrop)
    {
        if (!blockDrop)
        {
            if (m_piece != null) m_piece.DropResources();
            var c = GetComponent<Container>();
            if (c != null && c.GetInventory() != null)
                foreach (var it in c.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null) DropTable.SpawnItem(it.m_dropPrefab, it.m_stack, transform.position + Vector3.up * 0.5f);
        }
        DropTable.Remove(gameObject);
    }
}

/// <summary>A chest: an inventory of m_width x m_height slots.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    Inventory m_inventory;

    void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}

/// <summary>A boat: it floats m_draft deep on the sea.</summary>
public class Ship : MonoBehaviour
{
    public float m_draft = 0.4f;

    void FixedUpdate()
    {
        if (ZoneSystem.instance == null) return;
        var p = transform.position;
        float water = ZoneSystem.instance.m_waterLevel;
        if (ZoneSystem.instance.GetGroundHeight(p) < water - m_draft) transform.position = new Vector3(p.x, water - m_draft, p.z);
    }
}

/// <summary>An altar: offering m_bossItems of its item summons its boss.</summary>
public class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public float m_spawnBossDistance = 5f;

    /// <summary>Offers the boss item if the user carries it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) =>
        !hold && user != null && m_bossItem != null && UseItem(user, user.GetInventory().GetAllItems().Find(it => it.m_shared.m_name == m_bossItem.m_itemData.m_shared.m_name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || m_bossItem == null || m_bossPrefab == null) return false;
        string name = m_bossItem.m_itemData.m_shared.m_name;
        var inv = user.GetInventory();
        if (item.m_shared.m_name != name || inv.CountItems(name, -1, true) < m_bossItems) return false;
        inv.RemoveItem(name, m_bossItems, -1, true);
        var p = transform.position + transform.forward * m_spawnBossDistance;
        if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
        Instantiate(m_bossPrefab, p, transform.rotation);
        return true;
    }
}

/// <summary>A standing tree: chop damage fells it into its log.</summary>
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Chopped down, it falls away from the hit as a log.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!DropTable.Breaks(m_nview, hit, m_minToolTier, hit.m_damage.m_chop, m_health)) return;
        var dir = hit.m_dir;
        dir.y = 0f;
        dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : transform.forward;
        m_dropWhenDestroyed.Drop(transform.position, transform.position);
        if (m_logPrefab != null)
        {
            var log = m_logPrefab.GetComponent<TreeLog>();
            var p = transform.position + dir * (log != null ? log.m_length / 2f : 4f);
            if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.4f;
            Instantiate(m_logPrefab, p, Quaternion.LookRotation(dir));
        }
        DropTable.Remove(gameObject);
    }
}

/// <summary>A felled trunk lying along its forward axis: chopping it up drops its wood along its length.</summary>
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public float m_length = 8f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!DropTable.Breaks(m_nview, hit, m_minToolTier, hit.m_damage.m_chop, m_health)) return;
        var half = transform.forward * (m_length * 0.4f);
        m_dropWhenDestroyed.Drop(transform.position - half, transform.position + half);
        DropTable.Remove(gameObject);
    }
}

/// <summary>A rock that pickaxe damage breaks as a whole.</summary>
public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (!DropTable.Breaks(m_nview, hit, m_minToolTier, hit.m_damage.m_pickaxe, m_health)) return;
        m_dropItems.Drop(transform.position + Vector3.up * 0.5f, transform.position + Vector3.up * 0.5f);
        DropTable.Remove(gameObject);
    }
}

/// <summary>A rock of parts (child colliders): a hit wears the part it lands on; each part drops its stone.</summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 40f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    ZNetView m_nview;
    readonly List<Collider> m_hitAreas = new List<Collider>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        for (int i = 0; i < transform.childCount; i++)
        {
            var c = transform.GetChild(i).GetComponent<Collider>();
            if (c == null) continue;
            m_hitAreas.Add(c);
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("health" + (m_hitAreas.Count - 1), m_health) <= 0f) c.gameObject.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        int area = m_hitAreas.IndexOf(hit.m_hitCollider);
        if (area < 0 || !m_hitAreas[area].gameObject.activeSelf)
        {
            float best = float.MaxValue;
            for (int i = 0; i < m_hitAreas.Count; i++)
            {
                float d = (m_hitAreas[i].bounds.center - hit.m_point).sqrMagnitude;
                if (m_hitAreas[i].gameObject.activeSelf && d < best) { best = d; area = i; }
            }
        }
        if (area < 0 || !DropTable.Breaks(m_nview, hit, m_minToolTier, hit.m_damage.m_pickaxe, m_health, "health" + area)) return;
        var part = m_hitAreas[area];
        m_dropItems.Drop(part.bounds.center, part.bounds.center);
        part.gameObject.SetActive(false);
        if (!m_hitAreas.Exists(c => c.gameObject.activeSelf)) DropTable.Remove(gameObject);
    }
}

/// <summary>A bush, stump or small rock: chop damage breaks it, a rock only pickaxe damage.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 20f;
    public int m_minToolTier;
    public bool m_rock;
    public DropTable m_dropWhenDestroyed = new DropTable();
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!DropTable.Breaks(m_nview, hit, m_minToolTier, m_rock ? hit.m_damage.m_pickaxe : Mathf.Max(hit.m_damage.m_chop, hit.m_damage.m_pickaxe), m_health)) return;
        m_dropWhenDestroyed.Drop(transform.position + Vector3.up * 0.3f, transform.position + Vector3.up * 0.3f);
        DropTable.Remove(gameObject);
    }
}

/// <summary>Picking drops its item; it grows again after m_respawnTimeMinutes, or with none it is gone.</summary>
public class Pickable : MonoBehaviour
{
    public string m_itemPrefab = "";
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    ZNetView m_nview;
    bool m_picked;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_picked = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("picked", false);
    }

    public bool CanBePicked() => !m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || m_nview == null || !m_nview.IsValid()) return false;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_itemPrefab) : null;
        if (prefab == null) return false;
        DropTable.SpawnItem(prefab, m_amount, transform.position + Vector3.up * 0.3f);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) DropTable.Remove(gameObject);
        return true;
    }

    void SetPicked(bool picked)
    {
        m_picked = picked;
        m_nview.GetZDO().Set("picked", picked);
        m_nview.GetZDO().Set("picked_time", Time.time);
    }

    void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && m_nview != null && m_nview.IsValid()
            && Time.time - m_nview.GetZDO().GetFloat("picked_time", 0f) >= m_respawnTimeMinutes * 60f) SetPicked(false);
    }
}

/// <summary>A sapling or crop: after m_growTime to m_growTimeMax s it turns into a grown prefab; one that needs
/// cultivated ground only grows there.</summary>
public class Plant : MonoBehaviour
{
    public float m_growTime = 3000f;
    public float m_growTimeMax = 5000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
    ZNetView m_nview;
    float m_updateTimer, m_coverTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("plantTime", -1f) < 0f) m_nview.GetZDO().Set("plantTime", Time.time);
    }

    float GrowTime()
    {
        float f = (uint)m_nview.GetZDO().m_uid.GetHashCode() % 1000 / 1000f;
        return m_growTime + (Mathf.Max(m_growTime, m_growTimeMax) - m_growTime) * f;
    }

    void Update()
    {
        if ((m_updateTimer -= Time.deltaTime) > 0f || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_updateTimer = 1f;
        if (m_needCultivatedGround && (Heightmap.Terrain == null || !Heightmap.Terrain.IsCultivated(transform.position))) return;
        if (Time.time - m_nview.GetZDO().GetFloat("plantTime", Time.time) < GrowTime() || m_grownPrefabs.Length == 0) return;
        var prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        if (prefab != null) Instantiate(prefab, transform.position, transform.rotation);
        DropTable.Remove(gameObject);
    }
}
