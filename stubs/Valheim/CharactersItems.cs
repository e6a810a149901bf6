// Stand-in of the game's items: ItemDrop (an item in the world, its ItemData and the SharedData of its
// kind), Inventory (stacks in a grid of slots), ObjectDB (item prefabs by name), and the item prefabs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Ammo, Trophy, Torch, Tool, Misc }

        /// <summary>What all items of a kind share.</summary>
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_toolTier;
            public Sprite[] m_icons = new Sprite[0];
            public float m_maxDurability = 100f;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 20f, m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 1.5f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        /// <summary>A copy of this stack; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability;
        ItemType T => m_shared.m_itemType;
        public bool IsWeapon() => T == ItemType.OneHandedWeapon || T == ItemType.TwoHandedWeapon || T == ItemType.Bow || T == ItemType.Torch;
        public bool IsTwoHanded() => T == ItemType.TwoHandedWeapon || T == ItemType.Bow;
        /// <summary>
        /// Ammo counts as not equipable in this stub, unlike the game, where arrows and other ammo
        /// are equipped.
        /// </summary>
        public bool IsEquipable() => T != ItemType.None && T != ItemType.Material && T != ItemType.Consumable && T != ItemType.Trophy && T != ItemType.Misc && T != ItemType.Ammo;
    }

    /// <summary>Every drop lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// This Awake never loads item data from or saves it to the ZNetView, unlike the game's drop,
    /// which keeps its item state in the network object's data.
    /// </summary>
    void Awake()
    {

        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name.Split('(')[0].Trim());
        s_instances.Add(this);
    }

    void OnDestroy() => s_instances.Remove(this);



    /// <summary>A new drop of amount of the item, from its prefab, lying on the ground under position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        if (ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position);
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    /// <summary>Takes the drop out of the world.</summary>
    public void Remove()
    {
        var nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>Item stacks in a grid of width × height slots.</summary>
public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The background sprite is ignored in this stub, unlike the game's inventory, which keeps it
    /// for display.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so only name and quality decide the count, unlike
    /// the game, where it can also require each stack's world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    static bool Stacks(ItemDrop.ItemData on, ItemDrop.ItemData item) =>
        on != item && !on.m_equipped && on.m_shared.m_name == item.m_shared.m_name && on.m_quality == item.m_quality;

    /// <summary>How many of an item still fit on its stacks and in the empty slots.</summary>
    int Room(ItemDrop.ItemData item) =>
        m_inventory.Where(i => Stacks(i, item)).Sum(i => Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack))
        + GetEmptySlots() * item.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return d != null && CanAddItem(d.m_itemData, stack);
    }

    /// <summary>Adds amount of the prefab's item if it all fits; returns the stack that took the last.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null || amount <= 0 || !CanAddItem(d.m_itemData, amount)) return null;
        var item = d.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        item.m_durability = item.GetMaxDurability();
        item.m_equipped = false;
        return Add(item);
    }

    /// <summary>Adds the item (topping up its stacks first) if it all fits.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        Add(item);
        return true;
    }

    /// <summary>
    /// Stacks live in a flat list with no grid positions in this stub, unlike the game's inventory,
    /// which gives each stack a slot in the grid; here only the number of slots limits adding.
    /// </summary>
    ItemDrop.ItemData Add(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        ItemDrop.ItemData last = null;
        foreach (var i in m_inventory)
        {
            int n = Stacks(i, item) ? Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack) : 0;
            if (n <= 0) continue;
            i.m_stack += n;
            left -= n;
            last = i;
            if (left == 0) return last;
        }
        for (var s = item; left > 0; s = item.Clone())
        {
            s.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            left -= s.m_stack;
            m_inventory.Add(s);
            last = s;
        }
        return last;
    }

    /// <summary>Removes amount of the named item, from unequipped stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_equipped).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, i.m_stack);
            RemoveItem(i, n);
            amount -= n;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        // Removing or adding raises no change notification in this stub, unlike the game's
        // inventory, which runs its change callback.
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

/// <summary>The game's item prefabs by name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        foreach (var go in Characters.ItemPrefabs()) if (!m_items.Contains(go)) m_items.Add(go);
        foreach (var go in m_items) m_itemByHash[go.name.GetStableHashCode()] = go;
        Prefabs.ResolveItems();
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
}

public static partial class Characters
{
    // Every item the plug-in names; gear is "name:type:skill:damage:tier:range".
    const string Materials = "Wood Stone Flint Resin LeatherScraps DeerHide Feathers Dandelion QueenBee HardAntler NeckTail RawMeat DeerMeat "
        + "FineWood RoundLog Copper CopperOre Tin TinOre Bronze BronzeNails TrollHide GreydwarfEye SurtlingCore Coal Thistle BoneFragments "
        + "AncientSeed Amber AmberPearl Ruby Iron IronNails IronScrap ElderBark Chain Guck Bloodbag Entrails Ooze WitheredBone CryptKey "
        + "Thunderstone Silver SilverOre Obsidian WolfPelt WolfFang WolfClaw Crystal FreezeGland DragonEgg JuteRed BlackMetal BlackMetalScrap "
        + "LinenThread Flax Barley BarleyFlour Needle LoxPelt Tar GoblinTotem DragonTear BlackMarble BlackMarbleWall YggdrasilWood Eitr Sap Carapace "
        + "Mandible JuteBlue Wisp BlackCore DvergrNeedle Softtissue ScaleHide Bilebag MechanicalSpring CopperScrap DvergrKeyFragment PineCone "
        + "FirCone BeechSeeds BirchSeeds Acorn CarrotSeeds TurnipSeeds OnionSeeds Ectoplasm CandleWick YagluthDrop Lantern BarrelRings "
        + "SharpeningStone ShieldCore QueenDrop Frostwood MooseHide NornThread Ice BjornHide SealHide Gold SulfurStone CeramicPlate Charredskull "
        + "Pot_Shard_Green Pot_Shard_Red FaderDrop FrostCore BjornPaw MooseSinew Grausten Blackwood FlametalNew Flametal FlametalOre CharredBone "
        + "CelestialFeather AskHide AskBladder MoltenCore ProustitePowder CharcoalResin BellFragment CharredCogwheel MorgenSinew MorgenHeart "
        + "GemstoneRed GemstoneBlue GemstoneGreen SilverNecklace FeastBlackforest_Material FeastSwamps_Material FeastOceans_Material "
        + "FeastMountains_Material FeastPlains_Material FeastMistlands_Material FeastAshlands_Material FeastDeepNorth_Material";
    const string Food = "Raspberry Blueberries Mushroom MushroomYellow MushroomJotunPuffs MushroomMagecap Carrot Turnip Onion Honey Cloudberry "
        + "Vineberry Fiddleheadfern RoyalJelly CookedMeat CookedDeerMeat FishCooked Bread MeadHealthMinor MeadHealthMedium BarleyWine";
    const string Trophies = "TrophyDeer TrophyBoar TrophyNeck TrophyEikthyr TrophyGreydwarf TrophyGreydwarfBrute TrophyGreydwarfShaman TrophyFrostTroll "
        + "TrophySkeleton TrophyTheElder TrophyDraugr TrophyDraugrElite TrophyBonemass TrophyWolf TrophyHatchling TrophyDragonQueen TrophyGoblin "
        + "TrophyGoblinBrute TrophyGoblinShaman TrophyGoblinKing TrophyLox TrophyDvergr TrophySeekerQueen TrophyMoose TrophyBjorn TrophyCharredMelee";
    const string Gear = "AxeStone:OneHandedWeapon:Axes:slash12,chop20:2:2 PickaxeAntler:TwoHandedWeapon:Pickaxes:pierce5,pickaxe20:2:2 "
        + "PickaxeIron:TwoHandedWeapon:Pickaxes:pierce10,pickaxe35:4:2 SpearFlint:OneHandedWeapon:Spears:pierce20:1:2.5 "
        + "MaceBronze:OneHandedWeapon:Clubs:blunt35:3:2 Bow:Bow:Bows:pierce22:1:30 Torch:Torch:Clubs:blunt4,fire5:0:2 "
        + "Hammer:Tool:None::0:2 Hoe:Tool:None::0:2 ShieldWood:Shield:Blocking::0:0 ShieldBronzeBuckler:Shield:Blocking::0:0 "
        + "ArmorRagsChest:Chest ArmorRagsLegs:Legs ArmorLeatherChest:Chest ArmorLeatherLegs:Legs ArmorBronzeChest:Chest ArmorBronzeLegs:Legs "
        + "HelmetLeather:Helmet HelmetBronze:Helmet HelmetIron:Helmet CapeDeerHide:Shoulder BeltStrength:Utility";

    static readonly char[] Space = { ' ' };

    /// <summary>One prefab per item, its icon a plain colour cell of one atlas.</summary>
    static void BuildItems()
    {
        var specs = new List<(string name, ItemDrop.ItemData.ItemType type, int stack, string[] gear)>();
        foreach (var n in Materials.Split(Space, System.StringSplitOptions.RemoveEmptyEntries))
            specs.Add((n, ItemDrop.ItemData.ItemType.Material, 50, null));
        specs.Add(("Coins", ItemDrop.ItemData.ItemType.Material, 999, null));
        foreach (var n in Food.Split(Space, System.StringSplitOptions.RemoveEmptyEntries))
            specs.Add((n, ItemDrop.ItemData.ItemType.Consumable, 20, null));
        foreach (var n in Trophies.Split(Space, System.StringSplitOptions.RemoveEmptyEntries))
            specs.Add((n, ItemDrop.ItemData.ItemType.Trophy, 20, null));
        foreach (var g in Gear.Split(Space, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var f = g.Split(':');
            specs.Add((f[0], System.Enum.Parse<ItemDrop.ItemData.ItemType>(f[1]), 1, f));
        }

        const int cell = 8, cols = 16;
        int rows = (specs.Count + cols - 1) / cols;
        var atlas = new Texture2D(cols * cell, rows * cell, TextureFormat.RGBA32, false) { name = "ItemIcons" };
        var px = new Color[atlas.width * atlas.height];
        for (int k = 0; k < specs.Count; k++)
        {
            var s = specs[k];
            int h = s.name.GetStableHashCode();
            var colour = new Color((h & 255) / 255f, ((h >> 8) & 255) / 255f, ((h >> 16) & 255) / 255f, 1f);
            int x0 = k % cols * cell, y0 = k / cols * cell;
            for (int y = 0; y < cell; y++)
                for (int x = 0; x < cell; x++) px[(y0 + y) * atlas.width + x0 + x] = colour;

            var go = Child(s.name, "item");
            go.AddComponent<ZNetView>();
            var drop = go.AddComponent<ItemDrop>();
            var shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + s.name.ToLowerInvariant(), m_itemType = s.type, m_maxStackSize = s.stack,
                m_icons = new[] { Sprite.Create(atlas, new Rect(x0, y0, cell, cell), new Vector2(0.5f, 0.5f)) },
            };
            if (s.gear != null && s.gear.Length > 2)
            {
                shared.m_skillType = System.Enum.Parse<Skills.SkillType>(s.gear[2]);
                foreach (var part in s.gear[3].Split(',', System.StringSplitOptions.RemoveEmptyEntries)) SetDamage(ref shared.m_damages, part);
                shared.m_toolTier = int.Parse(s.gear[4]);
                shared.m_aiAttackRange = float.Parse(s.gear[5], System.Globalization.CultureInfo.InvariantCulture);
                if (s.type == ItemDrop.ItemData.ItemType.Bow) shared.m_aiAttackInterval = 2.5f;
            }
            drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = go };
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.3f, 0.3f, 0.3f);
            box.center = new Vector3(0f, 0.15f, 0f);
            items.Add(go);
        }
        atlas.SetPixels(px);
        atlas.Apply();
    }

    /// <summary>Sets one damage type from "kind" + amount, e.g. "chop20".</summary>
    static void SetDamage(ref HitData.DamageTypes d, string part)
    {
        string kind = new string(part.TakeWhile(char.IsLetter).ToArray());
        float v = float.Parse(part.Substring(kind.Length), System.Globalization.CultureInfo.InvariantCulture);
        switch (kind)
        {
            case "blunt": d.m_blunt = v; break;
            case "slash": d.m_slash = v; break;
            case "pierce": d.m_pierce = v; break;
            case "chop": d.m_chop = v; break;
            case "pickaxe": d.m_pickaxe = v; break;
            case "fire": d.m_fire = v; break;
            default: d.m_damage = v; break;
        }
    }
}
