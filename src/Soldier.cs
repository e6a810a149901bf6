using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAnno
{
    // The barracks home is kept as a number in the ZDO.
    // HutBid == the barracks' bid, 0 means a military camp.
    public class Soldier : MonoBehaviour
    {
        public MonsterAI AI;
        public Humanoid Hum;
        public bool Archer;

        // Archers stand at the POST clicked when they were given.
        Vector3 post;

        ZNetView nv;

        // The barracks' persistent bid, 0 for a camp soldier.
        public int HutBid;

        // A target the soldier was sent after. It fights only that one until it is dead.
        public Character OrderTarget;

        /// <summary>
        /// Valid requires a live ZDO and a living body.
        /// </summary>
        public bool Valid => nv && nv.IsValid() && Hum && !Hum.IsDead();
        public ZDO ZdoRef => nv && nv.IsValid() ? nv.GetZDO() : null;
        public bool OnExpedition
        {
            get
            {
                ZDO z = ZdoRef;
                return z != null && z.GetInt("anno_exp", 0) != 0;
            }
        }

        // BaseAI.StopMoving, reached by reflection.
        static readonly MethodInfo miStop = AccessTools.Method(typeof(BaseAI), "StopMoving");
        static readonly MethodInfo miClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        public void StopMove()
        {
            if (AI != null && miStop != null) try { miStop.Invoke(AI, null); } catch { }
        }
        public float Hp => Hum ? Hum.GetHealthPercentage() : 0f;
        static readonly FieldInfo fTargetTimer = AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer");

        static readonly FieldInfo fZanim = AccessTools.Field(typeof(Character), "m_zanim");

        public Character Target =>
            AI != null && fTarget != null ? fTarget.GetValue(AI) as Character : null;

        public string StateText
        {
            get
            {
                Character t = Target;
                if (t && !t.IsDead()) return "fighting " + Military.NameOf(t);
                if (OnExpedition)
                {
                    ExpeditionData ex = Expeditions.Get(ZdoRef.GetInt("anno_exp", 0));
                    if (ex != null)
                        return ex.State == 1 ? "in battle"
                            : ex.State == 2 ? "marching home" : "on campaign";
                }
                if (hasOrder && Flat(orderPoint - transform.position) > 4f) return "marching";
                return "standing guard";
            }
        }

        void Awake()
        {
            AI = GetComponent<MonsterAI>();
            Hum = GetComponent<Humanoid>();
            nv = GetComponent<ZNetView>();
            if (nv && nv.IsValid())
            {
                HutBid = nv.GetZDO().GetInt("anno_hbid", 0);
                Archer = nv.GetZDO().GetBool("anno_archer", false);
                post = nv.GetZDO().GetVec3("anno_post", transform.position);
            }
            if (Hum)
            {
                Hum.m_name = Archer ? "Archer" : "Spearman";
                // Base health is 140, scaled by the tech multiplier.
                Hum.m_health = 140f * Tech.SoldierMult;
                Vikings.Outfit(Hum, nv, Archer ? Job.ArcherDef : Job.SoldierDef);
                if (Archer)
                    Hum.m_walkSpeed = Hum.m_runSpeed = Hum.m_speed = Hum.m_swimSpeed = Hum.m_crouchSpeed = 0f;
            }
            if (AI)
            {
                AI.m_randomMoveRange = 1.2f;
                AI.m_randomMoveInterval = 4f;
                AI.m_viewRange = 30f;
                AI.m_hearRange = 25f;
                AI.m_alertRange = 25f;
                AI.m_enableHuntPlayer = false;
                AI.m_attackPlayerObjects = false;            // do not get bored and take our towers apart
                AI.m_fleeIfLowHealth = 0f;
                AI.m_fleeIfNotAlerted = false;
                AI.m_fleeIfHurtWhenTargetCantBeReached = false;
                AI.m_circulateWhileCharging = false;
                AI.m_maxChaseDistance = 60f;
                AI.m_afraidOfFire = false;
                AI.m_avoidFire = false;

                if (Archer)
                {
                    // Stands at the post and shoots. Never walks, never leaves the post.
                    AI.m_viewRange = 50f;
                    AI.m_randomMoveRange = 0f;
                    AI.m_maxChaseDistance = 80f;
                    AI.m_alertRange = 45f;
                }
            }
        }

        // Turns an existing soldier into an archer at the given post; its speeds are zeroed so it does not walk.
        public void MakeArcher(Vector3 at)
        {
            if (Archer) return;
            Archer = true;
            post = at;
            if (nv && nv.IsValid()) { nv.GetZDO().Set(Towers.ArcherKey, true); nv.GetZDO().Set(Towers.PostKey, at); }
            if (Hum)
            {
                Hum.m_name = "Archer";
                Hum.m_walkSpeed = Hum.m_runSpeed = Hum.m_speed = Hum.m_swimSpeed = Hum.m_crouchSpeed = 0f;
            }
            if (AI)
            {
                AI.m_viewRange = 50f;
                AI.m_randomMoveRange = 0f;
                AI.m_maxChaseDistance = 80f;
                AI.m_alertRange = 45f;
            }
        }

        float shootT = 1f;
        float tick;
        float orphanT;
        bool lookDone;
        bool rangeSet;

        void TickArcher()
        {
            // A very large timer stops MonsterAI from choosing its own target, so the tower rules
            // below decide what the archer aims at.
            if (AI != null && fTargetTimer != null)
                try { fTargetTimer.SetValue(AI, 9999f); } catch { }
            // Once, on a clone of the bow's shared data, so other bows keep their range.
            if (!rangeSet)
            {
                ItemDrop.ItemData w = Hum.GetCurrentWeapon();
                if (w != null && w.m_shared != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    try
                    {
                        // MemberwiseClone makes a shallow copy of the shared item data. Only this
                        // archer's weapon points at the copy, so the 42 m range does not reach
                        // other bows.
                        ItemDrop.ItemData.SharedData copy = (ItemDrop.ItemData.SharedData)miClone.Invoke(w.m_shared, null);
                        copy.m_aiAttackRange = 42f;
                        copy.m_aiAttackRangeMin = 0f;
                        w.m_shared = copy;
                    }
                    catch (Exception ex) { Plugin.Warn("[Archer] Reichweite: " + ex.Message); }
                    // This is set only once a bow is held, so the lookup repeats each tick until a
                    // bow is equipped.
                    rangeSet = true;
                }
            }

            Vector3 at = transform.position;
            // Kept at the POST: pulled back onto it when moved off.
            if (Flat(post - at) > 0.9f || Mathf.Abs(post.y - at.y) > 1.5f)
                Expeditions.MoveBody(gameObject, post);

            Character t = Target;
            // Keep the current target only while the towers accept it and it is within 50 m,
            // otherwise take the nearest one within 45 m.
            if (t == null || t.IsDead() || !Towers.Target(t) || Flat(t.transform.position - at) > 50f)
            {
                t = Towers.Nearest(at, Towers.Range);
                if (miSetTarget != null) try { miSetTarget.Invoke(AI, new object[] { t }); } catch { }
            }
            if (t == null)
            {
                // No enemy: keep the timer short so the first shot comes soon.
                shootT = Mathf.Min(shootT, 0.6f);
                return;
            }
            Vector3 dir = t.transform.position - at; dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir);

            // Each shot resets the timer to 2.2 ± 0.3 s, which is 4 to 6 ticks of 0.5 s.
            shootT -= 0.5f; // Update() runs every 0.5 s
            if (shootT > 0f) return;
            shootT = 2.2f + UnityEngine.Random.Range(-0.3f, 0.3f);

            try { Shoot(t); }
            catch (Exception ex) { Plugin.Warn("[Archer] Schuss: " + ex.Message); }
        }
        static GameObject arrowPrefab;

        void Shoot(Character t)
        {
            ZSyncAnimation za = fZanim != null ? fZanim.GetValue(Hum) as ZSyncAnimation : null;
            if (za != null) { za.SetBool("bow_aim", true); za.SetTrigger("bow_fire"); }

            if (!arrowPrefab && ZNetScene.instance)
                arrowPrefab = ZNetScene.instance.GetPrefab("bow_projectile") ?? ZNetScene.instance.GetPrefab("draugr_bow_projectile");
            if (!arrowPrefab) return;

            Vector3 aim = t.GetCenterPoint();
            Vector3 flat = aim - transform.position; flat.y = 0f;
            Vector3 fwd = flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward;
            // The muzzle is 1.6 m up and 3.6 m ahead, toward the target.
            Vector3 muzzle = transform.position + Vector3.up * 1.6f + fwd * 3.6f; // clear of our own tower
            // Lead a moving target by the arrow's flight time.
            try { aim += t.GetVelocity() * (Vector3.Distance(muzzle, aim) / 55f); } catch { }
            GameObject go = UnityEngine.Object.Instantiate(arrowPrefab, muzzle, Quaternion.LookRotation(aim - muzzle));
            Projectile proj = go.GetComponent<Projectile>();
            // A prefab without a Projectile is destroyed at once, so no inert arrow is left
            // behind.
            if (proj == null) { UnityEngine.Object.Destroy(go); return; }

            Vector3 vel = Ballistic(muzzle, aim, 55f, proj.m_gravity);
            HitData hit = new HitData();
            // Pierce damage grows 30 % per age. Example: at age 2 it is 26 × 1.6 = 41.6, times
            // SoldierMult.
            hit.m_damage.m_pierce = 26f * Tech.SoldierMult * (1f + 0.3f * Ages.Current);
            hit.m_pushForce = 8f;
            hit.m_skill = Skills.SkillType.Bows;
            hit.SetAttacker(Hum);
            proj.Setup(Hum, vel, 5f, hit, Hum.GetCurrentWeapon(), null);
        }

        static Vector3 Ballistic(Vector3 from, Vector3 to, float v, float g)
        {
            Vector3 d = to - from;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            float r = flat.magnitude, y = d.y;
            // Without gravity, or with the target under 0.5 m away horizontally, the arrow flies
            // straight at the aim point at full speed.
            if (g <= 0.01f || r < 0.5f) return d.normalized * v;
            float v2 = v * v;
            // This is the discriminant of the launch-angle equation for speed v and gravity g.
            // Example: v=55, g=20, r=40, y=0 gives 9150625 - 640000 = 8510625, which is positive,
            // so the target is reachable.
            float disc = v2 * v2 - g * (g * r * r + 2f * y * v2);
            // A negative discriminant means no angle reaches the target at this speed, so the
            // arrow is sent 0.3 up from flat toward it.
            if (disc < 0f) return ((flat.normalized + Vector3.up * 0.3f).normalized) * v; // out of range, aim up
            // The minus root is the lower of the two angles. Continuing the example: (3025 -
            // 2917.3) / 800 ≈ 0.135, about 7.7 degrees.
            float angle = Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (g * r)); // the flat, short way
            // The horizontal and vertical parts are split by the angle, so the speed stays exactly
            // v.
            return flat.normalized * Mathf.Cos(angle) * v + Vector3.up * Mathf.Sin(angle) * v;
        }

        public static readonly List<Soldier> All = new List<Soldier>();

        // The bodies of all enabled soldiers, for lookup by Character.
        public static readonly HashSet<Character> Bodies = new HashSet<Character>();

        /// <summary>
        /// These registries must stay in step with OnDisable. Otherwise Idle and the body lookups
        /// see stale soldiers.
        /// </summary>
        void OnEnable() { All.Add(this); if (Hum) Bodies.Add(Hum); if (AI) ByAI[AI] = this; }
        void OnDisable() { All.Remove(this); if (Hum) Bodies.Remove(Hum); if (AI) ByAI.Remove(AI); }

        // BaseAI.SetPatrolPoint(Vector3): the point the AI keeps around.
        static readonly MethodInfo miSetPatrol = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.SetPatrolPoint), new Type[] { typeof(Vector3) });
        static readonly MethodInfo miSetTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) });
        static readonly FieldInfo fTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        static readonly FieldInfo fRight = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        // ResetRandomMovement clears the wander target.
        static readonly MethodInfo miResetRandom = AccessTools.Method(typeof(BaseAI), "ResetRandomMovement");

        // Maps each soldier's AI to the soldier, for the BaseAI.Idle prefix.
        public static readonly Dictionary<BaseAI, Soldier> ByAI = new Dictionary<BaseAI, Soldier>();
        static MethodInfo miMoveTo;
        static bool moveLooked;

        // A marching soldier walks to its order point instead of idling.
        public static bool Idle(BaseAI ai, float dt)
        {
            Soldier s;
            // Returning true lets the vanilla Idle run. Returning false replaces it for this
            // frame.
            if (ai == null || !ByAI.TryGetValue(ai, out s) || s == null) return true;      // not one of ours, vanilla
            Vector3 dest;
            if (!s.Marching(out dest)) return true;
            // The lookup runs only once. A failed lookup stays null, and every later call falls
            // back to vanilla.
            if (!moveLooked)
            {
                moveLooked = true;
                miMoveTo = typeof(BaseAI).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(m =>
                    m.Name == "MoveTo" && m.GetParameters().Select(x => x.ParameterType).SequenceEqual(
                        new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
                if (miMoveTo == null)
                    Plugin.Warn("[Soldier] BaseAI.MoveTo nicht gefunden - Marsch bleibt bei Valheims Leerlauf");
            }
            if (miMoveTo == null) return true;
            // Stops within 0.4 m, runs while more than 5 m away.
            bool run = Flat(dest - s.transform.position) > 5f;
            try { miMoveTo.Invoke(ai, new object[] { dt, dest, 0.4f, run }); }
            catch { return true; }
            return false;                          // ours now
        }

        public bool Marching(out Vector3 p)
        {
            p = orderPoint;
            // A target order or an expedition takes precedence over the order point.
            if (!hasOrder || OrderTarget || OnExpedition) return false;
            Character t = Target;
            if (t != null && !t.IsDead()) return false;   // a fight IS its place
            // Marching starts beyond 1 m while MoveTo stops at 0.4 m, so an arrived soldier does
            // not restart.
            return Flat(orderPoint - transform.position) > 1f;
        }

        // Ours is the barracks whose persistent bid this is.
        public AnnoBuilding Barracks()
        {
            // A camp soldier, with bid 0, never has a barracks.
            if (HutBid == 0) return null;
            foreach (AnnoBuilding b in AnnoBuilding.All)
                if (b && b.Valid && b.Bid == HutBid) return b;
            return null;
        }

        void Update()
        {
            if (!nv || !nv.IsValid() || !Hum || Hum.IsDead()) return;
            if (Aboard.Is(nv))              // riding a ship: hidden
            {
                Aboard.Hide(gameObject);
                return;
            }
            // Only the ZDO owner drives the soldier. An orphaned view is claimed first, so two
            // clients never run the logic for the same body.
            if (!nv.IsOwner() && !Util.OwnIfOrphan(nv)) return;
            if (!lookDone) { lookDone = true; try { Vikings.ApplyLook(Hum, nv); } catch { } }
            // The logic runs every 0.5 s. orphanT grows by 0.5 per tick, so 12 s is 25 ticks
            // without a barracks.
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = 0.5f;

            if (!Hum.IsTamed()) try { Hum.SetTamed(true); } catch { }
            EquipWeapon();

            if (Archer)
            {
                TickArcher();
                if (Barracks() == null)
                {
                    orphanT += 0.5f;
                    // A barracks in an unloaded zone is absent from AnnoBuilding.All, so the
                    // soldier leaves only while its own zone is loaded.
                    if (orphanT > 12f && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(transform.position))
                    {
                        Plugin.Log("[Archer] tower gone, archer leaves");
                        ZNetScene.instance.Destroy(gameObject);
                        return;
                    }
                }
                else
                {
                    orphanT = 0f;
                    // Valheim does not heal a tamed body by itself, so heal slowly while idle.
                    if (Target == null && Hum.GetHealthPercentage() < 1f) Hum.Heal(1.5f, false);
                }
                return;
            }

            // A soldier sent after a target keeps that target and follows it until it is dead.
            if (OrderTarget)
            {
                if (OrderTarget.IsDead()) OrderTarget = null;
                else
                {
                    // The target is reset only when it differs. The patrol point follows the
                    // target every tick.
                    if (Target != OrderTarget && miSetTarget != null) try { miSetTarget.Invoke(AI, new object[] { OrderTarget }); } catch { }
                    SetPatrol(OrderTarget.transform.position);
                }
            }

            AnnoBuilding bar = Barracks();
            if (OnExpedition)               // a campaigner: the Campaign drives it, nothing orphan about it
            {
                orphanT = 0f;
                return;
            }
            // No barracks for 12 s while the zone is loaded and no build is pending for its bid: the soldier leaves.
            if (bar == null)
            {
                orphanT += 0.5f;
                bool zoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(transform.position);
                // A barracks being built for this bid keeps its soldiers.
                if (orphanT > 12f && zoneLoaded && !HouseGen.PendingBids.Contains(HutBid))
                {
                    Plugin.Log("[Soldier] barracks gone, soldier leaves");
                    ZNetScene.instance.Destroy(gameObject);
                }
            }
            else
            {
                orphanT = 0f;
                // The soldier heals only when within 14 m of its barracks and not fighting.
                if (Target == null && Flat(bar.transform.position - transform.position) < 14f
                    && Hum.GetHealthPercentage() < 1f) Hum.Heal(1.5f, false);
            }
        }

        void EquipWeapon()
        {
            // The soldier equips only when the right hand is empty, so a held weapon is never
            // swapped. It takes the first weapon in the inventory.
            if (fRight != null && fRight.GetValue(Hum) != null) return;
            ItemDrop.ItemData w = Hum.GetInventory()?.GetAllItems().FirstOrDefault(i => i.IsWeapon());
            if (w != null) try { Hum.EquipItem(w); } catch { }
        }

        Vector3 orderPoint;
        bool hasOrder;

        // Sets the order point and hands it to BaseAI as its patrol point.
        void SetPatrol(Vector3 p)
        {
            orderPoint = p;
            hasOrder = true;
            if (miSetPatrol == null || !AI) return;
            try { miSetPatrol.Invoke(AI, new object[] { p }); } catch { }
        }

        // Where the owner clicked: drops any target and wander goal and marches there.
        public void MoveTo(Vector3 p)
        {
            OrderTarget = null;
            // The target field is cleared directly so the AI does not keep chasing.
            if (fTarget != null && AI) fTarget.SetValue(AI, null);
            SetPatrol(p);
            if (miResetRandom != null) try { miResetRandom.Invoke(AI, null); } catch { }
        }
        public void Attack(Character c)
        {
            if (c == null) return;
            OrderTarget = c;
            SetPatrol(c.transform.position);
            if (miSetTarget != null) try { miSetTarget.Invoke(AI, new object[] { c }); } catch { }
        }

        public void Dismiss()
        {
            if (!DevTools.FreeBuild)
                foreach (var kv in Military.Gear) Economy.Add(kv.Key, kv.Value, transform.position);
            // Ownership is claimed first because in Valheim only the owner can remove a networked
            // object.
            if (nv && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(gameObject); }
        }

        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
    }
}
