using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>A community blueprint file (.blueprint or .vbuild); its pieces are read when it is first used.</summary>
    public class ImportedBP
    {
        public string Name, Stem, Path;
        /// <summary>Lines of the file that describe a piece.</summary>
        public int PieceLines;
        /// <summary>True once the pieces were read; Cost and Skipped hold from then on.</summary>
        public bool Parsed;
        /// <summary>What the pieces cost, counted as wood.</summary>
        public int Cost;
        /// <summary>Pieces the game doesn't know, left out.</summary>
        public int Skipped;
        internal Blueprint Plan;
        internal bool VBuild => Path.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Community blueprints in the blueprint folder: listed by Reload, read on first use, offered as
    /// free builds and as looks for the buildings that name them as variants.</summary>
    public static class Imports
    {
        /// <summary>An authored plan for a building, adapted to an age.</summary>
        public class Choice
        {
            public Blueprint Plan;
            public string Label;
            /// <summary>Pieces were swapped or dropped to fit the age.</summary>
            public bool Simplified;
        }

        public static string Dir => System.IO.Path.Combine(Paths.ConfigPath, Plugin.DataFolder, "blueprints");
        public static List<ImportedBP> All = new List<ImportedBP>();
        static readonly Dictionary<KeyValuePair<ImportedBP, BType>, Blueprint> typed = new Dictionary<KeyValuePair<ImportedBP, BType>, Blueprint>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Lists the blueprint files anew, and the saved layouts with them.</summary>
        public static void Reload()
        {
            typed.Clear();
            All = new List<ImportedBP>();
            try
            {
                Directory.CreateDirectory(Dir);
                foreach (string f in Directory.GetFiles(Dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    if (!f.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase)) continue;
                    var imp = new ImportedBP { Path = f, Stem = System.IO.Path.GetFileNameWithoutExtension(f) };
                    string[] lines = File.ReadAllLines(f);
                    string head = lines.FirstOrDefault(l => l.StartsWith("#Name:"));
                    imp.Name = head != null && head.Length > 6 ? head.Substring(6).Trim() : imp.Stem;
                    imp.PieceLines = Pieces(lines, imp.VBuild).Count();
                    All.Add(imp);
                }
            }
            catch (IOException e) { Plugin.Warn("Blueprints: " + e.Message); }
            Layouts.Reload();
        }

        public static ImportedBP ByStem(string stem) =>
            All.FirstOrDefault(b => string.Equals(b.Stem, stem, StringComparison.OrdinalIgnoreCase));

        /// <summary>The piece lines of a file: in a .blueprint those of its #Pieces section (or all, without sections).</summary>
        static IEnumerable<BPPart> Pieces(string[] lines, bool vbuild)
        {
            bool on = true;
            foreach (string l in lines)
            {
                if (l.StartsWith("#")) { on = l.StartsWith("#Pieces") || (on && !l.StartsWith("#SnapPoints") && !l.StartsWith("#Terrain")); continue; }
                string[] f = vbuild ? l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : l.Trim().Split(';');
                if (!on || f.Length < (vbuild ? 8 : 9)) continue;
                int rotAt = vbuild ? 1 : 5, posAt = vbuild ? 5 : 2;
                var n = new float[7];
                bool ok = true;
                for (int i = 0; i < 4; i++) ok &= float.TryParse(f[rotAt + i], NumberStyles.Float, Inv, out n[i]);
                for (int i = 0; i < 3; i++) ok &= float.TryParse(f[posAt + i], NumberStyles.Float, Inv, out n[4 + i]);
                if (!ok) continue;
                var rot = new Quaternion(n[0], n[1], n[2], n[3]);
                yield return new BPPart { Prefab = f[0], Pos = new Vector3(n[4], n[5], n[6]), Rot = rot, Yaw = rot.eulerAngles.y };
            }
        }

        /// <summary>A blueprint as a free build: its pieces around the middle of their footprint, the lowest at 0.
        /// Pieces the game doesn't know are left out and counted.</summary>
        public static Blueprint FreePlan(ImportedBP imp)
        {
            if (imp.Parsed) return imp.Plan;
            var bp = new Blueprint { Type = BType.None };
            try
            {
                foreach (BPPart p in Pieces(File.ReadAllLines(imp.Path), imp.VBuild))
                {
                    if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(p.Prefab) == null) imp.Skipped++;
                    else bp.Parts.Add(p);
                }
            }
            catch (IOException e) { Plugin.Warn("Blueprint " + imp.Name + ": " + e.Message); }
            if (bp.Parts.Count > 0)
            {
                var mid = new Vector3((bp.Parts.Min(p => p.Pos.x) + bp.Parts.Max(p => p.Pos.x)) / 2f, bp.Parts.Min(p => p.Pos.y),
                    (bp.Parts.Min(p => p.Pos.z) + bp.Parts.Max(p => p.Pos.z)) / 2f);
                foreach (BPPart p in bp.Parts) p.Pos -= mid;
            }
            bp.Fit();
            imp.Plan = bp;
            imp.Cost = PieceInfo.Cost(bp);
            imp.Parsed = true;
            return bp;
        }

        /// <summary>The loaded blueprints a building names as variants, adapted to the age; those the age can't
        /// build are left out. The piece nearest the middle becomes the building's main piece.</summary>
        public static List<Choice> Choices(BDef def, int age)
        {
            var list = new List<Choice>();
            foreach (string stem in def.Variants)
            {
                ImportedBP imp = ByStem(stem);
                if (imp == null) continue;
                var key = new KeyValuePair<ImportedBP, BType>(imp, def.Type);
                if (!typed.TryGetValue(key, out Blueprint plan)) typed[key] = plan = Typed(FreePlan(imp), def.Type);
                if (plan.Parts.Count == 0) continue;
                Ages.Result r = Ages.Adapt(plan, age);
                if (r.Plan != null) list.Add(new Choice { Plan = r.Plan, Label = imp.Name, Simplified = r.Swapped + r.Dropped > 0 });
            }
            return list;
        }

        static Blueprint Typed(Blueprint free, BType type)
        {
            var bp = new Blueprint { Type = type, HalfW = free.HalfW, HalfD = free.HalfD };
            bp.Parts.AddRange(free.Parts);
            if (bp.Parts.Count == 0 || bp.Parts.Any(p => p.Tag != 0)) return bp;
            int i = bp.Parts.IndexOf(bp.Parts.OrderBy(p => p.Pos.sqrMagnitude).First());
            BPPart m = bp.Parts[i];
            bp.Parts[i] = new BPPart { Prefab = m.Prefab, Pos = m.Pos, Rot = m.Rot, Yaw = m.Yaw, Tag = (int)type };
            return bp;
        }

        /// <summary>Writes the pieces within radius of a point (on the ground plane) as a .blueprint file named after
        /// the blueprint; foreign pieces are left out. Returns its path, or null when no piece is in range.</summary>
        public static string Capture(Vector3 center, float radius, string name)
        {
            var pieces = new List<Piece>();
            foreach (Piece p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                Vector3 d = p.transform.position - center;
                if (new Vector2(d.x, d.z).magnitude <= radius && !Col.Foreign(p.gameObject)) pieces.Add(p);
            }
            if (pieces.Count == 0) return null;
            float y = pieces.Min(p => p.transform.position.y);
            var sb = new StringBuilder();
            sb.AppendLine("#Name:" + name);
            sb.AppendLine("#Pieces");
            foreach (Piece p in pieces)
            {
                Vector3 o = p.transform.position - new Vector3(center.x, y, center.z);
                Quaternion r = p.transform.rotation;
                sb.AppendLine(string.Join(";", Util.PrefabName(p.gameObject), "Building", o.x.ToString(Inv), o.y.ToString(Inv), o.z.ToString(Inv),
                    r.x.ToString(Inv), r.y.ToString(Inv), r.z.ToString(Inv), r.w.ToString(Inv), "", "1", "1", "1"));
            }
            Directory.CreateDirectory(Dir);
            string path = System.IO.Path.Combine(Dir, string.Concat(name.Split(System.IO.Path.GetInvalidFileNameChars())) + ".blueprint");
            File.WriteAllText(path, sb.ToString());
            return path;
        }
    }
}
