/*
 * Drives one scout body, a settler flagged as scout, while it is near the camera focus or the
 * player. Its mode and target live on the ZDO and are resolved through Scouts.Goal, so steering
 * survives an owner change. While unwatched, Tick only stops the body, and Scouts.Tick moves it
 * along its ZDO. Each enabled instance sits in All.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public class Scout : MonoBehaviour
    {
        public static readonly List<Scout> All = new List<Scout>();

        public const string ModeKey = "anno_smode";
        public const string TxKey = "anno_stx";
        public const string TzKey = "anno_stz";
        public const int Home = 0, Auto = 1, Target = 2;

        /// <summary>
        /// All three BaseAI methods are fetched by reflection. Every call checks for null and
        /// swallows exceptions, so a missing method only stops that kind of movement.
        /// </summary>
        private static readonly MethodInfo miMoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo miStop = AccessTools.Method(typeof(BaseAI), "StopMoving");
        private static readonly MethodInfo miTowards = AccessTools.Method(typeof(BaseAI), "MoveTowards",
            new[] { typeof(Vector3), typeof(bool) });

        private BaseAI ai;
        private Humanoid hum;
        private ZNetView nv;
        private float revealT, stuckT;
        private Vector3 lastPos;
        private bool lookDone;
        private float orphanT;

        public ZDO Z { get { return nv != null && nv.IsValid() ? nv.GetZDO() : null; } }
        public bool Valid { get { return Z != null && hum != null && !hum.IsDead(); } }
        public int Lodge { get { ZDO z = Z; return z == null ? 0 : z.GetInt("anno_hbid", 0); } }

        private void Awake()
        {
            ai = GetComponent<BaseAI>();
            hum = GetComponent<Humanoid>();
            nv = GetComponent<ZNetView>();
            if (hum != null)
            {
                // The body is renamed, given 90 health and dressed as a walker.
                hum.m_name = "Scout";
                hum.m_health = 90f;
                Vikings.Outfit(hum, nv, Job.Walker);
            }
        }

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        // A short status line for a scout's ZDO.
        public static string StateOf(ZDO z)
        {
            if (z == null) return "";
            int mode = z.GetInt(ModeKey, Home);
            Vector3 pos = z.GetPosition();
            // A missing target falls back to the scout's own position, which gives 0 m left; at
            // home the lodge is the target.
            Vector3 target = new Vector3(z.GetFloat(TxKey, pos.x), 0f, z.GetFloat(TzKey, pos.z));
            // The return value is ignored here. For a lodge confirmed gone, Goal leaves target at
            // pos, so left is 0 and the line reads "waiting at the lodge".
            if (mode == Home) Scouts.Goal(z, pos, out target);
            float left = new Vector2(target.x - pos.x, target.z - pos.z).magnitude;
            switch (mode)
            {
                case Auto: return "exploring the fog";
                // For example, a target 30.4 m away shows "heading out (30 m left)".
                case Target: return "heading out (" + Mathf.RoundToInt(left) + " m left)";
                default: return left > 8f ? "returning home" : "waiting at the lodge";
            }
        }

        public void Tick(float dt)
        {
            ZDO z = Z;
            if (z == null || hum == null) return;
            // The look is applied once, on the first tick with a valid ZDO; any failure is
            // ignored.
            if (!lookDone) { lookDone = true; try { Vikings.ApplyLook(hum, nv); } catch { } }
            Util.OwnIfOrphan(nv);

            revealT -= dt;
            // Fog is revealed every 0.5 s in a Scouts.Sight radius around the body.
            if (revealT <= 0f) { revealT = 0.5f; Fog.Reveal(transform.position, Scouts.Sight); }

            if (!Scouts.Watched(transform.position)) { Stop(); return; }

            Vector3 goal;
            if (!Scouts.Goal(z, transform.position, out goal)) { Stop(); Orphan(dt); return; }
            // The orphan timer counts only consecutive ticks without a goal.
            orphanT = 0f;

            Vector3 from = transform.position;
            float dist = Flat(goal - from);
            // Within 2.5 m, Scouts.Reached picks the next target. In Home mode it leaves the scout
            // waiting.
            if (dist < 2.5f) { Scouts.Reached(z, from); Stop(); return; }

            // Stuck detection: a scout that has not moved for a while is pushed
            // towards its goal, and after longer nudged free or sent elsewhere.
            if (Flat(transform.position - lastPos) > 0.6f) { lastPos = transform.position; stuckT = 0f; }
            else stuckT += dt;
            Vector3 dir = (goal - transform.position); dir.y = 0;
            dir.Normalize();

            if (stuckT > 8f)
            {
                // Setting the timer back to 4 means another nudge follows after 4 more stuck
                // seconds rather than at once.
                stuckT = 4f;
                // caught on something – nudge it free manually
                Vector3 p = transform.position + dir * 4f;
                float h = AnnoWorld.Height(p);
                // A nudge that would land within 0.4 m of water level is refused. The scout is
                // retargeted through Blocked instead, with a fresh stuck timer.
                if (h < AnnoWorld.Water + 0.4f) { stuckT = 0f; Scouts.Blocked(z, from); return; }
                p.y = h + 0.3f;
                Expeditions.MoveBody(gameObject, p);
                lastPos = p;
                return;
            }
            if (stuckT > 2.5f)
            {
                // Between 2.5 and 8 stuck seconds the AI is only pushed straight along the flat
                // direction to the goal.
                if (miTowards != null && ai != null)
                {
                    try { miTowards.Invoke(ai, new object[] { dir, true }); } catch { }
                }
                return;
            }

            // Far goals are approached in 24 m steps along the ground.
            Vector3 target = goal;
            if (dist > 24f)
            {
                // For example, a goal 100 m away gives an intermediate target 24 m ahead at ground
                // height.
                target = transform.position + dir * 24f;
                target.y = Util.Ground(target);
            }
            bool can = false;

            if (miMoveTo != null && ai != null)
            {
                try { can = (bool)miMoveTo.Invoke(ai, new object[] { dt, target, 1.5f, true }); } catch { }
            }
            // When MoveTo reports true, MoveTowards is also called along the direction to the real
            // goal.
            if (can && miTowards != null && ai != null)
            {
                try { miTowards.Invoke(ai, new object[] { dir, true }); } catch { }
            }
        }

        // Only give up when the lodge itself is confirmed destroyed, otherwise a
        // zone the Viking left would look identical to one the player demolished.
        private void Orphan(float dt)
        {
            orphanT += dt;
            // The body is destroyed only after more than 15 s without a goal, and only by its
            // owner.
            if (orphanT <= 15f || !nv.IsOwner()) return;
            if (Scouts.LodgeOf(Lodge) != null || !Scouts.LodgeKnownGone(Lodge)) return;
            ZNetScene.instance.Destroy(gameObject);
        }

        private void Stop() { if (ai != null && miStop != null) { try { miStop.Invoke(ai, null); } catch { } } }
        private static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
    }
}
