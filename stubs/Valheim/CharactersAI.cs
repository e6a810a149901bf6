// Stand-in of the game's creature AI: BaseAI (walks the body over the terrain, wanders round its spawn or
// patrol point), MonsterAI (chases and attacks enemies; its UpdateAI runs every frame), AnimalAI (flees from
// players and attackers) and Pathfinding (paths over land round water).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_hearRange = 20f, m_alertRange = 12f;
    public float m_randomMoveRange = 6f, m_randomMoveInterval = 6f;
    public bool m_passiveAggresive;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted, m_patrol;
    protected Vector3 m_spawnPoint, m_patrolPoint, m_randomMoveTarget;
    protected float m_randomMoveTimer;
    List<Vector3> m_path = new List<Vector3>();
    bool m_lastFindPathResult;
    float m_lastFindPathTime = -100f;
    Vector3 m_lastFindPathTarget;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_randomMoveTarget = transform.position;
    }

    /// <summary>One AI step a frame for a living body this peer owns; it stands unless the step moves it.</summary>
    void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => m_character != null && !m_character.IsDead();

    static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

    /// <summary>Walks toward point along a path over land; true within dist, or when no path leads closer.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position;
        if (Flat(point - pos) <= dist) { StopMoving(); return true; }
        if (Time.time - m_lastFindPathTime > 2f || Flat(point - m_lastFindPathTarget) > 1f)
        {
            m_lastFindPathTime = Time.time;
            m_lastFindPathTarget = point;
            if (Pathfinding.instance != null)
                m_lastFindPathResult = Pathfinding.instance.GetPath(pos, point, m_path, m_pathAgentType, false, true);
            else
            {
                m_path.Clear();
                m_path.Add(point);
                m_lastFindPathResult = true;
            }
        }
        while (m_path.Count > 1 && Flat(m_path[0] - pos) < 1f) m_path.RemoveAt(0);
        if (!m_lastFindPathResult || m_path.Count == 0 || (m_path.Count == 1 && Flat(m_path[0] - pos) < 0.5f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(m_path[0] - pos, run);
        return false;
    }

    /// <summary>Steps the body along dir (flattened) this frame, facing it.</summary>
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) { StopMoving(); return; }
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
        m_character.SetLookDir(dir);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);
    public void LookAt(Vector3 point) => m_character.SetLookDir(point - transform.position);

    /// <summary>The point the AI keeps to and wanders round instead of its spawn point.</summary>
    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    /// <summary>Drops the wander goal; a new one is chosen at once.</summary>
    public void ResetRandomMovement()
    {
        m_randomMoveTimer = 0f;
        m_randomMoveTarget = transform.position;
    }

    public bool IsAlerted() => m_alerted;
    public virtual bool HaveTarget() => false;

    /// <summary>Alerts this creature and the others of its faction within m_alertRange.</summary>
    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert || (m_alerted = alert) == false) return;
        foreach (var c in Character.GetAllCharacters())
            if (c.GetBaseAI() != null && c.GetFaction() == m_character.GetFaction() && !c.IsTamed()
                && Vector3.Distance(c.transform.position, transform.position) <= m_alertRange) c.GetBaseAI().SetAlerted(true);
    }

    public virtual void OnDamaged(float damage, Character attacker) => SetAlerted(true);

    /// <summary>With nothing to do: wander round the patrol point (or the spawn point).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        Vector3 center = m_patrol ? m_patrolPoint : m_spawnPoint;
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval * Random.Range(0.7f, 1.3f);
            Vector2 r = Random.insideUnitCircle;
            var p = center + new Vector3(r.x * m_randomMoveRange, 0f, r.y * m_randomMoveRange);
            m_randomMoveTarget = Pathfinding.IsWalkable(p, m_pathAgentType) ? p : center;
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    /// <summary>
    /// Whether a and b fight: not within a faction; the players' side (players, tamed) against the wild, unless
    /// aggravatable and unprovoked; wild factions against each other, except animals.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b || a.IsDead() || b.IsDead()) return false;
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        if (fa == fb) return false;
        bool sa = fa == Character.Faction.Players || a.IsTamed(), sb = fb == Character.Faction.Players || b.IsTamed();
        if (sa && sb) return false;
        if (sa || sb)
        {
            var wild = (sa ? b : a).GetBaseAI() as MonsterAI;
            return wild == null || !wild.IsAggravatable() || wild.IsAggravated();
        }
        return fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }
}

/// <summary>A fighting creature: finds the nearest enemy in view, chases it (not past m_maxChaseDistance from home) and attacks.</summary>
public class MonsterAI : BaseAI
{
    public float m_maxChaseDistance = 40f, m_fleeIfLowHealth;
    public bool m_enableHuntPlayer, m_attackPlayerObjects = true, m_fleeIfNotAlerted, m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_circulateWhileCharging, m_afraidOfFire, m_avoidFire, m_aggravatable;
    protected Character m_targetCreature;
    protected float m_updateTargetTimer;
    bool m_aggravated;

    public Character GetTargetCreature() => m_targetCreature;
    public override bool HaveTarget() => m_targetCreature != null;
    public bool IsAggravatable() => m_aggravatable;
    public bool IsAggravated() => m_aggravated;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        if (target != null) SetAlerted(true);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker == null || attacker == m_character) return;
        if (attacker.IsPlayer() || attacker.IsTamed()) m_aggravated = true;
        if (IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            var found = FindEnemy();
            if (found != null) SetTarget(found);
        }
        var target = m_targetCreature;
        Vector3 home = m_patrol ? m_patrolPoint : m_spawnPoint;
        if (target != null && (target.IsDead() || !IsEnemy(m_character, target)
            || Vector3.Distance(transform.position, home) > m_maxChaseDistance))
            m_targetCreature = target = null;
        if (target == null)
        {
            IdleMovement(dt);
            return true;
        }
        Vector3 to = target.transform.position - transform.position;
        if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth)
        {
            MoveTowards(-to, true);
            return true;
        }
        float range = AttackRange();
        to.y = 0f;
        if (to.magnitude > range)
        {
            MoveTo(dt, target.transform.position, range * 0.9f, true);
            return true;
        }
        StopMoving();
        LookAt(target.transform.position);
        if (m_character is Humanoid h) h.StartAttack(target, false);
        return true;
    }

    float AttackRange()
    {
        var w = m_character is Humanoid h ? h.GetCurrentWeapon() : null;
        return w != null ? Mathf.Max(1.5f, w.m_shared.m_aiAttackRange) : 1.8f;
    }

    /// <summary>The nearest enemy in view (players within 300 m when hunting them); none for the passive unprovoked.</summary>
    Character FindEnemy()
    {
        if (m_passiveAggresive && !m_alerted) return null;
        Character best = null;
        float bd = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == m_character || !IsEnemy(m_character, c) || (c is Player p && p.InGhostMode())) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < (c.IsPlayer() && m_enableHuntPlayer ? 300f : m_viewRange) && d < bd) { bd = d; best = c; }
        }
        return best;
    }
}

/// <summary>A grazing animal: wanders, and runs from players in view and from whoever hurts it until safe.</summary>
public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;
    Character m_threat;
    float m_safeTimer;

    public override bool HaveTarget() => m_threat != null;

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker == null) return;
        m_threat = attacker;
        m_safeTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_threat == null || m_threat.IsDead()) m_threat = NearPlayer();
        if (m_threat == null)
        {
            IdleMovement(dt);
            return true;
        }
        Vector3 away = transform.position - m_threat.transform.position;
        away.y = 0f;
        m_safeTimer = away.magnitude > m_viewRange ? m_safeTimer + dt : 0f;
        if (m_safeTimer > m_timeToSafe)
        {
            m_threat = null;
            m_alerted = false;
            return true;
        }
        SetAlerted(true);
        // Straight away if that is land, else along the shore.
        var side = new Vector3(away.z, 0f, -away.x);
        foreach (var dir in new[] { away, side, -side })
            if (Pathfinding.IsWalkable(transform.position + dir.normalized * 6f, m_pathAgentType)) { MoveTowards(dir, true); break; }
        return true;
    }

    Character NearPlayer()
    {
        foreach (var c in Character.GetAllCharacters())
            if (c is Player p && !p.IsDead() && !p.InGhostMode() && Vector3.Distance(p.transform.position, transform.position) < m_viewRange)
                return c;
        return null;
    }
}

/// <summary>Paths: straight where the line stays on land, else an A* search round the water.</summary>
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, TrollSize, Wolf, Fish }

    public static Pathfinding instance;
    public float m_cellSize = 2f;
    public int m_maxNodes = 1500;

    void Awake() => instance = this;

    /// <summary>Land agents stand where the water is at most knee deep, fish where it is deeper.</summary>
    public static bool IsWalkable(Vector3 p, AgentType type)
    {
        var zs = ZoneSystem.instance;
        if (zs == null) return true;
        float depth = zs.m_waterLevel - zs.GetGroundHeight(p);
        return type == AgentType.Fish ? depth > 1f : depth < 1f;
    }

    /// <summary>Whether the straight line from a to b stays walkable (a itself not checked).</summary>
    static bool Clear(Vector3 a, Vector3 b, AgentType type)
    {
        Vector3 d = b - a;
        d.y = 0f;
        int n = (int)(d.magnitude / 1.5f) + 1;
        for (int i = 1; i <= n; i++)
            if (!IsWalkable(a + d * ((float)i / n), type)) return false;
        return true;
    }

    /// <summary>The points from from to to; else to the reachable point nearest the goal (false if requireFullPath).</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true)
    {
        path.Clear();
        if (Clear(from, to, agentType)) { path.Add(to); return true; }
        float s = m_cellSize;
        (int, int) Cell(Vector3 p) => ((int)System.Math.Round(p.x / s), (int)System.Math.Round(p.z / s));
        Vector3 At((int x, int z) c) => new Vector3(c.x * s, from.y, c.z * s);
        float H((int x, int z) c) => new Vector2(c.x * s - to.x, c.z * s - to.z).magnitude;
        var start = Cell(from);
        var goal = Cell(to);
        var came = new Dictionary<(int, int), (int, int)>();
        var cost = new Dictionary<(int, int), float> { [start] = 0f };
        var walk = new Dictionary<(int, int), bool>();
        var open = new PriorityQueue<(int, int), float>();
        open.Enqueue(start, H(start));
        var best = start;
        float bestH = H(start);
        for (int n = 0; open.Count > 0 && n < m_maxNodes && best != goal; n++)
        {
            var c = open.Dequeue();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var nb = (c.Item1 + dx, c.Item2 + dz);
                    if (nb == c) continue;
                    if (!walk.TryGetValue(nb, out bool ok)) walk[nb] = ok = nb == goal || IsWalkable(At(nb), agentType);
                    float g = cost[c] + (dx != 0 && dz != 0 ? 1.414f : 1f);
                    if (!ok || (cost.TryGetValue(nb, out float old) && old <= g)) continue;
                    cost[nb] = g;
                    came[nb] = c;
                    float h = H(nb);
                    open.Enqueue(nb, g + h);
                    if (h < bestH) { bestH = h; best = nb; }
                }
        }
        if (best == start || (best != goal && requireFullPath)) return false;
        var cells = new List<Vector3>();
        for (var c = best; c != start; c = came[c]) cells.Add(At(c));
        cells.Reverse();
        if (best == goal) cells[cells.Count - 1] = to;
        Vector3 last = from;
        for (int i = 0; i < cells.Count; i++)
        {
            // Cleanup skips every corner that a straight walkable line can cut.
            if (cleanup && i + 1 < cells.Count && Clear(last, cells[i + 1], agentType)) continue;
            path.Add(cells[i]);
            last = cells[i];
        }
        return true;
    }
}
