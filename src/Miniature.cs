using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The tilt-shift look of the city view: the top and bottom of the picture blurred, so
    /// the town looks like a model (F9, config Miniatur and MiniaturStaerke).</summary>
    public static class Miniature
    {
        public static bool Enabled = true;
        /// <summary>How strong the look is, 0.2 to 1.5.</summary>
        public static float Strength = 1f;

        /// <summary>Sets the camera's effect for this frame: on while the view wants it, faded in by
        /// blend, with a sharp band that narrows as the camera pulls back to dist.</summary>
        public static void Tick(Camera cam, bool on, float dist, float blend)
        {
            if (cam == null) return;
            var fx = cam.GetComponent<TiltShift>();
            if (fx == null) fx = cam.gameObject.AddComponent<TiltShift>();
            fx.Amount = Enabled && on ? Mathf.Clamp(Strength, 0f, 1.5f) * Mathf.Clamp01(blend) : 0f;
            fx.Band = Mathf.Lerp(0.3f, 0.12f, Mathf.InverseLerp(20f, 300f, dist));
            fx.enabled = fx.Amount > 0.01f;
        }
    }

    /// <summary>The camera's tilt-shift pass: a blurred copy of the picture laid over its top and
    /// bottom, fading out towards the sharp band in the middle.</summary>
    public class TiltShift : MonoBehaviour
    {
        /// <summary>Blur at the picture's edges, 0 to 1.5.</summary>
        public float Amount;
        /// <summary>Half height of the sharp band, as a share of the picture.</summary>
        public float Band = 0.2f;
        Material mat;

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            Graphics.Blit(src, dst);
            if (mat == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                mat = new Material(sh);
            }
            // A copy at a fraction of the size, stretched back over the picture, is the blur; a
            // stronger look takes a smaller copy.
            int div = 2 + Mathf.RoundToInt(Amount * 4f);
            RenderTexture small = RenderTexture.GetTemporary(Mathf.Max(1, src.width / div), Mathf.Max(1, src.height / div));
            small.filterMode = FilterMode.Bilinear;
            Graphics.Blit(src, small);
            RenderTexture.active = dst;
            mat.mainTexture = small;
            mat.SetPass(0);
            GL.PushMatrix();
            GL.LoadOrtho();
            GL.Begin(GL.QUADS);
            float a = Mathf.Clamp01(Amount);
            Strip(0f, 0.5f - Band, a, 0f);
            Strip(0.5f + Band, 1f, 0f, a);
            GL.End();
            GL.PopMatrix();
            RenderTexture.ReleaseTemporary(small);
        }

        /// <summary>A full-width strip from y0 to y1 whose opacity runs from a0 to a1.</summary>
        static void Strip(float y0, float y1, float a0, float a1)
        {
            Vert(0f, y0, a0); Vert(1f, y0, a0); Vert(1f, y1, a1); Vert(0f, y1, a1);
        }

        static void Vert(float x, float y, float a)
        {
            GL.Color(new Color(1f, 1f, 1f, a));
            GL.TexCoord2(x, y);
            GL.Vertex3(x, y, 0f);
        }
    }
}
