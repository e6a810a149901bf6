using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The portrait rotation: the picture and the UI turned a quarter for a screen stood on
    /// its side, the portrait's top along the screen's right edge.</summary>
    public static class Rot
    {
        /// <summary>True while the screen is turned; nothing turns it on yet.</summary>
        public static bool On;

        /// <summary>The GUI matrix that scales by s and turns the portrait UI onto the screen.</summary>
        public static Matrix4x4 GuiMatrix(float s) =>
            Matrix4x4.TRS(new Vector3(Screen.width, 0f, 0f), Quaternion.Euler(0f, 0f, 90f), new Vector3(s, s, 1f));

        /// <summary>A screen point (origin bottom left) in the portrait UI's pixels (origin top left);
        /// the inverse of GuiMatrix before its scale.</summary>
        public static Vector2 ToPortrait(Vector2 p) => new Vector2(Screen.height - p.y, Screen.width - p.x);

        /// <summary>Rolls the camera with the screen while the rotation is on.</summary>
        public static void Apply(Transform cam)
        {
            if (On) cam.rotation *= Quaternion.Euler(0f, 0f, 90f);
        }
    }

    /// <summary>An extra viewport: a camera rendering into a texture, which the UI also draws into.</summary>
    public class Rig
    {
        public Camera Cam;
        public RenderTexture RT;
        /// <summary>Whether the city view's UI and the mouse pointer are drawn into it.</summary>
        public bool Ui, Cursor;
        /// <summary>The mouse in the rig's pixels, origin top left.</summary>
        public Vector2 CursorPos;
        /// <summary>The named UI rects of the rig's last pass.</summary>
        public readonly Dictionary<string, Rect> Named = new Dictionary<string, Rect>();
        public int W => RT.width;
        public int H => RT.height;
    }

    /// <summary>The extra viewports; nothing in the plug-in adds one yet.</summary>
    public static class Rigs
    {
        public static readonly List<Rig> All = new List<Rig>();

        /// <summary>Each rig's camera takes the main camera's place and view, and its cursor follows the mouse.</summary>
        public static void Sync(Transform main)
        {
            var cam = main.GetComponent<Camera>();
            foreach (var r in All)
            {
                if (r.Cam == null || r.RT == null) continue;
                r.Cam.transform.SetPositionAndRotation(main.position, main.rotation);
                if (cam != null) r.Cam.fieldOfView = cam.fieldOfView;
                r.CursorPos = new Vector2(In.MousePos.x / Screen.width * r.W, (1f - In.MousePos.y / Screen.height) * r.H);
            }
        }
    }

    /// <summary>The mouse pointer drawn into rigs, which the system cursor does not reach.</summary>
    public static class VCursor
    {
        const int Size = 32;
        static Texture2D tex;

        /// <summary>Draws the pointer with its tip at the rig's cursor, in the rig's pixels.</summary>
        public static void DrawFor(Rig r)
        {
            if (tex == null) tex = Pointer();
            GUI.DrawTexture(new Rect(r.CursorPos.x, r.CursorPos.y, Size, Size), tex);
        }

        /// <summary>A white arrow with a dark rim, its tip in the top left corner.</summary>
        static Texture2D Pointer()
        {
            var t = WorldMap.NewTex(Size);
            var px = new Color32[Size * Size];
            for (int row = 0; row < Size; row++)
                for (int x = 0; x < Size; x++)
                {
                    float y = Size - 1 - row + 0.5f, fx = x + 0.5f;
                    // The arrow is the triangle (0,0), (0,24), (17,17) counted from the top left.
                    bool inside = fx <= y && y <= 24f - 0.41f * fx;
                    bool core = fx >= 1.5f && fx <= y - 2f && y <= 22.5f - 0.41f * fx;
                    px[row * Size + x] = core ? new Color32(255, 255, 255, 255) : inside ? new Color32(20, 20, 20, 255) : new Color32(0, 0, 0, 0);
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }
}
