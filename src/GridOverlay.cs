using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The placement grid drawn on the ground around the cursor.</summary>
    public static class GridOverlay
    {
        /// <summary>Cells drawn to each side of the centre.</summary>
        const int N = 6;
        static LineRenderer line;
        static Vector3 at = Vector3.positiveInfinity;
        static float step;

        /// <summary>Shows the grid of the given cell size around a snapped point; the road grid is 2 m.</summary>
        public static void Show(Vector3 p, float size = Roads.Cell)
        {
            if (line == null) line = NewLine("AnnoGrid", 0.06f);
            line.gameObject.SetActive(true);
            line.startColor = line.endColor = new Color(1f, 1f, 1f, 0.35f);
            if ((p - at).sqrMagnitude < 0.0001f && size == step) return;
            at = p;
            step = size;
            // Lines run along the cell borders, half a cell off the centre. One line renderer
            // draws them all: every other line runs back, so the jumps between lines follow the
            // outer border, which is a grid line too.
            var pts = new List<Vector3>();
            for (int axis = 0; axis < 2; axis++)
                for (int k = 0; k < 2 * N; k++)
                    for (int s = 0; s < 2 * N; s++)
                    {
                        float o = (k - N + 0.5f) * size;
                        float u = ((k % 2 == 0 ? s : 2 * N - 1 - s) - N + 0.5f) * size;
                        var q = axis == 0 ? new Vector3(p.x + u, 0f, p.z + o) : new Vector3(p.x + o, 0f, p.z + u);
                        q.y = Util.Ground(q) + 0.08f;
                        pts.Add(q);
                    }
            line.positionCount = pts.Count;
            line.SetPositions(pts.ToArray());
        }

        public static void Hide()
        {
            if (line != null) line.gameObject.SetActive(false);
        }

        /// <summary>A world-space line for ground previews, kept across scenes.</summary>
        public static LineRenderer NewLine(string name, float width)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            var l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            l.useWorldSpace = true;
            l.widthMultiplier = width;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return l;
        }
    }
}
