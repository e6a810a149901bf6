using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Measures of the game's piece prefabs, taken once per prefab: what Ages compares when it
    /// swaps a piece for one of an earlier age, and what a plan costs.</summary>
    public static class PieceInfo
    {
        static readonly Dictionary<string, PieceMeasure> cache = new Dictionary<string, PieceMeasure>();

        /// <summary>The measures of a piece prefab; an empty record while the game doesn't know the prefab.</summary>
        public static PieceMeasure Get(string prefab)
        {
            if (cache.TryGetValue(prefab, out PieceMeasure m)) return m;
            m = new PieceMeasure();
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (g == null) return m;
            Transform root = g.transform;
            foreach (Transform t in g.GetComponentsInChildren<Transform>(true))
                if (t != root && t.CompareTag("snappoint")) m.Snaps.Add(root.InverseTransformPoint(t.position));
            if (m.Snaps.Count > 0)
            {
                m.SMin = m.SMax = m.Snaps[0];
                foreach (Vector3 s in m.Snaps) { m.SMin = Vector3.Min(m.SMin, s); m.SMax = Vector3.Max(m.SMax, s); }
            }
            foreach (MeshFilter f in g.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds b = f.sharedMesh.bounds;
                b = new Bounds(root.InverseTransformPoint(f.transform.TransformPoint(b.center)), Vector3.Scale(b.size, f.transform.lossyScale));
                if (m.HasMesh) m.Mesh.Encapsulate(b);
                else { m.Mesh = b; m.HasMesh = true; }
            }
            Piece p = g.GetComponent<Piece>();
            if (p != null && p.m_resources != null)
                m.Cost = Mathf.Max(1, p.m_resources.Where(r => r != null).Sum(r => r.m_amount));
            cache[prefab] = m;
            return m;
        }

        /// <summary>The materials a whole plan asks for, counted as wood.</summary>
        public static int Cost(Blueprint bp) => bp.Parts.Sum(p => Get(p.Prefab).Cost);

        /// <summary>Measures every piece the game offers and writes the table to pieces.txt in the data folder,
        /// for blueprint authors; logs the items that have no age yet.</summary>
        public static void Dump()
        {
            if (ZNetScene.instance == null) return;
            var sb = new StringBuilder("prefab;kind;age;snaps;mesh\n");
            int n = 0;
            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                if (g == null || g.GetComponent<Piece>() == null) continue;
                PieceMeasure m = Get(g.name);
                sb.AppendLine(string.Join(";", g.name, Ages.Kind(g.name), Ages.PieceAge(g.name).ToString(),
                    m.Snaps.Count.ToString(), m.HasMesh ? m.Mesh.size.ToString() : "-"));
                n++;
            }
            string dir = Path.Combine(Paths.ConfigPath, Plugin.DataFolder);
            try { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "pieces.txt"), sb.ToString()); }
            catch (IOException e) { Plugin.Warn("Pieces: " + e.Message); }
            Plugin.Log("[Pieces] " + n + " pieces measured"
                + (Ages.UnknownItems.Count > 0 ? "; items without an age: " + string.Join(", ", Ages.UnknownItems) : ""));
        }
    }
}
