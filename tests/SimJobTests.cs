/*
 * Drives the running game through its simulation jobs and checks the outcome on screen, in the
 * store and on the spawned objects. Helpers that build, spawn or change a setting push an undo
 * action onto one list. Dispose runs that list newest first, then destroys every settler, soldier
 * and scout still alive, clears the store and teleports the player back to where the constructor
 * found them. Time passes only through Program.Run script commands such as "wait", "frames", "key"
 * and "mouse", so assertions placed between them see the game state at that moment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimAnnoExample;
using Xunit;

namespace ValheimAnno.Tests;

/// <summary>The simulation's jobs: session, Viking, units, research, look, colonies, camps, ruins.</summary>
public class SimJobTests : System.IDisposable
{
    /// <summary>
    /// Where the player stood and faced once the test world was started; Dispose teleports back
    /// here.
    /// </summary>
    readonly Vector3 from;
    readonly Quaternion facing;
    /// <summary>
    /// Cleanup actions, run newest first so that a value changed twice ends at its original.
    /// </summary>
    readonly List<System.Action> undo = new List<System.Action>();

    public SimJobTests()
    {
        TestWorld.Start();
        from = Pl.transform.position;
        facing = Pl.transform.rotation;
    }

    /// <summary>Takes down what the test made, every unit and the stock, and puts the Viking back.</summary>
    public void Dispose()
    {
        TestWorld.CityView(false);
        for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        // ToList copies the combined unit lists before any unit is destroyed, so none of them is
        // enumerated while it changes.
        foreach (var u in Settler.All.Cast<MonoBehaviour>().Concat(Soldier.All).Concat(Scout.All).ToList()) Kill(u.gameObject);
        AnnoWorld.Data.Store.Clear();
        Pl.TeleportTo(from, facing, false);
    }

    static Player Pl => Player.m_localPlayer;
    static Vector3 V(float x, float z) => new Vector3(x, 0f, z);
    static void Run(string s) => Program.Run(s);
    static ZDO Z(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Null objects are skipped. Unity's == reports a destroyed object as null, so things the game
    /// already removed are passed over.
    /// </summary>
    static void Kill(GameObject go) { if (go != null) ZNetScene.instance.Destroy(go); }

    AnnoBuilding B(BType t, float x, float z)
    {
        // Builds through TestWorld and queues the building's removal.
        var b = TestWorld.Build(t, V(x, z));
        undo.Add(() => TestWorld.Remove(b));
        return b;
    }

    GameObject Spawn(string prefab, Vector3 at)
    {
        // The spawn point is lowered or raised to ground height first, so prefabs stand on the
        // terrain.
        at.y = Util.Ground(at);
        var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        undo.Add(() => Kill(go));
        return go;
    }

    /// <summary>Sets a value for the test only.</summary>
    void Let<T>(T old, System.Action<T> set, T v)
    {
        undo.Add(() => set(old));
        set(v);
    }

    static HitData Hit(float blunt, Character by = null) => TestWorld.Hit(blunt, by);
    static bool Shown(string text) => TestWorld.OnScreen(text);
    static void Press(string text) => TestWorld.ClickText(text);

    static void ClickAt(Vector3 p, string click = "click")
    {
        // Aims the camera at the point, then clicks one unit above it, with a left or right click
        // by name.
        TestWorld.Look(p);
        TestWorld.ClickAt(p + Vector3.up, click);
    }

    [Fact]
    public void LeavingRaisesOpenSitesAndSaves()
    {
        // Keeps the inventory, writes a unique mark into the world notes and builds a Huette
        // remotely, which adds a HouseGen site. Logging out must drop that open site and save the
        // world JSON with the mark in it.
        var kit = Pl.GetInventory().GetAllItems().ToList();
        var mark = System.Guid.NewGuid().ToString();
        AnnoWorld.Note(mark);
        AnnoMode.Instance.RemoteBuild(BType.Huette, V(-80f, -10f), 0f);
        var site = HouseGen.Sites.Last();
        undo.Add(() =>
        {
            TestWorld.Remove(AnnoBuilding.All.Where(b => b.Group == site.Group).ToArray());
            // Logout leaves the game shutting down, so the private flag is cleared by reflection
            // before the player is respawned. The kit is then given back, and its first equipped
            // item is equipped again.
            HarmonyLib.AccessTools.Field(typeof(Game), "m_shuttingDown").SetValue(Game.instance, false);
            Game.instance.SpawnPlayer(from);
            kit.ForEach(i => Pl.GetInventory().AddItem(i));
            Pl.EquipItem(kit.FirstOrDefault(i => i.m_equipped));
        });
        Game.instance.Logout();
        Assert.DoesNotContain(site, HouseGen.Sites);
        Assert.Contains(mark, File.ReadAllText(Path.Combine(AnnoWorld.Dir, Host.WorldName + ".json")));
    }

    [Fact]
    public void TheCityViewFramesTheCameraAndFreezesTheViking()
    {
        var cam = Camera.main;
        float fov = cam.fieldOfView;
        undo.Add(() => Pl.Heal(100f));
        TestWorld.CityView(true);
        var t = cam.transform;
        Assert.Equal(Plugin.AnnoFov.Value, cam.fieldOfView);
        // A dot above 0.999 keeps the camera within about 2.6 degrees of the focus, and forward.y
        // below -0.5 means it looks down more than 30 degrees.
        Assert.True(Vector3.Dot(t.forward, (AnnoMode.Focus - t.position).normalized) > 0.999f && t.forward.y < -0.5f);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // Fog must drop below 70% of the environment's day density.
        Assert.True(RenderSettings.fogDensity < 0.7f * EnvMan.instance.GetCurrentEnvironment().m_fogDensityDay);
        Assert.False(Pl.TakeInput() || Pl.GetComponent<PlayerController>().TakeInput());
        // In city view the player takes no damage. After leaving it, a 30-point blunt hit lowers
        // health by exactly 30, and the queued Heal undoes that.
        Pl.Damage(Hit(30f));
        Assert.Equal(Pl.GetMaxHealth(), Pl.GetHealth());
        // A large map opened during city view is back to small one frame later.
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Run("frames 1");
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.False(EnemyHud.instance.m_hudRoot.activeSelf);
        TestWorld.CityView(false);
        Assert.True(cam.fieldOfView == fov && Cursor.lockState == CursorLockMode.Locked);
        Assert.True(Pl.TakeInput() && EnemyHud.instance.m_hudRoot.activeSelf);
        Pl.Damage(Hit(30f));
        Assert.Equal(Pl.GetMaxHealth() - 30f, Pl.GetHealth());
    }

    [Fact]
    public void YourVikingClearsARockAndAnAxeBreaksRock()
    {
        B(BType.Lager, 30f, -60f);
        var rock = Spawn("Rock_7", V(10f, -48f));
        var other = Spawn("Rock_7", V(15f, -48f));
        // Stopping the player's work is queued, so a clearing order still running ends with the
        // test.
        undo.Add(PlayerWorker.Stop);
        // An axe breaks rock in a player's hands only.
        HitData Axe(Character by) { var h = Hit(0f, by); h.m_damage.m_chop = 20f; return h; }
        // A chop-only hit with no attacker leaves the rock's health at its default of 100. Five
        // such hits from the player destroy it.
        other.GetComponent<MineRock>().Damage(Axe(null));
        Assert.Equal(100f, Z(other).GetFloat("health", 100f));
        for (int i = 0; i < 5; i++) other.GetComponent<MineRock>().Damage(Axe(Pl));
        Assert.True(other == null);
        // The player is ordered to clear the selected rock and given 45 to finish it; at least 8
        // Stone must reach the store.
        ClickAt(rock.transform.position);
        TestWorld.Click("btn:clear");
        Assert.True(Shown("Your Viking is clearing 1 objects"));
        Run("wait 45");
        Assert.True(rock == null);
        Assert.True(Economy.Count("Stone") >= 8);
    }

    GameObject Viking(Vector3 at, string role, long colony)
    {
        var go = Spawn("AnnoViking", at);
        // Marks the spawned unit with its role flag, its colony under Col.Key and an anno_tier of
        // 2.
        Z(go).Set(role, true);
        Z(go).Set(Col.Key, colony);
        Z(go).Set("anno_tier", 2);
        return go;
    }

    /// <summary>The object as its zone loads it again.</summary>
    GameObject Reload(GameObject go)
    {
        // Reloading yields a new object, so its removal is queued too.
        go = TestWorld.Reload(go);
        undo.Add(() => Kill(go));
        return go;
    }

    [Fact]
    public void ColonyPiecesNeverCollapseAndLoadAsBuildings()
    {
        var p = V(-85f, -30f);
        var wild = Spawn("woodwall", p);
        // Without resources the wild wall is a plain piece. Ours carries group 4242 and the Huette
        // type, and both are lifted 4 units so they lack support.
        wild.GetComponent<Piece>().m_resources = new Piece.Requirement[0];
        var ours = Spawn("woodwall", p + V(6f, 0f));
        wild.transform.position += Vector3.up * 4f;
        ours.transform.position += Vector3.up * 4f;
        Z(ours).Set("anno_grp", 4242);
        Z(ours).Set("anno_bld", (int)BType.Huette);
        Run("wait 2");
        // After 2, the wild wall has collapsed while ours reports support of 1500. After a reload
        // it has an AnnoBuilding and still stands.
        Assert.True(wild == null && ours.GetComponent<WearNTear>().GetSupport() == 1500f);
        ours = Reload(ours);
        Assert.NotNull(ours.GetComponent<AnnoBuilding>());
        Run("wait 2");
        Assert.True(ours != null);
    }

    [Fact]
    public void AFarmerPlantsAndHarvestsHisField()
    {
        Let(Plugin.FieldGrow.Value, v => Plugin.FieldGrow.Value = v, 8f);
        Let(Plugin.CarryMax.Value, v => Plugin.CarryMax.Value = v, 1);
        B(BType.Lager, 40f, 40f);
        var farm = B(BType.Farm, 40f, 70f);
        B(BType.Huette, 10f, 40f).Residents = 2;
        // Carrot pickables grown by the farm are destroyed after the test, since they are not in
        // the undo list otherwise.
        undo.Add(() => Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Where(p => p.name.StartsWith("Pickable_Carrot")).ToList().ForEach(p => Kill(p.gameObject)));
        Run("wait 45");
        Assert.Contains(Settler.All, s => s.Job == Job.Farm && s.HutBid == farm.Bid);
        Assert.True(Economy.Count("Carrot") > 0);
    }

    [Fact]
    public void AWoodcutterYieldsWithItsWorkerOutOfTheActiveArea()
    {
        var lager = B(BType.Lager, -40f, 30f);
        var wood = B(BType.Holzfaeller, -16f, 30f);
        B(BType.Huette, -40f, 52f).Residents = 2;
        // Lays a road from the Lager to the woodcutter on the first road that is not an area.
        Roads.Build(Roads.All.First(r => !r.Area), Roads.Route(lager.transform.position, wood.transform.position));
        Run("wait 8");
        // The worker leaves the active area: his body unloads.
        var body = Settler.All.First(s => s.HutBid == wood.Bid && s.Job == Job.Holz).gameObject;
        // Moves the worker's saved object 2000 units out and destroys its body, then clears the
        // store, so any Wood that appears later was produced while the worker was unloaded. The
        // undo destroys the saved object, since no body remains to clean it up.
        var worker = Z(body);
        undo.Add(() => ZDOMan.instance.DestroyZDO(worker));
        worker.SetPosition(V(2000f, 0f));
        Object.Destroy(body);
        AnnoWorld.Data.Store.Clear();
        Run("wait 30");
        Assert.True(Economy.Count("Wood") > 0);
    }

    [Fact]
    public void AWatchtowerRecruitsArchersWhoShoot()
    {
        B(BType.Lager, 60f, -10f);
        var tower = B(BType.Wachturm, 60f, -40f);
        Run("frames 2");
        // With no residents the tower cannot recruit. With three residents, 10 Wood and 20 Coins
        // it raises two archers and spends all the Wood.
        Assert.Equal("No free Vikings for the archers", tower.Status);
        B(BType.Huette, 30f, -10f).Residents = 3;
        Economy.Add("Wood", 10);
        Economy.Add("Coins", 20);
        Run("wait 26");
        Assert.Equal(2, Military.Squad(tower.Bid).Count(s => s.Archer));
        Assert.Equal("On watch", tower.Status);
        Assert.Equal(0, Economy.Count("Wood"));
        // A Neck spawned 25 units in front of the tower must be shot dead within 15.
        var neck = Spawn("Neck", tower.transform.position - tower.transform.forward * 25f);
        Run("wait 15");
        Assert.True(neck == null);
    }

    [Fact]
    public void ASpearmanIsTrainedFightsObeysAndIsDismissed()
    {
        B(BType.Lager, -60f, -80f);
        var bar = B(BType.Kaserne, -60f, -50f);
        B(BType.Huette, -30f, -80f).Residents = 2;
        // The trained soldier later hands his spear back to the store when dismissed, so one
        // SpearFlint is counted at the end.
        Economy.Add("SpearFlint", 1);
        Economy.Add("ShieldWood", 1);
        TestWorld.Select(bar);
        Press("Train");
        Run("wait 16");
        var sol = Military.Squad(bar.Bid).Single();
        var neck = Spawn("Neck", sol.transform.position + V(8f, 0f));
        Run("wait 12");
        Assert.True(neck == null);
        var deer = Spawn("Deer", sol.transform.position + V(-8f, 0f));
        var prey = deer.GetComponent<Character>();
        // A hostile Neck nearby is killed unprompted. The Deer is not an enemy, so it dies only
        // once the squad is sent at it with a right click.
        Assert.False(BaseAI.IsEnemy(sol.Hum, prey));
        Press("Select squad");
        ClickAt(deer.transform.position, "rclick");
        Assert.Equal(prey, sol.OrderTarget);
        Run("wait 12");
        Assert.True(deer == null);
        var dest = sol.transform.position + V(0f, 14f);
        // A right click on the ground 14 units north sends the soldier to slot 0 around that
        // point, and he must come within 1.5 of it.
        ClickAt(dest - Vector3.up, "rclick");
        Run("wait 10");
        Assert.True(Vector3.Distance(sol.transform.position, Military.Slot(dest, 0)) < 1.5f);
        Press("Dismiss");
        Assert.Empty(Military.Squad(bar.Bid));
        Assert.Equal(1, Economy.Count("SpearFlint"));
    }

    [Fact]
    public void AScoutIsTrainedClearsTheFogAndComesHome()
    {
        Let(Flat.Active, v => Flat.Active = v, false);
        B(BType.Lager, 70f, 70f);
        var lodge = B(BType.Spaeherhuette, 40f, 70f);
        B(BType.Huette, 70f, 40f).Residents = 2;
        AnnoWorld.Data.Store.Clear();
        Economy.Add("Coins", 10);
        Economy.Add("Wood", 5);
        TestWorld.Select(lodge);
        Press("Train");
        // Training takes the Wood at once. A second order then lists the full cost, since 10 Coins
        // and 5 Wood are both missing.
        Assert.Equal(0, Economy.Count("Wood"));
        Assert.Equal("Missing: 10 Coins, 5 Wood", Scouts.Train(lodge));
        Run("wait 21");
        var z = Scouts.Of(lodge.Bid).Single();
        Assert.Equal("exploring the fog", Scout.StateOf(z));
        int seen = AnnoWorld.Data.Explored.Count;
        Run("wait 25");
        Assert.True(AnnoWorld.Data.Explored.Count > seen);
        Press("Recall");
        Assert.Equal("returning home", Scout.StateOf(z));
        Run("wait 40");
        Assert.Equal("waiting at the lodge", Scout.StateOf(z));
        // With no land left to explore, a scout sent out (as Explore does) heads home.
        Let(AnnoWorld.Data, d => AnnoWorld.Data = d, new WorldData());
        // In a fresh world with the fog revealed beyond MaxRange plus 100, nothing is left to
        // explore. The Auto goal must then lie within 5 of the lodge.
        Fog.Reveal(AnnoWorld.Home, Scouts.MaxRange + 100f);
        Scouts.Order(z, Scout.Auto, Vector3.zero);
        Assert.True(Scouts.Goal(z, z.GetPosition(), out var goal));
        Assert.True(Vector3.Distance(goal, lodge.transform.position) < 5f);
    }

    [Fact]
    public void ASkaldFireEarnsKnowledgeForNearHomes()
    {
        // A fresh world keeps other buildings out of the rate. The fire plus one nearby hut gives
        // 1.5 per minute, and with the hut removed the rate falls to 1.
        Let(AnnoWorld.Data, d => AnnoWorld.Data = d, new WorldData());
        B(BType.Skaldenfeuer, 80f, 20f);
        var hut = B(BType.Huette, 80f, 40f);
        Run("wait 30");
        Assert.Equal(1.5f, Tech.PerMinute);
        Assert.InRange(Tech.Knowledge, 0.6f, 0.9f);
        TestWorld.Remove(hut);
        Run("wait 6");
        Assert.Equal(1f, Tech.PerMinute);
    }

    [Fact]
    public void BeatingABossOpensAnAgeAndBlueprintsFollowTheAge()
    {
        // Darkwood roofs have a plain twin, stone walls none.
        string Write(string name, string piece)
        {
            string f = Path.Combine(Imports.Dir, name + ".blueprint");
            // Writes a "#Pieces" header and four lines: one wood_floor and three copies of the
            // piece, at x offsets 0, 2, 4 and 6.
            File.WriteAllLines(f, new[] { "wood_floor", piece, piece, piece }.Select((p, i) => p + ";Building;" + 2 * i + ";0;0;0;0;0;1;;1;1;1").Prepend("#Pieces"));
            return f;
        }
        Directory.CreateDirectory(Imports.Dir);
        var files = new[] { Write("Dark Hut", "darkwood_roof"), Write("Stone Hall", "stone_wall_2x1") };
        undo.Add(() =>
        {
            // Closes any open tab, deletes the files, reloads imports, removes the boss key and
            // resets the age override, then lets 3 pass so the game takes the old age back.
            AnnoMode.Instance.RemoteTab("none");
            foreach (var f in files) File.Delete(f);
            Imports.Reload();
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            Ages.Override = -1;
            Run("wait 3");
        });
        Imports.Reload();
        TestWorld.CityView(true);
        TestWorld.Click("cat:Blueprints");
        Press("Dark Hut");
        Run("frames 1");
        Assert.True(Shown("Dark Hut  ·  simplified to Age I materials"));
        Run("key Escape");
        Press("Stone Hall");
        Assert.True(Shown("Stone Hall needs Age III – Swamp materials"));
        // Before the boss key, tech row 2 and the Farm are locked. Setting the defeat key and
        // waiting 3 announces Age II and opens both. Forcing age 0 brings back Age I's banner a
        // frame later.
        Assert.False(Tech.RowOpen(2) || Defs.Unlocked(Defs.Get(BType.Farm)));
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Run("wait 3");
        Assert.True(Shown("Age II – Black Forest"));
        Assert.True(Tech.RowOpen(2) && Defs.Unlocked(Defs.Get(BType.Farm)));
        Ages.Override = 0;
        Run("frames 1");
        Assert.True(Shown("Age I – Meadows"));
    }

    [Fact]
    public void NatureIsCityScaledAndTheViewSunny()
    {
        Let(Flat.Active, v => Flat.Active = v, true);
        Let(Plugin.TreeHeightMin.Value, v => Plugin.TreeHeightMin.Value = v, 7f);
        Let(Plugin.TreeHeightMax.Value, v => Plugin.TreeHeightMax.Value = v, 7f);
        var at = V(85f, -85f);
        var things = new[] { "Pinetree_01", "Bush01", "woodwall" }.Select((n, i) => Spawn(n, at + V(4f * i, 0f))).ToArray();
        TestWorld.CityView(true);
        // Tree heights are fixed at 7 for this test. The tree, bush and wall must then show y
        // scales of 0.5, 0.6 and 1, rounded to two decimals.
        Assert.Equal(new[] { 0.5f, 0.6f, 1f }, things.Select(t => Mathf.Round(t.transform.localScale.y * 100f) / 100f));
        Assert.Equal(1.2f * Plugin.GrassScale.Value, ClutterSystem.instance.m_clutter[0].m_scaleMax, 3);
        Assert.Equal(0.9f, ZoneSystem.instance.m_vegetation.Find(v => v.m_name == "Rock_3").m_max, 3);
        Assert.Equal("AnnoSunny", EnvMan.instance.GetCurrentEnvironment().m_name);
        var dust = new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab("vfx_corpse_destruction_small") };
        // A fresh corpse-dust effect must come out with its particle trails turned off.
        Assert.False(new EffectList { m_effectPrefabs = new[] { dust } }.Create(at, Quaternion.identity)[0].GetComponent<ParticleSystem>().trails.enabled);
    }

    [Fact]
    public void AnOldHoePieceIsBakedIntoTheGround()
    {
        var p = V(-85f, -85f);
        // A mud_road piece spawned half a unit above ground already sets the ground height to its
        // own level. Within 2 the piece is gone, and the raised ground stays.
        p.y = Util.Ground(p) + 0.5f;
        var hoe = Object.Instantiate(ZNetScene.instance.GetPrefab("mud_road"), p, Quaternion.identity);
        Assert.Equal(p.y, Util.Ground(p), 3);
        Run("wait 2");
        Assert.True(hoe == null);
        Assert.Equal(p.y, Util.Ground(p), 3);
    }

    [Fact]
    public void LoadedUnitsGetTheirRolesAndColoniesAreSafeFromEachOther()
    {
        var at = V(-85f, 40f);
        var wall = Spawn("woodwall", at);
        Z(wall).Set("anno_bld", (int)BType.Huette);
        // The wall is tagged with colony 31337 so that, after a reload, it counts as another
        // colony's building.
        Z(wall).Set(Col.Key, 31337L);
        wall = Reload(wall);
        var unit = Viking(at + V(0f, 20f), "anno_soldier", 0L);
        // A freshly spawned unit has no Soldier role; it gets one, with an OwnKeeper, only when
        // loaded again.
        Assert.Null(unit.GetComponent<Soldier>());
        unit = Reload(unit);
        var theirs = Reload(Viking(at + V(4f, 20f), "anno_settler", 31337L));
        Assert.True(unit.GetComponent<Soldier>() != null && unit.GetComponent<OwnKeeper>() != null);
        Assert.True(theirs.GetComponent<ForeignUnit>() != null && theirs.GetComponent<Settler>() == null);
        Assert.Equal("Karl of a foreign settlement", theirs.GetComponent<Humanoid>().m_name);
        Assert.Contains(wall.GetComponent<AnnoBuilding>(), AnnoBuilding.Others);
        // The foreign wall shrugs off 100 damage at its default health of 400 and cannot be
        // removed by the player. Building 40 units from it is refused.
        wall.GetComponent<WearNTear>().Damage(Hit(100f, Pl));
        Assert.Equal(400f, Z(wall).GetFloat("health", 400f));
        Assert.False(Pl.CheckCanRemovePiece(wall.GetComponent<Piece>()));
        Assert.Contains(MessageHud.instance.m_messages, m => m.m_text == "This belongs to a foreign settlement");
        Assert.Equal("too close to a foreign settlement", AnnoMode.Instance.RemoteBuild(BType.Huette, at + V(40f, 0f), 0f));
        // With other players on, our unit is taken back.
        var peer = new ZNetPeer { m_uid = 777L };
        // A fake peer is given ownership of our unit; within 3 the local side owns it again.
        ZNet.instance.m_peers.Add(peer);
        undo.Add(() => ZNet.instance.m_peers.Remove(peer));
        Z(unit).SetOwner(peer.m_uid);
        Run("wait 3");
        Assert.True(Z(unit).IsOwner());
    }

    [Fact]
    public void ABossIsShieldedByHisGuardsAndHisAltarBlocked()
    {
        Let(AnnoWorld.Data, d => AnnoWorld.Data = d, new WorldData());
        undo.Add(() => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(BossCamp.IsSitePiece).ToList().ForEach(v => Kill(v.gameObject)));
        var at = V(-75f, 75f);
        at.y = Util.Ground(at);
        // Reports an Eikthyr location at the ground point, so a camp is raised there. An altar is
        // placed 25 units east.
        Game.instance.RPC_DiscoverLocationResponse(0L, "Eikthyr", 0, at, false);
        var altar = new GameObject("altar").AddComponent<OfferingBowl>();
        undo.Add(() => Object.Destroy(altar.gameObject));
        altar.transform.position = at + V(25f, 0f);
        Run("wait 3");
        var boss = SiteUnit.All.Single(u => u.Boss).GetComponent<Character>();
        boss.Damage(Hit(50f, Pl));
        Run("frames 1");
        Assert.Equal(boss.GetMaxHealth(), boss.GetHealth());
        // While his 10 guards live, the boss takes no damage. His altar refuses summoning, and the
        // camp's stake survives 1000 damage and cannot be removed.
        Assert.True(Shown("Eikthyr is protected while his guards live (10 left)"));
        altar.Interact(Pl, false, false);
        Assert.Contains(MessageHud.instance.m_messages, m => m.m_text.StartsWith("Summoning does not work here"));
        var stake = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).First(p => BossCamp.IsSitePiece(p.GetComponent<ZNetView>()));
        stake.GetComponent<WearNTear>().Damage(Hit(1000f));
        Assert.False(stake == null || Pl.CheckCanRemovePiece(stake));
        // A copy of the guard list is taken before killing them, so the list can change during the
        // loop. After that, 50 damage lands in full.
        foreach (var u in SiteUnit.All.Where(u => !u.Boss).ToList()) u.GetComponent<Character>().Damage(Hit(1000f, Pl));
        Run("frames 1");
        boss.Damage(Hit(50f, Pl));
        Assert.Equal(boss.GetMaxHealth() - 50f, boss.GetHealth());

        // His death sets his defeat key for the world, and the next age begins.
        Assert.Equal(0, Ages.Current);
        undo.Add(() =>
        {
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            Run("wait 3");
        });
        // A lethal hit sets the defeat key, and within 3 the age moves from 0 to 1.
        boss.Damage(Hit(1000f, Pl));
        Run("wait 3");
        Assert.Equal(1, Ages.Current);
    }

    [Fact]
    public void AHutBurnsAfterARaidAndIsRebuiltAtHalfCost()
    {
        var lager = B(BType.Lager, -30f, 60f);
        var hut = B(BType.Huette, -30f, 82f);
        // Counts the hut's pieces within 60 units before the raid, so the burning is measured by
        // fewer pieces afterwards.
        int bid = hut.Bid, pieces = HouseGen.GroupViews(hut.gameObject, hut.Group, 60f).Count;
        undo.Add(() => TestWorld.Remove(AnnoBuilding.All.Where(b => b.Bid == bid).ToArray()));
        // A raid of strength 3 at the hut ruins exactly one building, the hut and not the Lager.
        Assert.Equal(1, Ruins.AfterRaid(hut.transform.position, 3, "Greydwarfs"));
        Assert.True(Ruins.Is(hut) && !Ruins.Is(lager));
        Assert.True(HouseGen.GroupViews(hut.gameObject, hut.Group, 60f).Count < pieces);
        Run("frames 1");
        Assert.True(Shown("Hut was burned down by Greydwarfs – rebuild it"));
        // The rebuild costs 5 Wood. With 7 given, clicking rebuild leaves 2, and after 10 the hut
        // is whole again.
        Assert.Equal("Missing: 5 Wood", Ruins.Rebuild(hut, AnnoMode.Instance));
        Economy.Add("Wood", 7);
        TestWorld.Select(hut);
        TestWorld.Click("btn:rebuild");
        Assert.True(Shown("Hut is being rebuilt"));
        Assert.Equal(2, Economy.Count("Wood"));
        Run("wait 10");
        Assert.False(Ruins.Is(AnnoBuilding.All.Single(b => b.Bid == bid)));
    }

    [Fact]
    public void ARuinedBarracksShowsRebuildAndUpgradeApart()
    {
        var kaserne = B(BType.Kaserne, -30f, 110f);
        Assert.Equal(1, Ruins.AfterRaid(kaserne.transform.position, 1, "Greydwarfs"));
        TestWorld.Select(kaserne);
        Rect rebuild = AnnoMode.Named["btn:rebuild"], upgrade = AnnoMode.Named["btn:upgrade"];
        // The two buttons must not overlap. The mouse is moved to the centre of rebuild, with y
        // flipped because GUI rects count from the top of the screen and the mouse from the
        // bottom.
        Assert.False(rebuild.Overlaps(upgrade));
        Run($"mouse {rebuild.center.x} {Screen.height - rebuild.center.y}");
        Run("frames 2");
        Assert.True(Shown("The ruin is cleared"));
    }

    [Fact]
    public void TheDevToolsGiveWoodFreeBuildAndUndo()
    {
        undo.Add(() =>
        {
            if (DevTools.Open) Run("key F8");
            DevTools.FreeBuild = false;
        });
        Run("key F8");
        Run("frames 1");
        Press("Starter pack (wood, stone, coins, food, mead)");
        // F8 opens the dev tools. Without a Lager the starter pack is refused and nothing is
        // added.
        Assert.True(Shown("Build a warehouse first"));
        Assert.False(Shown("Starter pack added"));
        // Clicked in the frame after the first warehouse stands, the pack fills its room.
        Let(DevTools.InstantBuild, v => DevTools.InstantBuild = v, true);
        // InstantBuild makes the Lager stand at once, so a pack clicked in the next frame fills it
        // with 200 Wood and 150 Stone.
        Run("call AnnoMode.RemoteBuild Lager 60,32,60 0 0");
        var lager = AnnoBuilding.All.Last(b => b.Type == BType.Lager);
        undo.Add(() => TestWorld.Remove(lager));
        Press("Starter pack (wood, stone, coins, food, mead)");
        Assert.True(Shown("Starter pack added to the warehouse"));
        Assert.Equal(200, Economy.Count("Wood"));
        Assert.Equal(150, Economy.Count("Stone"));
        // Spending 100 Wood and pressing +50 leaves 150. The checkbox label shows the current
        // state and flips FreeBuild each press.
        Economy.Spend("Wood", 100);
        Press("+50 Wood");
        Assert.Equal(150, Economy.Count("Wood"));
        Press("[ ]  Free construction");
        Assert.True(DevTools.FreeBuild);
        Press("[x]  Free construction");
        Assert.False(DevTools.FreeBuild);
        TestWorld.CityView(true);
        // Ctrl+Z in city view undoes the last build and destroys the Lager; the removal message
        // shows a frame later.
        Run("down LeftCtrl");
        Run("key Z");
        Run("up LeftCtrl");
        Assert.True(lager == null);
        Run("frames 1");
        Assert.True(Shown("Building removed ("));
    }
}
