/*
 * Lists the .annolayout files in AnnoMode.LayoutDir and turns a chosen one back into a clip to
 * paste. Reload reads each file only for its #Name: header and its counts of B and R lines, giving
 * the menu entries. Load then reads the chosen entry line by line: each B line opens a ClipItem,
 * and the P lines after it add pieces to that item until the next B line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Saved layouts: groups of buildings and roads that AnnoMode.SaveLayout wrote as .annolayout files,
    /// read back as clips to paste.</summary>
    public static class Layouts
    {
        public class Entry
        {
            public string Name, Path;
            public int Buildings, Roads;
        }

        public static List<Entry> All = new List<Entry>();

        /// <summary>Lists the layout files anew, oldest first.</summary>
        public static void Reload()
        {
            All = new List<Entry>();
            // Without the folder the list stays empty; the folder is not created here.
            if (!Directory.Exists(AnnoMode.LayoutDir)) return;
            try
            {
                foreach (string f in Directory.GetFiles(AnnoMode.LayoutDir, "*.annolayout").OrderBy(f => File.GetLastWriteTimeUtc(f)))
                {
                    string[] lines = File.ReadAllLines(f);
                    string head = lines.FirstOrDefault(l => l.StartsWith("#Name:"));
                    // The name is everything after the six-character "#Name:" prefix, untrimmed;
                    // without that header the file name is used.
                    All.Add(new Entry
                    {
                        Path = f, Name = head != null ? head.Substring(6) : System.IO.Path.GetFileNameWithoutExtension(f),
                        Buildings = lines.Count(l => l.StartsWith("B;")), Roads = lines.Count(l => l.StartsWith("R;"))
                    });
                }
            }
            catch (IOException e) { Plugin.Warn("Layouts: " + e.Message); }
        }

        /// <summary>A layout as a clip to paste: B lines start a building, the P lines after it are its pieces,
        /// R lines are road cells. Null when the file can't be read; buildings of unknown kinds are left out.</summary>
        public static AnnoMode.Clip Load(Entry e)
        {
            var c = new AnnoMode.Clip { Name = e.Name };
            // Holds the building the next P lines belong to; it becomes null after a B line of
            // unknown kind, so that building's pieces are dropped instead of joining the one
            // before.
            AnnoMode.ClipItem it = null;
            var inv = CultureInfo.InvariantCulture;
            // Numbers are parsed with the invariant culture, so "1.5" reads the same under a
            // comma-decimal locale.
            float F(string s) => float.Parse(s, inv);
            // A short line raises IndexOutOfRangeException and a bad number FormatException;
            // either one discards the whole clip and returns null.
            try
            {
                foreach (string line in File.ReadAllLines(e.Path))
                {
                    string[] f = line.Split(';');
                    if (f[0] == "B")
                    {
                        BDef def = Defs.Get((BType)int.Parse(f[1]));
                        it = def == null ? null : new AnnoMode.ClipItem
                        {
                            Def = def, Free = f[2] == "1", Off = new Vector3(F(f[3]), 0f, F(f[4])), Yaw = F(f[5]),
                            Plan = new Blueprint { Type = def.Type, HalfW = F(f[6]), HalfD = F(f[7]) }
                        };
                        if (it != null) c.Items.Add(it);
                    }
                    else if (f[0] == "P" && it != null)
                    {
                        var rot = new Quaternion(F(f[5]), F(f[6]), F(f[7]), F(f[8]));
                        it.Plan.Parts.Add(new BPPart { Prefab = f[1], Pos = new Vector3(F(f[2]), F(f[3]), F(f[4])), Rot = rot, Yaw = rot.eulerAngles.y, Tag = int.Parse(f[9]) });
                    }
                    else if (f[0] == "R")
                        c.Roads.Add(new KeyValuePair<Vector2Int, int>(new Vector2Int(int.Parse(f[1]), int.Parse(f[2])), int.Parse(f[3])));
                }
            }
            catch (Exception x) when (x is IOException || x is FormatException || x is IndexOutOfRangeException) { return null; }
            // Costs are worked out only after every P line is read, because each one depends on
            // the finished plan.
            foreach (AnnoMode.ClipItem i in c.Items) i.Cost = HouseGen.PlanCost(i.Def, i.Free, i.Plan);
            c.OnRoadGrid = c.Roads.Count > 0 || c.Items.Count > 1;
            return c;
        }
    }
}
