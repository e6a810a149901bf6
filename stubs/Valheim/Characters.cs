// Stand-in of the game's characters: Character (health, damage, death with its drops, walking over the
// terrain), Humanoid (inventory, equipment, attacks), Player (controls, auto pickup), PlayerController,
// PlayerProfile, HitData, IDestructible, Skills, ZSyncAnimation, VisEquipment, Tameable, CharacterDrop and
// Projectile, and the creature prefabs that Characters.Register adds to the ZNetScene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Something that takes hits: characters, trees, rocks, pieces.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

/// <summary>One hit: its damage by type, where it lands, and who deals it.</summary>
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>The damage a creature takes; chop and pickaxe only work on trees and rocks.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float f)
        {
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_radius;
    public Collider m_hitCollider;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    Character attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character c)
    {
        attacker = c;
        var nv = c != null ? c.GetComponent<ZNetView>() : null;
        m_attacker = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : default;
    }

    /// <summary>The attacker while it lives, else the character its network id finds.</summary>
    public Character GetAttacker()
    {
        if (attacker != null) return attacker;
        if (m_attacker.IsNone() || ZDOMan.instance == null || ZNetScene.instance == null) return null;
        var zdo = ZDOMan.instance.GetZDO(m_attacker);
        var go = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class Skills : MonoBehaviour
{
    /// <summary>
    /// Only a few skill types exist, numbered by their order here, so their integer values need not
    /// match the game's.
    /// </summary>
    public enum SkillType { None, Swords, Clubs, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, Swim }
}

/// <summary>A living body: health in its ZDO, damage, death, walking where its AI or controls send it.</summary>
public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    /// <summary>Water deeper than this under the feet: the body swims.</summary>
    const float SwimDepth = 1.4f;
    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_swimSpeed = 2f, m_crouchSpeed = 2f;
    public bool m_tamed;
    /// <summary>The world's global key a boss's death sets.</summary>
    public string m_defeatSetGlobalKey = "";
    public EffectList m_deathEffects = new EffectList();
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected Vector3 m_moveDir, m_lookDir, m_currentVel;
    protected bool m_run, m_grounded, m_swimming;
    float m_hp = float.NaN;
    bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetMaxHealth() => m_health;

    /// <summary>Current health; a body that was never hurt has its full m_health.</summary>
    public float GetHealth()
    {
        var z = Zdo;
        float h = z != null ? z.GetFloat("health", float.NaN) : m_hp;
        return float.IsNaN(h) ? m_health : h;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, m_health);
        var z = Zdo;
        if (z != null) z.Set("health", health);
        else m_hp = health;
    }

    public float GetHealthPercentage() => m_health > 0f ? GetHealth() / m_health : 0f;
    public bool IsDead() => m_dead;
    /// <summary>
    /// The showText argument is ignored, so no heal text appears.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!m_dead && hp > 0f) SetHealth(GetHealth() + hp); }
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public bool IsTamed() { var z = Zdo; return z != null ? z.GetBool("tamed", m_tamed) : m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; Zdo?.Set("tamed", tamed); }

    public float GetHeight()
    {
        var box = GetComponent<BoxCollider>();
        return box != null ? box.size.y * transform.lossyScale.y : 1.8f;
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetVelocity() => m_currentVel;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-4f) m_lookDir = dir.normalized;
    }

    /// <summary>A hit, applied by the ZDO's owner through RPC_Damage.</summary>
    public void Damage(HitData hit)
    {
        // The hit is applied right here through a direct call to RPC_Damage rather than sent as a
        // network RPC to the ZDO's owner, as the game does.
        if (m_nview != null && !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // The whole total damage comes off health, with no resistances, damage modifiers, blocking
        // or skill scaling, which the game's damage path applies.
        if (m_dead || hit == null || IsInvulnerable()) return;
        float dmg = hit.GetTotalDamage();
        if (dmg <= 0f) return;
        SetHealth(GetHealth() - dmg);
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
        if (m_baseAI != null) m_baseAI.OnDamaged(dmg, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual bool IsInvulnerable() => false;

    /// <summary>Death effects; drops and carried items fall; the body goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, null, 1f, -1);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.DropAll(GetCenterPoint());
        if (this is Humanoid h) h.DropInventory();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>Moves the body along its move direction at its speed, on the ground or swimming.</summary>
    protected virtual void FixedUpdate()
    {
        // The body is placed straight on the terrain height or on the swim level, with no
        // Rigidbody, collisions, gravity or jumping as in the game.
        float dt = Time.deltaTime;
        if (m_dead || dt <= 0f) return;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        float len = Mathf.Min(1f, dir.magnitude);
        Vector3 pos = transform.position;
        if (len < 0.01f && m_grounded)
        {
            m_currentVel = Vector3.zero;
            Turn(Vector3.zero);
            return;
        }
        float speed = m_swimming ? m_swimSpeed : m_run ? m_runSpeed : m_speed;
        Vector3 p = len < 0.01f ? pos : pos + dir.normalized * (len * speed * dt);
        var zs = ZoneSystem.instance;
        if (zs != null)
        {
            float ground = zs.GetGroundHeight(p), swimAt = zs.m_waterLevel - SwimDepth;
            m_swimming = ground < swimAt;
            p.y = Mathf.Max(ground, swimAt);
        }
        transform.position = p;
        m_grounded = true;
        m_currentVel = (p - pos) / dt;
        Turn(dir);
    }

    void Turn(Vector3 moving)
    {
        Vector3 face = m_lookDir.sqrMagnitude > 0f ? m_lookDir : moving;
        if (face.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(face.normalized);
    }
}

/// <summary>A character with an inventory, equipment slots and weapon attacks.</summary>
public class Humanoid : Character
{
    public float m_unarmedDamage = 5f;
    protected readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    float m_attackReady;

    public Inventory GetInventory() => m_inventory;

    ref ItemDrop.ItemData Slot(ItemDrop.ItemData.ItemType t)
    {
        switch (t)
        {
            case ItemDrop.ItemData.ItemType.Shield: return ref m_leftItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            default: return ref m_rightItem;
        }
    }

    /// <summary>Puts a carried item in its slot: weapons and tools right, shields left, armour on.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // The triggerEquipEffects argument is ignored, so no equip effects play.
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        ref var slot = ref Slot(item.m_shared.m_itemType);
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
        if (item.IsTwoHanded()) UnequipItem(m_leftItem);
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && m_rightItem != null && m_rightItem.IsTwoHanded())
            UnequipItem(m_rightItem);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref var slot = ref Slot(item.m_shared.m_itemType);
        if (slot == item) slot = null;
        item.m_equipped = false;
    }

    /// <summary>The item in the right hand, if it is still carried.</summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_inventory.ContainsItem(m_rightItem) ? m_rightItem : null;

    /// <summary>A swing hits the enemies in front within reach; a bow shoots at the target. False while busy.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || Time.time < m_attackReady) return false;
        var w = GetCurrentWeapon();
        bool bow = w != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        m_attackReady = Time.time + (w != null ? w.m_shared.m_aiAttackInterval : 1f);
        if (m_zanim != null) m_zanim.SetTrigger(bow ? "bow_fire" : "attack");
        if (bow)
        {
            if (target != null) Shoot(target, w);
            return true;
        }
        // The swing hits at once, striking every enemy within reach in a forward cone, instead of
        // landing on the attack animation's hit event.
        float reach = w != null ? Mathf.Max(1.5f, w.m_shared.m_aiAttackRange) : 1.8f;
        Vector3 me = transform.position, fwd = transform.forward;
        foreach (var c in GetAllCharacters().ToArray())
        {
            if (c == this || c.IsDead() || !BaseAI.IsEnemy(this, c)) continue;
            Vector3 d = c.transform.position - me;
            d.y = 0f;
            if (d.magnitude > reach + 0.5f || (d.sqrMagnitude > 0.25f && Vector3.Dot(d.normalized, fwd) < 0.3f)) continue;
            var hit = WeaponHit(w);
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = d.normalized;
            c.Damage(hit);
        }
        return true;
    }

    HitData WeaponHit(ItemDrop.ItemData w)
    {
        var hit = new HitData();
        if (w != null)
        {
            hit.m_damage = w.m_shared.m_damages;
            hit.m_toolTier = w.m_shared.m_toolTier;
            hit.m_skill = w.m_shared.m_skillType;
            hit.m_pushForce = w.m_shared.m_attackForce;
        }
        else
        {
            hit.m_damage.m_blunt = m_unarmedDamage;
            hit.m_skill = Skills.SkillType.Unarmed;
        }
        hit.SetAttacker(this);
        return hit;
    }

    /// <summary>An arrow at the target, lifted for its fall on the way.</summary>
    void Shoot(Character target, ItemDrop.ItemData bow)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("bow_projectile") : null;
        if (prefab == null) return;
        Vector3 from = transform.position + Vector3.up * 1.5f + transform.forward * 0.8f;
        Vector3 to = target.GetCenterPoint() - from;
        var go = Instantiate(prefab, from, Quaternion.LookRotation(to));
        var p = go.GetComponent<Projectile>();
        const float speed = 50f;
        float t = to.magnitude / speed;
        p.Setup(this, to.normalized * speed + Vector3.up * (0.5f * p.m_gravity * t), -1f, WeaponHit(bow), bow, null);
    }

    /// <summary>Everything carried falls to the ground.</summary>
    internal void DropInventory()
    {
        Vector3 at = GetCenterPoint();
        foreach (var item in m_inventory.GetAllItems().ToArray())
        {
            item.m_equipped = false;
            ItemDrop.DropItem(item, item.m_stack, at + new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f)), Quaternion.identity);
            m_inventory.RemoveItem(item);
        }
    }
}

/// <summary>The played body: moved by its controls, it picks up the drops it walks over.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_autoPickupRange = 2f;
    public bool m_enableAutoPickup = true;
    internal Quaternion m_lookYaw = Quaternion.identity;
    bool m_godMode, m_ghostMode;
    long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_lookYaw = transform.rotation;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>The profile's id and name, also kept in the ZDO.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_name = name;
        Zdo?.Set("playerID", playerID);
        Zdo?.Set("playerName", name);
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;

    /// <summary>This step's controls: movedir is local to the look yaw (forward = +z).</summary>
    internal void SetControls(Vector3 movedir, bool attack, bool run)
    {
        m_moveDir = m_lookYaw * movedir;
        m_run = run;
        if (attack) StartAttack(null, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !Console.IsVisible() && !TextInput.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus());

    protected override void FixedUpdate()
    {
        m_lookDir = m_lookYaw * Vector3.forward;
        base.FixedUpdate();
    }

    void Update()
    {
        if (!m_enableAutoPickup || IsDead()) return;
        Vector3 p = transform.position;
        foreach (var d in ItemDrop.s_instances.ToArray())
        {
            if (d == null || d.m_itemData == null) continue;
            Vector3 o = d.transform.position - p;
            if (Mathf.Abs(o.y) < 2f && new Vector3(o.x, 0f, o.z).magnitude <= m_autoPickupRange) Pickup(d);
        }
    }

    /// <summary>Takes a drop into the inventory if it all fits.</summary>
    public bool Pickup(ItemDrop drop)
    {
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        m_inventory.AddItem(drop.m_itemData.Clone());
        drop.m_itemData = null;
        drop.Remove();
        return true;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The distantTeleport argument is ignored, so the body moves at once, with no wait for the
        // target area to load.
        if (IsDead()) return false;
        transform.SetPositionAndRotation(pos, rot);
        m_lookYaw = rot;
        m_grounded = false;
        return true;
    }

    void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGodMode() => m_godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool InGhostMode() => m_ghostMode;
    protected override bool IsInvulnerable() => m_godMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved && !IsDead();

    /// <summary>Tears a piece down with the hammer: its materials drop and it goes.</summary>
    public bool RemovePiece(Piece piece)
    {
        if (!CheckCanRemovePiece(piece)) return false;
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>A HUD message; with showOnce, not while the same text shows.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showOnce = false)
    {
        var hud = MessageHud.instance;
        if (hud == null || (showOnce && hud.m_messages.Exists(m => m.m_text == msg))) return;
        hud.ShowMessage(type, msg, amount, icon);
    }
}

/// <summary>Keyboard and mouse into the local player's controls each physics step.</summary>
public class PlayerController : MonoBehaviour
{
    Player m_character;

    void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => m_character != null && m_character == Player.m_localPlayer && m_character.TakeInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        // Input is read from fixed keys (W, A, S and D, left Shift and the left mouse button)
        // through the input system, with no key bindings and no mouse look; the look yaw changes
        // only through TeleportTo.
        if (m_character == null || m_character != Player.m_localPlayer) return;
        var kb = Keyboard.current;
        if (!TakeInput() || kb == null)
        {
            m_character.SetControls(Vector3.zero, false, false);
            return;
        }
        var move = new Vector3((kb[Key.D].isPressed ? 1f : 0f) - (kb[Key.A].isPressed ? 1f : 0f), 0f,
            (kb[Key.W].isPressed ? 1f : 0f) - (kb[Key.S].isPressed ? 1f : 0f));
        m_character.SetControls(move, Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame, kb[Key.LeftShift].isPressed);
    }
}

public class PlayerProfile
{
    public string m_playerName;
    public long m_playerID;

    /// <summary>The id follows from the name, the same in every run.</summary>
    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = 1L + (name.GetStableHashCode() & 0x7fffffffL);
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void DropAll(Vector3 at)
    {
        foreach (var d in m_drops)
        {
            var item = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
            if (item == null || Random.value > d.m_chance) continue;
            var off = new Vector3(Random.Range(-0.6f, 0.6f), 0f, Random.Range(-0.6f, 0.6f));
            ItemDrop.DropItem(item.m_itemData, Random.Range(d.m_amountMin, d.m_amountMax + 1), at + off, Quaternion.identity);
        }
    }
}

/// <summary>The animator state a character shows (no drawing: the last values are kept).</summary>
public class ZSyncAnimation : MonoBehaviour
{
    readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public string m_lastTrigger = "";
    public int m_triggers;

    public void SetBool(string name, bool value) => m_bools[name] = value;
    public void SetTrigger(string name) { m_lastTrigger = name; m_triggers++; }
}

/// <summary>The visible hair and beard of a humanoid, by item name.</summary>
public class VisEquipment : MonoBehaviour
{
    public string m_hairItem = "", m_beardItem = "";
    public void SetHairItem(string name) => m_hairItem = name;
    public void SetBeardItem(string name) => m_beardItem = name;
}

/// <summary>Marks a creature that can be tamed.</summary>
public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
}

/// <summary>An arrow in flight: falls under m_gravity, hits the first thing in its way.</summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity = 5f, m_ttl = 4f;
    Character m_owner;
    Vector3 m_vel;
    HitData m_hitData;
    float m_age;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // The hitNoise, item and ammo arguments are ignored, so the hit carries only the damage
        // passed in hitData.
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData ?? new HitData();
    }

    /// <summary>Flies on; the nearest collider on the way (not the shooter's) takes the hit, the ground stops it.</summary>
    void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if ((m_age += dt) > m_ttl) { Destroy(gameObject); return; }
        if (m_hitData == null || dt <= 0f) return;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 to = from + m_vel * dt;
        var hit = Physics.RaycastAll(new Ray(from, to - from), (to - from).magnitude, ~LayerMask.GetMask("terrain", "item", "effect"), QueryTriggerInteraction.Ignore)
            .Where(h => h.collider != null && !ReferenceEquals(h.collider.GetComponentInParent<Character>(), m_owner)).OrderBy(h => h.distance).FirstOrDefault();
        if (hit.collider != null)
        {
            m_hitData.m_point = hit.point;
            m_hitData.m_dir = m_vel.normalized;
            m_hitData.m_hitCollider = hit.collider;
            var ch = hit.collider.GetComponentInParent<Character>();
            (ch != null ? ch : hit.collider.GetComponentInParent<IDestructible>())?.Damage(m_hitData);
            Destroy(gameObject);
            return;
        }
        if (ZoneSystem.instance != null && to.y <= ZoneSystem.instance.GetGroundHeight(to)) { Destroy(gameObject); return; }
        transform.position = to;
        transform.rotation = Quaternion.LookRotation(m_vel);
    }
}

/// <summary>The prefabs of creatures, items, the arrow and the death effect, under an inactive holder.</summary>
public static partial class Characters
{
    static GameObject holder;
    static readonly List<GameObject> prefabs = new List<GameObject>();
    static readonly List<GameObject> items = new List<GameObject>();

    /// <summary>Adds these prefabs to the scene's (ZNetScene.Awake calls this).</summary>
    public static void Register(ZNetScene scene)
    {
        Build();
        foreach (var go in prefabs.Concat(items))
        {
            int hash = go.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
            scene.m_prefabs.Add(go);
            scene.m_namedPrefabs[hash] = go;
        }
    }

    /// <summary>The item prefabs, each a GameObject with an ItemDrop.</summary>
    public static List<GameObject> ItemPrefabs()
    {
        Build();
        return items;
    }

    static GameObject Child(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.layer = Mathf.Max(0, LayerMask.NameToLayer(layer));
        return go;
    }

    static void Build()
    {
        if (holder != null) return;
        prefabs.Clear();
        items.Clear();
        holder = new GameObject("CharacterPrefabs");
        holder.SetActive(false);
        BuildItems();

        var corpse = Child("vfx_corpse_destruction_small", "effect");
        var ps = corpse.AddComponent<ParticleSystem>();
        var trails = ps.trails;
        trails.enabled = true;
        corpse.AddComponent<ParticleSystemRenderer>();
        corpse.AddComponent<TimedDestruction>().m_timeout = 2f;
        prefabs.Add(corpse);
        prefabs.Add(Child("bow_projectile", "Default"));
        prefabs[prefabs.Count - 1].AddComponent<Projectile>();

        var deer = Creature<Character>("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 20f, 2f, 9f, 1.4f, corpse);
        deer.gameObject.AddComponent<AnimalAI>().m_viewRange = 25f;
        Drops(deer, ("DeerMeat", 1, 2, 1f), ("DeerHide", 1, 2, 1f), ("TrophyDeer", 1, 1, 0.5f));

        var boar = Creature<Character>("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, 30f, 2f, 6f, 0.9f, corpse);
        boar.gameObject.AddComponent<AnimalAI>().m_viewRange = 15f;
        boar.gameObject.AddComponent<Tameable>();
        Drops(boar, ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 2, 1f), ("TrophyBoar", 1, 1, 0.3f));

        var neck = Creature<Humanoid>("Neck", "$enemy_neck", Character.Faction.ForestMonsters, 15f, 2f, 5f, 0.8f, corpse);
        neck.m_unarmedDamage = 4f;
        var neckAI = neck.gameObject.AddComponent<MonsterAI>();
        neckAI.m_viewRange = 15f;
        neckAI.m_maxChaseDistance = 30f;
        Drops(neck, ("NeckTail", 1, 1, 1f), ("TrophyNeck", 1, 1, 0.2f));

        // The first boss, whose death sets his defeat key for the world, and the guards of his camp.
        foreach (var (name, display, faction, health, height, key) in new[] { ("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, 20f, 1f, ""),
            ("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f, 1.6f, ""), ("Eikthyr", "$enemy_eikthyr", Character.Faction.Boss, 500f, 3f, "defeated_eikthyr") })
        {
            var c = Creature<Humanoid>(name, display, faction, health, 2.5f, 5f, height, corpse);
            c.m_defeatSetGlobalKey = key;
            c.gameObject.AddComponent<MonsterAI>().m_viewRange = 20f;
        }

        var dverger = Creature<Humanoid>("Dverger", "$enemy_dvergr", Character.Faction.Dverger, 200f, 3f, 6f, 1.6f, corpse);
        dverger.gameObject.AddComponent<VisEquipment>();
        var dvergerAI = dverger.gameObject.AddComponent<MonsterAI>();
        dvergerAI.m_aggravatable = true;

        var player = Creature<Player>("Player", "", Character.Faction.Players, 100f, 4f, 7f, 1.8f, null);
        player.gameObject.AddComponent<PlayerController>();
        player.gameObject.AddComponent<VisEquipment>();
        player.gameObject.AddComponent<Skills>();
    }

    static T Creature<T>(string name, string display, Character.Faction faction, float health, float speed, float run, float height, GameObject deathEffect) where T : Character
    {
        var go = Child(name, "character");
        go.AddComponent<ZNetView>();
        var c = go.AddComponent<T>();
        c.m_name = display;
        c.m_faction = faction;
        c.m_health = health;
        c.m_speed = speed;
        c.m_walkSpeed = speed * 0.5f;
        c.m_runSpeed = run;
        c.m_swimSpeed = c.m_crouchSpeed = speed * 0.5f;
        if (deathEffect != null) c.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = deathEffect } };
        go.AddComponent<ZSyncAnimation>();
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.8f, height, 0.8f);
        box.center = new Vector3(0f, height * 0.5f, 0f);
        prefabs.Add(go);
        return c;
    }

    static void Drops(Character c, params (string item, int min, int max, float chance)[] drops)
    {
        var cd = c.gameObject.AddComponent<CharacterDrop>();
        foreach (var (item, min, max, chance) in drops)
        {
            var prefab = items.Find(i => i.name == item);
            if (prefab != null) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = min, m_amountMax = max, m_chance = chance });
        }
    }
}
