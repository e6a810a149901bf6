/*
 * Builds and draws a slate-and-brass immediate-mode GUI kit on Unity's IMGUI. Every texture and
 * label style is created in code on the first Begin call and then reused by the drawing helpers.
 * Begin sets the shared scale S and the logical size W×H, and installs a matching GUI.matrix for
 * either the screen or a Rig render target. End resets the matrix and tint, and End(rig) also
 * restores the screen values and the previous render target. Between the two calls, helpers such
 * as Frame, Button, Bar and CostRow lay out in logical units, and Click refuses input while a Rig
 * pass is active.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimAnno;

/// <summary>
/// Ornate slate-and-brass UI. All textures are procedural. Icons are drawn with
/// GUI.color set to white so that a tint left on the stack does not reach them.
/// </summary>
public static class UI
{
  /// <summary>
  /// Hex forms of the palette, for rich-text color tags inside label strings; CostRow writes RedHex
  /// into any amount the stock cannot cover.
  /// </summary>
  public const string GoldHex = "#f5d07a", RedHex = "#ff7a62", GreenHex = "#9ee377", DimHex = "#b3b0a3";

  // ------------------------------------------------------------------ textures
  public static Texture2D Panel, Plate, Slot, SlotHi, SlotOn, Round, RoundHi, RoundOn;
  public static Texture2D Track, Fill, FillRed, FillGreen, Line, Diamond, Cross, Check, Arrow, Dot, Shadow, Badge;
  public static Texture2D White, Ring, Copy;

  /// <summary>
  /// Built by Init. Button, TextShadow and GoodSlot change a style's textColor for one label and
  /// then put it back, so these shared instances keep their Init colours between calls.
  /// </summary>
  public static GUIStyle Txt, TxtC, TxtR, Small, SmallC, SmallR, Head, HeadC, Title, Num, NumC, Tiny, TinyC, Field;
  public static readonly Color Cream = new(0.96f, 0.91f, 0.80f), Gold = new(0.98f, 0.82f, 0.48f), Dim = new(0.70f, 0.69f, 0.64f),
                      Red = new(1f, 0.47f, 0.38f), Green = new(0.62f, 0.89f, 0.47f);

  public static Font Serif;
  /// <summary>
  /// S is pixels per logical unit, and W and H are the pixel size divided by S. Layout code works
  /// in logical units and GUI.matrix scales them up. At 1920×1080 with UiScale 1, S=1, W=1920 and
  /// H=1080.
  /// </summary>
  public static float S = 1f, W = 1920, H = 1080;
  /// <summary>
  /// In portrait, S is the pixel width divided by PortraitWidth, so W comes out as 760 logical
  /// units whatever the device width.
  /// </summary>
  public static float PortraitWidth = 760f;
  /// <summary>
  /// Set on the first Init, so textures and styles are created once per session.
  /// </summary>
  static bool ready;

  // While a Rig render is going the scale and logical size follow the rig;
  // Begin(rig) saves the previous values and End(rig) restores them.
  static Vector4 saved;
  static Vector2 savedMouse;
  /// <summary>
  /// Non-null between Begin(rig) and End(rig); Click and MouseFromInput test it.
  /// </summary>
  public static Rig Pass;
  public static bool Portrait;
  static RenderTexture passPrev;
  public static Vector2 MainS = Vector2.one;

  /// <summary>
  /// Passing null falls through to the screen Begin. Otherwise, Init runs before any state changes,
  /// and the old values are saved before they are overwritten so that End(rig) can restore them.
  /// </summary>
  public static void Begin(Rig rig)
  {
    if (rig == null)
    {
      Begin();
      return;
    }
    Init();
    Pass = rig;
    saved = new Vector4(S, W, H, Portrait ? 1 : 0);
    if (Event.current != null) savedMouse = Event.current.mousePosition;
    passPrev = RenderTexture.active;
    // From here until End(rig), GUI draws go into the rig's render texture.
    RenderTexture.active = rig.RT;
    float rw = rig.W, rh = rig.H;
    // Portrait means height greater than 1.2 × width. For example, 1080×2400 is portrait (2400 >
    // 1296), so S = 1080/760 ≈ 1.42, W = 760 and H ≈ 1689.
    Portrait = rh > rw * 1.2f;
    S = Portrait ? rw / PortraitWidth : Mathf.Clamp(rh / 1080f, 0.7f, 3.0f) * Mathf.Clamp(Plugin.UiScale.Value, 0.5f, 2.0f);
    W = rw / S;
    H = rh / S;
    GUI.matrix = Matrix4x4.Scale(new Vector3(S, S, 1));
    // The event mouse moves to the rig cursor in logical units, so Hover tests in rig space during
    // the pass.
    if (Event.current != null) Event.current.mousePosition = rig.CursorPos / S;
  }

  /// <summary>
  /// Undoes Begin(rig) in reverse order. Passing null only resets the matrix and tint.
  /// </summary>
  public static void End(Rig rig)
  {
    if (rig == null)
    {
      End();
      return;
    }
    GUI.matrix = Matrix4x4.identity;
    GUI.color = Color.white;
    RenderTexture.active = passPrev;
    Pass = null;
    S = saved.x; W = saved.y; H = saved.z;
    Portrait = saved.w > 0.5f;
    if (Event.current != null) Event.current.mousePosition = savedMouse;
  }

  /// <summary>
  /// Same S formula as both Begin overloads, but it changes no state. At 2560×1440 with UiScale
  /// 1.5: 1440/1080 ≈ 1.333 lies inside [0.7, 3], and 1.333 × 1.5 gives S = 2.0.
  /// </summary>
  public static float ScaleFor(float sw, float sh)
  {
    return sh > sw * 1.2f
      ? sw / PortraitWidth
      : Mathf.Clamp(sh / 1080f, 0.7f, 3.0f) * Mathf.Clamp(Plugin.UiScale.Value, 0.5f, 2.0f);
  }

  public static void Begin()
  {
    Init();
    Pass = null;
    // On a rotated UI buffer the logical aspect is height/width, but S must stay
    // uniform - a separate Y scale would distort what GUI.matrix draws.
    float sw = Rot.On ? Screen.height : Screen.width, sh = Rot.On ? Screen.width : Screen.height;
    Portrait = sh > sw * 1.2f;
    // The portrait band has a fixed logical width whatever the device width.
    S = Portrait ? sw / PortraitWidth : Mathf.Clamp(sh / 1080f, 0.7f, 3.0f) * Mathf.Clamp(Plugin.UiScale.Value, 0.5f, 2.0f);
    W = sw / S;
    H = sh / S;
    // When Rot.On is set the matrix comes from Rot.GuiMatrix(S); otherwise it is a plain uniform
    // scale.
    GUI.matrix = Rot.On ? Rot.GuiMatrix(S) : Matrix4x4.Scale(new Vector3(S, S, 1));
    // When In.Fake is set, the event mouse position is replaced, so Hover and GUI.Button see the
    // converted position.
    if (In.Fake && Event.current != null) Event.current.mousePosition = MouseFromInput();
  }

  /// <summary>Rig renders are for show only and never take clicks.</summary>
  public static bool Click(Rect r)
  {
    // In.GuiClick is checked first; otherwise an invisible GUI.Button with no content and no style
    // supplies the click over r.
    if (Pass != null) return false;
    if (In.GuiClick(r)) return true;
    return GUI.Button(r, GUIContent.none, GUIStyle.none);
  }

  public static void End()
  {
    GUI.matrix = Matrix4x4.identity;
    GUI.color = Color.white;
  }

  /// <summary>Convert the mouse position for the frame being rendered.</summary>
  public static Vector2 MouseFromInput()
  {
    // A rig pass takes the rig cursor. Otherwise the input y is flipped against Screen.height (or
    // passed through Rot.ToPortrait) before dividing by S.
    if (Pass != null) return Pass.CursorPos / S;
    return Rot.On
      ? Rot.ToPortrait(In.MousePos) / S
      : new Vector2(In.MousePos.x / S, (Screen.height - In.MousePos.y) / S);
  }

  /// <summary>
  /// Most draw helpers return early unless this is true, so layout and input events draw nothing.
  /// Hover reads the event mouse, which Begin may have replaced.
  /// </summary>
  public static bool Repaint => Event.current.type == EventType.Repaint;
  public static bool Hover(Rect r) => r.Contains(Event.current.mousePosition);

  // ------------------------------------------------------------------ primitives

  static void Init()
  {
    if (ready) return;
    ready = true;
    FindFont();

    var deep = new Color(0.15f, 0.21f, 0.29f);
    var deeper = new Color(0.07f, 0.10f, 0.15f);
    // Slate-and-brass: gold rims on a deep blue body.
    var goldLo = new Color(0.50f, 0.36f, 0.15f);
    var goldHi = new Color(0.98f, 0.85f, 0.52f);
    // Framed takes size, corner radius, rim width, top and bottom body colours, rim low and high
    // colours, and body alpha. The Round variants ask for radius 64 on 128 px, which Framed caps
    // at half - 0.5, giving a disc.
    Panel = Framed(64, 8, 2.4f, deep, deeper, goldLo, goldHi, 0.95f);
    Plate  = Framed(32, 4, 1.3f, new Color(0.12f, 0.17f, 0.24f), new Color(0.06f, 0.09f, 0.13f), goldLo, goldHi, 0.93f);
    Slot   = Framed(48, 5, 1.4f, new Color(0.10f, 0.14f, 0.20f), new Color(0.04f, 0.06f, 0.09f), goldLo * 0.85f, goldHi * 0.8f, 0.96f);
    SlotHi = Framed(48, 5, 1.8f, new Color(0.20f, 0.27f, 0.36f), new Color(0.09f, 0.13f, 0.19f), goldLo, goldHi, 0.98f);
    SlotOn = Framed(48, 5, 2.4f, new Color(0.42f, 0.32f, 0.13f), new Color(0.17f, 0.12f, 0.05f), goldHi * 0.9f, Color.white, 0.98f);
    Round   = Framed(128, 64, 4.5f, deep, deeper, goldLo, goldHi, 0.97f);
    RoundHi = Framed(128, 64, 5.0f, new Color(0.24f, 0.32f, 0.42f), new Color(0.10f, 0.15f, 0.22f), goldLo * 1.2f, Color.white, 0.98f);
    RoundOn = Framed(128, 64, 6.0f, new Color(0.48f, 0.36f, 0.14f), new Color(0.20f, 0.14f, 0.05f), goldHi, Color.white, 1f);
    Track   = Framed(16, 4, 1f, new Color(0.03f, 0.04f, 0.06f), new Color(0.06f, 0.08f, 0.11f), goldLo * 0.7f, goldLo, 0.95f);
    Fill     = Gradient(16, 3, new Color(1f, 0.88f, 0.55f), new Color(0.78f, 0.55f, 0.2f));
    FillRed  = Gradient(16, 3, new Color(1f, 0.55f, 0.45f), new Color(0.70f, 0.20f, 0.14f));
    FillGreen = Gradient(16, 3, new Color(0.72f, 0.95f, 0.55f), new Color(0.30f, 0.62f, 0.22f));
    Badge = Framed(64, 32, 3.0f, new Color(0.95f, 0.38f, 0.28f), new Color(0.55f, 0.10f, 0.07f), goldLo, goldHi, 1f);

    // Alpha is 1 within 1.2 px of radius 29 and falls to zero at 2.2 px, giving a soft ring about
    // 4 px wide.
    Ring = Make(64, 64, (x, y) => {
      float d = Mathf.Abs(Mathf.Sqrt((x - 32) * (x - 32) + (y - 32) * (y - 32)) - 29f);
      return new Color(1, 1, 1, Mathf.Clamp01(2.2f - d));
    });
    White = Make(4, 4, (x, y) => Color.white);
    // Alpha fades from the centre column outward; at x=64, fade = 1 - 0.5^2.5 ≈ 0.82. The outer
    // rows (pixel centres 0.5 and 3.5) are drawn at 35%.
    Line = Make(256, 4, (x, y) => {
      float fade = 1f - Mathf.Pow(Mathf.Abs(x - 128) / 128f, 2.5f);
      float band = (y < 1 || y > 3) ? 0.35f : 1f;
      return new Color(goldHi.r, goldHi.g * 0.95f, goldHi.b * 0.85f, fade * band);
    });
    // Uses the Manhattan distance from the centre: gold shading inside 8 px, a dark outline from 8
    // to 10 px, and an alpha edge that softens past 9.5 px.
    Diamond = Make(24, 24, (x, y) => {
      float d = Mathf.Abs(x - 12) + Mathf.Abs(y - 12);
      if (d > 10) return Color.clear;
      var c = d > 8 ? new Color(0.08f, 0.05f, 0.02f) : Color.Lerp(goldLo, goldHi, y / 24f);
      c.a = Mathf.Clamp01(10.5f - d);
      return c;
    });
    Dot = Make(32, 32, (x, y) => {
      float d = Mathf.Sqrt((x - 16) * (x - 16) + (y - 16) * (y - 16));
      return new Color(1, 1, 1, Mathf.Clamp01(13.5f - d));
    });
    // Monoline glyphs rather than letters.
    Cross = Glyph(32, 3.2f, new[] { new[] { 8f, 8f, 24f, 24f }, new[] { 8f, 24f, 24f, 8f } });
    Check = Glyph(32, 3.4f, new[] { new[] { 6f, 16f, 13f, 9f }, new[] { 13f, 9f, 26f, 24f } });
    Arrow = Glyph(32, 3.4f, new[] { new[] { 11f, 6f, 22f, 16f }, new[] { 22f, 16f, 11f, 26f } });
    Copy = Glyph(32, 2.2f, new[] {
      new[] { 5f, 5f, 19f, 5f}, new[] { 19f, 5f, 19f, 19f}, new[] { 19f, 19f, 5f, 19f}, new[] { 5f, 19f, 5f, 5f},
      new[] {12f, 23f, 12f, 27f}, new[] {12f, 27f, 27f, 27f}, new[] {27f, 27f, 27f, 12f}, new[] {27f, 12f, 23f, 12f} });
    // Darkness is 0.55 at the box centre (SdBox gives -14 there) and reaches zero 4 px outside the
    // box edge, where d + 14 = 18.
    Shadow = Make(64, 64, (x, y) => {
      float d = SdBox(x - 32, y - 32, 14, 14, 6);
      return new Color(0, 0, 0, Mathf.Clamp01(1f - (d + 14) / 18f) * 0.55f);
    });

    Txt   = LabelStyle(16, Cream, TextAnchor.MiddleLeft);
    TxtC  = LabelStyle(16, Cream, TextAnchor.MiddleCenter);
    TxtR  = LabelStyle(16, Cream, TextAnchor.MiddleRight);
    Small = LabelStyle(14, Cream, TextAnchor.MiddleLeft);
    SmallC = LabelStyle(14, Cream, TextAnchor.MiddleCenter);
    SmallR = LabelStyle(14, Cream, TextAnchor.MiddleRight);
    Tiny  = LabelStyle(12, Dim, TextAnchor.MiddleLeft);
    TinyC = LabelStyle(12, Dim, TextAnchor.MiddleCenter);
    Head  = LabelStyle(19, Gold, TextAnchor.MiddleLeft);  Head.fontStyle = FontStyle.Bold;
    HeadC = LabelStyle(19, Gold, TextAnchor.MiddleCenter); HeadC.fontStyle = FontStyle.Bold;
    Title = LabelStyle(25, Gold, TextAnchor.MiddleCenter); Title.fontStyle = FontStyle.Bold;
    Num   = LabelStyle(17, Cream, TextAnchor.MiddleLeft);  Num.fontStyle = FontStyle.Bold;
    NumC  = LabelStyle(13, Cream, TextAnchor.LowerRight);  NumC.fontStyle = FontStyle.Bold;
    // Must come after Slot, SlotHi and FindFont, because it uses those textures and Serif. Its 8
    // px border nine-slices the 48 px slot art.
    Field = new GUIStyle(GUI.skin.textField) {
      fontSize = 15, font = Serif,
      normal = { background = Slot, textColor = Cream },
      focused = { background = SlotHi, textColor = Color.white },
      hover = { background = SlotHi, textColor = Cream },
      border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(10, 10, 6, 6)
    };
  }

  static void FindFont()
  {
    try
    {
      // Takes the first of the listed OS fonts that is available. On an exception or null, it
      // falls back to a loaded font named like "averia", then to any loaded font.
      Serif = Font.CreateDynamicFontFromOSFont(new[] { "Palatino Linotype", "Book Antiqua", "Georgia", "Times New Roman" }, 16);
    }
    catch { Serif = null; }
    if (Serif == null)
    {
      var all = Resources.FindObjectsOfTypeAll<Font>();
      Serif = all.FirstOrDefault(f => f.name.ToLowerInvariant().Contains("averia")) ?? all.FirstOrDefault();
    }
    Plugin.Log("[UI] Font: " + (Serif != null ? Serif.name : "default"));
  }

  static GUIStyle LabelStyle(int size, Color c, TextAnchor a)
  {
    // Rich text is on, wrapping is off and clipping is Overflow, so long labels spill past their
    // rect rather than being cut.
    var s = new GUIStyle(GUI.skin.label) {
      fontSize = size, alignment = a, richText = true, wordWrap = false,
      clipping = TextClipping.Overflow,
      padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0)
    };
    if (Serif != null) s.font = Serif;
    s.normal.textColor = c;
    return s;
  }

  /// <summary>
  /// Keyed by texture alone, so the border given on the first Nine call for a texture is kept for
  /// later calls.
  /// </summary>
  static readonly Dictionary<Texture2D, GUIStyle> nine = new();

  static Texture2D Make(int w, int h, System.Func<float, float, Color> f)
  {
    var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
      { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
    // Pixels are row-major (y*w + x), and f is sampled at pixel centres. HideAndDontSave keeps the
    // textures out of the hierarchy and from being unloaded with scenes.
    var px = new Color[w * h];
    for (int y = 0; y < h; y++)
      for (int x = 0; x < w; x++)
        px[y * w + x] = f(x + 0.5f, y + 0.5f);
    t.SetPixels(px);
    t.Apply();
    return t;
  }

  static float SdBox(float px, float py, float hx, float hy, float r)
  {
    // Signed distance from (px,py) to a box with half-extents hx,hy and corner radius r; it is
    // negative inside. At the Shadow centre: qx = qy = 0 - 14 + 6 = -8, so the result is 0 + (-8)
    // - 6 = -14.
    float qx = Mathf.Abs(px) - hx + r, qy = Mathf.Abs(py) - hy + r;
    float ax = Mathf.Max(qx, 0f), ay = Mathf.Max(qy, 0f);
    return Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
  }

  static float Seg(float px, float py, float ax, float ay, float bx, float by)
  {
    float vx = px - ax, vy = py - ay, wx = bx - ax, wy = by - ay;
    // Projects the point onto the segment, clamped to its ends, then measures the distance to that
    // closest point.
    float t = Mathf.Clamp01((vx * wx + vy * wy) / (wx * wx + wy * wy));
    float dx = vx - wx * t, dy = vy - wy * t;
    return Mathf.Sqrt(dx * dx + dy * dy);
  }

  static Texture2D Framed(int size, float radius, float rim, Color top, Color bot, Color rimLo, Color rimHi, float alpha)
  {
    float half = size / 2f;
    return Make(size, size, (x, y) => {
      // Rings by inset depth, with rim 2.4: dark outline from 0 to 1.1 px, brass rim from 1.1 to
      // 3.5, dark groove from 3.5 to 4.6, then the body, darkened over its first 5 px. a
      // anti-aliases the outer edge.
      float d = SdBox(x - half, y - half, half - 0.5f, half - 0.5f, Mathf.Min(radius, half - 0.5f));
      float a = Mathf.Clamp01(0.5f - d);
      if (a <= 0) return Color.clear;
      float inset = -d;
      float t = y / size;
      Color col;
      if (inset < 1.1f) col = new Color(0.07f, 0.05f, 0.02f, 1f);
      else if (inset < 1.1f + rim)
      {
        float m = (inset - 1.1f) / rim;
        // Shading brightens toward the top rows, plus a highlight that peaks in the middle of the
        // rim band (m = 0.5).
        col = Color.Lerp(rimLo, rimHi, t * 0.75f + 0.25f * (1f - Mathf.Abs(m * 2 - 1)));
        col.a = 1f;
      }
      else if (inset < 2.2f + rim) col = new Color(0.05f, 0.04f, 0.03f, 1f);
      else
      {
        col = Color.Lerp(bot, top, t);
        float into = inset - (2.2f + rim);
        if (into < 5f) col = Color.Lerp(col * 0.7f, col, into / 5f);
        col.a = alpha;
      }
      col.a *= a;
      return col;
    });
  }

  static Texture2D Gradient(int size, float radius, Color top, Color bot)
  {
    float half = size / 2f;
    return Make(size, size, (x, y) => {
      // A plain bottom-to-top blend with an anti-aliased rounded edge and no rim, used as bar
      // fills.
      float d = SdBox(x - half, y - half, half - 0.5f, half - 0.5f, radius);
      var c = Color.Lerp(bot, top, y / size);
      c.a = Mathf.Clamp01(0.5f - d);
      return c;
    });
  }

  static Texture2D Glyph(int size, float thick, float[][] segs) => Make(size, size, (x, y) => {
    float d = float.MaxValue;
    foreach (var s in segs) d = Mathf.Min(d, Seg(x, y, s[0], s[1], s[2], s[3]));
    // Alpha comes from the distance to the nearest segment: full within thick - 0.5 px, fading to
    // zero at thick + 0.5.
    return new Color(1, 1, 1, Mathf.Clamp01(thick - d + 0.5f));
  });

  // ------------------------------------------------------------------ composite

  /// <summary>Nine-slice draw through a style cached per texture.</summary>
  public static void Nine(Rect r, Texture2D t, int border = 9)
  {
    if (!Repaint || t == null) return;
    if (!nine.TryGetValue(t, out var st))
    {
      st = new GUIStyle { normal = { background = t }, border = new RectOffset(border, border, border, border) };
      nine[t] = st;
    }
    st.Draw(r, GUIContent.none, false, false, false, false);
  }

  public static void Frame(Rect r)
  {
    // The shadow reaches 12 px past the sides, 8 above and 14 below, so it sits lower than the
    // panel.
    Nine(new Rect(r.x - 12, r.y - 8, r.width + 24, r.height + 22), Shadow, 24);
    Nine(r, Panel, 16);
    Ornaments(r);
  }

  public static void PlateBox(Rect r) { Nine(r, Plate, 9); }

  public static void Ornaments(Rect r)
  {
    if (!Repaint) return;
    float s = 14;
    // A 14 px diamond is centred 3 px inside each corner, overlapping the frame rim.
    GUI.DrawTexture(new Rect(r.x - s / 2 + 3, r.y - s / 2 + 3, s, s), Diamond);
    GUI.DrawTexture(new Rect(r.xMax - s / 2 - 3, r.y - s / 2 + 3, s, s), Diamond);
    GUI.DrawTexture(new Rect(r.x - s / 2 + 3, r.yMax - s / 2 - 3, s, s), Diamond);
    GUI.DrawTexture(new Rect(r.xMax - s / 2 - 3, r.yMax - s / 2 - 3, s, s), Diamond);
  }

  public static void Divider(float x, float y, float w)
  {
    if (!Repaint) return;
    // A 3 px line centred on y, with a 12 px diamond at its midpoint.
    GUI.DrawTexture(new Rect(x, y - 1.5f, w, 3), Line);
    GUI.DrawTexture(new Rect(x + w / 2 - 6, y - 6, 12, 12), Diamond);
  }

  public static void Tex(Rect r, Texture t, Color c)
  {
    if (!Repaint || t == null) return;
    // The tint is restored afterwards so that callers' GUI.color survives.
    var old = GUI.color; GUI.color = c;
    GUI.DrawTexture(r, t);
    GUI.color = old;
  }

  public static void Icon(Rect r, Sprite s, float alpha = 1f)
  {
    if (!Repaint || s == null) return;
    // Forces white with the given alpha, so a tint the caller left set does not colour the sprite.
    var old = GUI.color; GUI.color = new Color(1, 1, 1, alpha);
    Icons.Draw(r, s);
    GUI.color = old;
  }

  public static void Text(Rect r, string s, GUIStyle st = null) { GUI.Label(r, s, st ?? Small); }

  /// <summary>Text with a drop shadow; colour tags are stripped from the
  /// shadow copy so it stays dark.</summary>
  public static void TextShadow(Rect r, string s, GUIStyle st)
  {
    var col = st.normal.textColor;
    st.normal.textColor = new Color(0, 0, 0, 0.75f);
    // The color tags are stripped, otherwise rich text would recolour the shadow copy; it is drawn
    // 1.5 px down and right before the real label.
    string plain = Regex.Replace(s, @"<color=[^>]*>|</color>", "");
    GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), plain, st);
    st.normal.textColor = col;
    GUI.Label(r, s, st);
  }

  public static void Bar(Rect r, float f, Texture2D fill = null)
  {
    Nine(r, Track, 5);
    f = Mathf.Clamp01(f);
    // Skips fills of 1% or less, and keeps at least 6 px so the rounded ends show. At f = 0.5 on a
    // 104 px track, the fill is (104 - 4) × 0.5 = 50 px.
    if (f > 0.01f) Nine(new Rect(r.x + 2, r.y + 2, Mathf.Max(6, (r.width - 4) * f), r.height - 4), fill ?? Fill, 4);
  }

  public static bool Button(Rect r, string label, bool danger = false, bool enabled = true)
  {
    // A disabled button neither highlights nor calls Click, so it returns false without consuming
    // input.
    bool h = enabled && Hover(r);
    Nine(r, h ? SlotHi : Slot, 9);
    var c = SmallC.normal.textColor;
    SmallC.normal.textColor = !enabled ? Dim * 0.8f : danger ? Red : (h ? Color.white : Cream);
    GUI.Label(r, label, SmallC);
    SmallC.normal.textColor = c;
    return enabled && Click(r);
  }

  public static bool RoundButton(Rect r, Sprite icon, bool on, Texture2D glyph = null, Color? glyphColor = null)
  {
    bool h = Hover(r);
    Nine(new Rect(r.x - 4, r.y - 2, r.width + 8, r.height + 10), Shadow, 24);
    // The texture is chosen with "on" first, then hover, then normal. The icon and glyph are inset
    // 22% of the width.
    if (Repaint) GUI.DrawTexture(r, on ? RoundOn : (h ? RoundHi : Round));
    float pad = r.width * 0.22f;
    var ir = new Rect(r.x + pad, r.y + pad, r.width - pad * 2, r.height - pad * 2);
    if (icon != null) Icon(ir, icon);
    if (glyph != null) Tex(ir, glyph, glyphColor ?? Cream);
    return Click(r);
  }

  public static bool CloseButton(Rect r)
  {
    bool h = Hover(r);
    if (Repaint) GUI.DrawTexture(r, h ? RoundHi : Round);
    // The cross glyph fills the middle half of the circle.
    Tex(new Rect(r.x + r.width * .25f, r.y + r.height * .25f, r.width * .5f, r.height * .5f), Cross, h ? Color.white : Cream);
    return Click(r);
  }

  public static void GoodSlot(Rect r, Sprite icon, string count, int state = 0, bool hi = false)
  {
    // state > 0 draws a green check badge, state < 0 a red cross, and 0 draws no badge.
    Nine(r, hi ? SlotHi : Slot, 9);
    float pad = r.width * 0.14f;
    Icon(new Rect(r.x + pad, r.y + pad, r.width - pad * 2, r.height - pad * 2), icon);
    if (!string.IsNullOrEmpty(count))
    {
      // Count text sits in the lower-right corner, inset 4 px from the right and 2 px from the
      // bottom.
      var cr = new Rect(r.x, r.y, r.width - 4, r.height - 2);
      // A 1-px ink drop shadow keeps the small count readable on any icon.
      var sc = NumC.normal.textColor;
      NumC.normal.textColor = Color.black;
      GUI.Label(new Rect(cr.x + 1, cr.y + 1, cr.width, cr.height), count, NumC);
      NumC.normal.textColor = sc;
      GUI.Label(cr, count, NumC);
    }
    if (state != 0)
    {
      // The badge hangs 5 px over the right and top edges on a dark dot.
      var br = new Rect(r.xMax - 15, r.y - 5, 20, 20);
      Tex(br, Dot, new Color(0.05f, 0.05f, 0.05f, 0.9f));
      Tex(new Rect(br.x + 3, br.y + 3, 14, 14), state > 0 ? Check : Cross, state > 0 ? Green : Red);
    }
  }

  /// Cost icons with their amounts, in red where the stock falls short.
  public static float CostRow(float x, float y, Dictionary<string, int> cost, float iconSize = 20f, GUIStyle st = null)
  {
    st = st ?? Small;
    foreach (var kv in cost)
    {
      // An entry is short when Economy.Count is below the amount, unless DevTools.FreeBuild is
      // set. Entries follow the dictionary's enumeration order.
      bool isShort = !DevTools.FreeBuild && Economy.Count(kv.Key) < kv.Value;
      Icon(new Rect(x, y, iconSize, iconSize), Icons.Item(kv.Key));
      x += iconSize + 3;
      string text = "<color=" + (isShort ? RedHex : "#efe6cf") + ">" + kv.Value + "</color>";
      // Width is measured on the bare number, not the tagged string, so the markup does not widen
      // the gap. The return value is x just past the last entry.
      float w = st.CalcSize(new GUIContent(kv.Value.ToString())).x + 2;
      GUI.Label(new Rect(x, y, w + 4, iconSize), text, st);
      x += w + 10;
    }
    return x;
  }

  /// <summary>
  /// Uses invariant group separators, so 12345 becomes "12,345" under any locale.
  /// </summary>
  public static string Fmt(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
}
