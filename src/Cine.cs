/*
 * Flies the camera along a scripted path. Keyframes holding a position, a look-at point and a
 * field of view are collected in the shared Keys list, which is kept sorted by time. Play starts
 * the clock and sets Active. Apply runs each frame after the game has placed the camera and
 * overwrites that placement with a Catmull-Rom interpolation between the surrounding keys. When
 * Target is set, the whole path is shifted by how far the target has moved since Play began. The
 * last applied pose goes into LastPos, LastLook and LastFov, which LookBlend reads.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Flies the game camera through recorded keyframes (cinema mode).</summary>
    public static class Cine
    {
        /// <summary>
        /// One keyframe: T is the time along the ride in seconds, Pos the camera position, Look the
        /// world point the camera aims at, and Fov the field of view in degrees.
        /// </summary>
        public struct Key
        {
            public float T;
            public Vector3 Pos;
            public Vector3 Look;
            public float Fov;
        }

        /// <summary>
        /// Every add re-sorts this list by ascending T, because Apply's segment search depends on
        /// that order; Play and Apply do nothing with fewer than two keys.
        /// </summary>
        public static readonly List<Key> Keys = new List<Key>();

        public static bool Active;
        static bool ease = true;
        static float start;
        static float length;
        public static float Dof = -1f;
        /// <summary>Last camera state while flying.</summary>
        public static Vector3 LastPos, LastLook;
        public static float LastFov = 50f;
        /// <summary> -1 = automatic by height above ground, anything else = a fixed blend value.</summary>
        public static int LookMode = -1;
        /// <summary>
        /// Heights above ground, in metres, over which the automatic look blend rises from 0 to 1.
        /// </summary>
        public static float LookH0 = 6f, LookH1 = 40f;

        /// <summary>Blend factor between ground look-at and the recorded look
        /// direction.</summary>
        public static float LookBlend()
        {
            if (!Active) return 0f;
            // Any non-negative LookMode is returned unchanged as the blend, so 0 and 1 pin it to
            // either end.
            if (LookMode >= 0) return LookMode;
            // In automatic mode the blend is a smoothstep of camera height above ground: with the
            // defaults, 23 m gives InverseLerp 0.5 and a result of 0.5, while 6 m or less gives 0
            // and 40 m or more gives 1.
            float h = LastPos.y - Util.Ground(LastPos);
            float t = Mathf.InverseLerp(LookH0, LookH1, h);
            return t * t * (3f - 2f * t);
        }

        public static Transform Target;
        /// <summary>Target position when the ride started — offsets are relative to this.</summary>
        static Vector3 targetStart;
        /// <summary>
        /// Smoothed offset added to the path; each Play resets it to zero, and Apply eases it
        /// toward the target's displacement.
        /// </summary>
        static Vector3 shift;

        /// <summary>
        /// Active stays true after the time runs out, and Apply then holds the final key; this
        /// property is true only while the ride's time is still running.
        /// </summary>
        public static bool Playing => Active && Time.time - start < length;

        public static void Clear()
        {
            Keys.Clear();
            Active = false;
            Target = null;
        }

        /// <summary>Records a keyframe at an absolute position on the landscape.</summary>
        public static void Add(float t, float px, float pz, float hy, float lx, float lz, float ly, float fov)
        {
            // hy and ly are heights above the terrain at each point's x/z, so both the camera and
            // the look point follow the landscape.
            var pos = new Vector3(px, 0f, pz);
            pos.y = Util.Ground(pos) + hy;
            var look = new Vector3(lx, 0f, lz);
            look.y = Util.Ground(look) + ly;
            Keys.Add(new Key { T = t, Pos = pos, Look = look, Fov = fov });
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
        }

        public static void AddFromCamera(float t, float fov)
        {
            // Nothing is recorded without a game camera. The look point is placed 12 units along
            // the camera's forward, and a non-positive fov falls back to the camera's current
            // field of view, or 60 if it has no Camera component.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return;
            var c = cam.GetComponent<Camera>();
            Keys.Add(new Key
            {
                T = t,
                Pos = cam.position,
                Look = cam.position + cam.forward * 12f,
                Fov = fov > 0f ? fov : (c != null ? c.fieldOfView : 60f)
            });
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
        }

        public static IEnumerator Play(bool smooth)
        {
            // With fewer than two keys the coroutine ends at once and Active is not set.
            if (Keys.Count < 2) yield break;
            ease = smooth;
            start = Time.time;
            shift = Vector3.zero;
            if (Target != null) targetStart = Target.position;
            // The length runs from the first key's T to the last key's T, so keys need not start
            // at 0.
            length = Keys[Keys.Count - 1].T - Keys[0].T;
            Active = true;
            // The coroutine only waits while Apply moves the camera; it also ends early once
            // Active is cleared, for example by Clear.
            while (Active && Time.time - start < length)
                yield return null;
        }

        /// <summary>Catmull-Rom between keys — the camera moves smoothly through every point.</summary>
        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            // Uniform Catmull-Rom: at t=0 it returns p1 and at t=1 it returns p2, while p0 and p3
            // only shape the tangents.
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (
                (2f * p1) +
                (-p0 + p2) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        /// <summary>Positions the camera for this frame (called after the game set it).</summary>
        public static void Apply(Transform cam)
        {
            if (!Active || Keys.Count < 2) return;
            // The Max keeps the division finite when every key shares the same T; smooth mode then
            // eases the overall progress with a smoothstep.
            float t = Mathf.Clamp01((Time.time - start) / Mathf.Max(0.01f, length));
            if (ease) t = t * t * (3f - 2f * t);
            // Example with keys at T 0, 4 and 10 and 5 s elapsed: t is 0.5 (smoothstep leaves 0.5
            // unchanged), so at is 5; the loop passes key 1 because 5 > 4 and stops at i=1, and u
            // is (5-4)/6, about 0.17.
            float at = Keys[0].T + t * length;
            int i = 0;
            while (i < Keys.Count - 2 && at > Keys[i + 1].T) i++;
            var a = Keys[i]; var b = Keys[i + 1];
            // On the first and last segments the outer indices are clamped, so an end key serves
            // as its own outer control point.
            var p0 = Keys[Mathf.Max(0, i - 1)];
            var p3 = Keys[Mathf.Min(Keys.Count - 1, i + 2)];
            float u = Mathf.Clamp01((at - a.T) / Mathf.Max(0.001f, b.T - a.T));
            var pos = CatmullRom(p0.Pos, a.Pos, b.Pos, p3.Pos, u);
            var look = CatmullRom(p0.Look, a.Look, b.Look, p3.Look, u);
            // the ride keeps following the target: position AND the looked-at
            //  point move by how far the target moved since the ride started
            if (Target != null)
            {
                // Exponential smoothing at rate 6 per second, independent of frame rate: at 60 fps
                // each frame closes about 10% of the remaining gap.
                shift = Vector3.Lerp(shift, Target.position - targetStart,
                    1f - Mathf.Exp(-Time.deltaTime * 6f));
                pos += shift;
                look += shift;
            }
            // Field of view is not splined; it blends only between the two segment keys, with a
            // smoothstep on u.
            float fov = Mathf.Lerp(a.Fov, b.Fov, u * u * (3f - 2f * u));
            var dir = (look - pos);
            // If look and pos nearly coincide, LookRotation would get a zero vector, so the
            // current forward is kept instead.
            if (dir.sqrMagnitude < 0.0001f) dir = cam.forward;
            cam.SetPositionAndRotation(pos, Quaternion.LookRotation(dir, Vector3.up));
            var c = cam.GetComponent<Camera>();
            if (c != null)
            {
                c.fieldOfView = fov;
                // The far clip plane is raised to at least 900 and never lowered.
                if (c.farClipPlane < 900f) c.farClipPlane = 900f;
            }
            LastPos = pos; LastLook = look; LastFov = fov;
        }
    }
}
