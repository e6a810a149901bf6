using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Settlers, soldiers and scouts as human Vikings (config HumanVikings): the "AnnoViking"
    /// prefab, made from the settler prefab when the game's ZNetScene wakes, clothes by tier and
    /// job, the job's tool, and a look (hair and beard) from the unit's ZDO.
    /// </summary>
    public static class Vikings
    {
        public const string Prefab = "AnnoViking";
        static readonly string[] Hair = { "Hair1", "Hair2", "Hair3", "Hair5", "Hair6" };
        static readonly string[] Beard = { "Beard1", "Beard2", "Beard3", "Beard5", "BeardNone" };

        public static bool Enabled => Plugin.HumanSettlers != null && Plugin.HumanSettlers.Value;

        /// <summary>Adds "AnnoViking" to the scene's prefabs: a copy of the settler prefab, kept under an inactive holder.</summary>
        public static void Register(ZNetScene scene)
        {
            if (scene.GetPrefab(Prefab) != null) return;
            var source = scene.GetPrefab(Plugin.SettlerPrefab.Value);
            if (source == null || source.GetComponent<Humanoid>() == null || source.GetComponent<MonsterAI>() == null)
            {
                Plugin.Warn("Vikings: no settler prefab " + Plugin.SettlerPrefab.Value);
                return;
            }
            var holder = new GameObject("AnnoVikingHolder");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            var viking = Object.Instantiate(source, holder.transform);
            viking.name = Prefab;
            scene.m_prefabs.Add(viking);
            scene.m_namedPrefabs[Prefab.GetStableHashCode()] = viking;
        }

        /// <summary>The tool a job carries, or null.</summary>
        public static string Tool(Job job)
        {
            switch (job)
            {
                case Job.Holz: return "AxeStone";
                case Job.Stein: return "PickaxeAntler";
                case Job.Farm: return "Hoe";
                case Job.Jagd: case Job.Archer: case Job.ArcherDef: return "Bow";
                case Job.Soldier: case Job.SoldierDef: return "SpearFlint";
                default: return null;
            }
        }

        static List<string> Clothes(int tier, Job job)
        {
            var c = tier >= 3 ? new List<string> { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze" }
                : tier == 2 ? new List<string> { "ArmorLeatherChest", "ArmorLeatherLegs" }
                : new List<string> { "ArmorRagsChest", "ArmorRagsLegs" };
            if (job == Job.Soldier || job == Job.SoldierDef) c.Add("ShieldWood");
            return c;
        }

        /// <summary>Dresses a human Viking for the tier in its ZDO and its job.</summary>
        public static void Outfit(Humanoid h, ZNetView nv, Job job)
        {
            if (!Enabled || h == null || Util.PrefabName(h.gameObject) != Prefab) return;
            int tier = nv != null && nv.IsValid() ? Mathf.Clamp(nv.GetZDO().GetInt("anno_tier", 1), 1, 3) : 1;
            foreach (var item in Clothes(tier, job)) Equip(h, item);
            EquipTool(h, job);
        }

        /// <summary>Puts the job's tool in the Viking's hands unless it holds it already.</summary>
        public static void EquipTool(Humanoid h, Job job)
        {
            string tool = Tool(job);
            if (h == null || tool == null) return;
            var cur = h.GetCurrentWeapon();
            if (cur != null && cur.m_dropPrefab != null && cur.m_dropPrefab.name == tool) return;
            Equip(h, tool);
        }

        static void Equip(Humanoid h, string prefab)
        {
            var inv = h.GetInventory();
            ItemDrop.ItemData item = null;
            foreach (var i in inv.GetAllItems())
                if (i.m_dropPrefab != null && i.m_dropPrefab.name == prefab) item = i;
            if (item == null)
            {
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                if (go == null) return;
                item = inv.AddItem(go, 1);
            }
            if (item != null) h.EquipItem(item);
        }

        /// <summary>Hair and beard picked by the unit's ZDO id, the same on every client.</summary>
        public static void ApplyLook(Humanoid h, ZNetView nv)
        {
            if (!Enabled || h == null || nv == null || !nv.IsValid()) return;
            var vis = h.GetComponent<VisEquipment>();
            if (vis == null) return;
            int seed = Mathf.Abs(nv.GetZDO().m_uid.GetHashCode());
            vis.SetHairItem(Hair[seed % Hair.Length]);
            vis.SetBeardItem(Beard[seed / Hair.Length % Beard.Length]);
        }
    }
}
