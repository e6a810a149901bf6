/*
 * Hooks Valheim game methods through Harmony and holds the patch bodies that pass game events to
 * the mod's own systems. Apply must run first: it stores the Harmony instance in h, which Do uses,
 * then patches each target by name. A target that cannot be found or patched only logs a warning,
 * so the remaining patches still go in. A prefix that returns false skips the game method, and
 * several prefixes set __result themselves. The patches share the annoPiece support cache, the
 * shield toast timer shieldMsgT and the PerfOpt switch.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAnno
{
    public static class Patches
    {
        /// <summary>
        /// Set by Apply and used by Do; if Do runs before Apply, the call on a null instance throws
        /// inside Do's try and is only logged.
        /// </summary>
        private static Harmony h;
        /// <summary>
        /// Time.time after which SiteDamage may show its next shield toast; each toast moves it 6
        /// seconds ahead, so a burst of hits gives one toast.
        /// </summary>
        private static float shieldMsgT;

        public static void Apply(Harmony harmony)
        {
            // Must be stored before the first Post or Pre call, because Do patches through this
            // field.
            h = harmony;

            // Kamera
            Post(typeof(GameCamera), "LateUpdate", "CameraLateUpdate");
            // SkipWhenAnno returns false in Anno mode or with dev tools open, so the game does not
            // grab the mouse and CameraLateUpdate can free the cursor.
            Pre(typeof(GameCamera), "UpdateMouseCapture", "SkipWhenAnno");

            // Spielersteuerung einfrieren, solange Anno-Modus oder Dev-Werkzeuge offen sind
            Post(typeof(PlayerController), "TakeInput", "NoInputWhenAnno");
            // Both TakeInput methods get the same postfix, so player and controller input are both
            // forced off.
            Post(typeof(Player), "TakeInput", "NoInputWhenAnno");

            // Spielersteuerung uebernimmt PlayerWorker
            Post(typeof(PlayerController), "FixedUpdate", "PlayerControl");

            // Siedler, Soldaten und Kundschafter bekommen ihre Komponenten
            Post(typeof(Character), "Awake", "CharacterAwake");
            // Awake and Initialize postfixes run after the game's own setup, so the ZDO and
            // components they read are already in place.
            Post(typeof(Piece), "Awake", "PieceAwake");
            Post(typeof(Plant), "Awake", "PlantAwake");
            Post(typeof(WorldGenerator), "Initialize", "WorldInit");
            Post(typeof(ZNetScene), "Awake", "SceneAwake");

            // Gegner-HUD im Anno-Modus aus
            Pre(typeof(EnemyHud), "LateUpdate", "EnemyHudLate");
            // Keine Treffer an uns im Anno-Modus
            Pre(typeof(Character), "RPC_Damage", "NoDamageInAnno");

            // Beim Spielende Bauten fertigstellen und speichern
            Pre(typeof(Game), "Logout", "FinishBuilds");
            // The same prefix is registered on both Logout and Shutdown, so it runs on each of
            // them.
            Pre(typeof(Game), "Shutdown", "FinishBuilds");

            // === Traeger-Verarbeitung ===
            Post(typeof(WearNTear), "HaveSupport", "AnnoSupported");
            // With PerfOpt on, these prefixes skip the game's support and cover work for mod
            // pieces.
            Pre(typeof(WearNTear), "UpdateSupport", "SkipAnnoSupport");
            Pre(typeof(WearNTear), "UpdateCover", "SkipAnnoCover");

            // Soldaten
            Pre(typeof(BaseAI), "IdleMovement", "SoldierIdle");
            Pre(typeof(Character), "OnDeath", "UnitDeath");
            // Character.RPC_Damage carries three prefixes (NoDamageInAnno, SiteDamage,
            // ColonyUnitDamage); the game method runs only if none of them returns false.
            Pre(typeof(Character), "RPC_Damage", "SiteDamage");
            Pre(typeof(OfferingBowl), "Interact", "AltarInteract");
            // WearNTear.RPC_Damage carries two prefixes; either one can block the hit by returning
            // false.
            Pre(typeof(WearNTear), "RPC_Damage", "SitePieceDamage");
            Pre(typeof(WearNTear), "RPC_Damage", "ColonyPieceDamage");
            Pre(typeof(Character), "RPC_Damage", "ColonyUnitDamage");
            Pre(typeof(Player), "CheckCanRemovePiece", "ColonyPieceRemove");
            try
            {
                // The postfix lives on LocQuery, not on Patches, so it cannot use Post; any
                // exception from the lookup or the patch is caught and logged.
                h.Patch(AccessTools.Method(typeof(Game), "RPC_DiscoverLocationResponse"),
                    postfix: new HarmonyMethod(typeof(LocQuery), "OnResponse"));
            }
            catch (Exception e) { Plugin.Warn("Ortsantwort-Patch: " + e.Message); }
            // A second postfix on Piece.Awake; it runs alongside PieceAwake, and SitePieceAwake
            // only acts on site pieces.
            Post(typeof(Piece), "Awake", "SitePieceAwake");
            Pre(typeof(OfferingBowl), "UseItem", "AltarUse");
            // Grosse Karte im Anno-Modus aus
            Post(typeof(Minimap), "Update", "NoBigMapInAnno");
            // Zerstoerungsstaub: Trail-Spuren der Partikel nach der Erzeugung abschalten
            Post(typeof(EffectList), "Create", "EffectCreated");
            // Simulationsbereich sicherstellen, sobald die Zone steht
            Post(typeof(ZoneSystem), "Start", "ZoneStart");
            Pre(typeof(FejdStartup), "OnNewWorldDone", "NewWorldDone");
            // Ressourcen: mit Axt und Spitzhacke gleichermassen schlagbar
            foreach (var t in new[] { typeof(MineRock), typeof(MineRock5), typeof(Destructible), typeof(TreeBase), typeof(TreeLog) })
            {
                // Harmony matches prefix parameters by name, so AnyToolHit's hit parameter must
                // match the Damage parameter of each type; a type where patching fails is only
                // logged.
                Pre(t, "Damage", "AnyToolHit");
            }
            // Soldaten und Tiere gelten nicht als Feinde, ausser beim Befehlsziel
            try
            {
                // The overload is chosen by its two Character parameters, and a missing method is
                // skipped without a warning.
                var ie = AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) });
                if (ie != null)
                    h.Patch(ie, postfix: new HarmonyMethod(typeof(Patches), "SoldierEnemies"));
            }
            catch (Exception e) { Plugin.Warn("IsEnemy patch: " + e.Message); }
            Post(typeof(TreeBase), "Awake", "TreeAwake");
            Post(typeof(MineRock5), "Awake", "Rock5Awake");
            // MineRock is hooked on Start rather than Awake.
            Post(typeof(MineRock), "Start", "RockAwake");
            Post(typeof(Destructible), "Awake", "DestructibleAwake");
            // Flachwelten: alle Biomhoehen durch Flat ziehen
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(WorldGenerator))
                .Where(m => m.Name == "GetBiomeHeight" && m.ReturnType == typeof(float)))
            {
                // Each GetBiomeHeight overload has its own try, so one failed patch does not stop
                // the others.
                try
                {
                    h.Patch(m, postfix: new HarmonyMethod(typeof(Patches), "FlatHeight"));
                }
                catch (Exception e) { Plugin.Warn("Hoehen-Patch: " + e.Message); }
            }

            // Siedler-KI
            var updateAi = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) });
            // Without UpdateAI no prefix is installed and settler AI stays vanilla.
            if (updateAi == null)
            {
                Plugin.Warn("MonsterAI.UpdateAI nicht gefunden - Siedler laufen nicht");
            }
            else
            {
                // The prefix has to match the return type: the bool version also sets __result,
                // the void version only decides whether the original runs.
                string patch = updateAi.ReturnType == typeof(bool) ? "SettlerAIBool" : "SettlerAIVoid";
                h.Patch(updateAi, prefix: new HarmonyMethod(typeof(Patches), patch));
                Plugin.Log("Siedler-KI gepatcht (" + patch + ")");
            }
        }

        /// <summary>
        /// ZDO keys are hashed once here; GroupHash and BuildingHash mark pieces that belong to the
        /// mod.
        /// </summary>
        private static readonly int GroupHash = "anno_grp".GetStableHashCode();
        private static readonly int BuildingHash = "anno_bld".GetStableHashCode();
        /// <summary>
        /// Key of the owner's player id in an attacker's ZDO, read by AttackerColony.
        /// </summary>
        private static readonly int HPlayerId = "playerID".GetStableHashCode();
        // Option: Siedlungsbauteile nicht mehr jede Sekunde am Traeger nachrechnen
        public static bool PerfOpt = true;
        /// <summary>
        /// Cache from Unity instance id to whether that WearNTear is a mod piece, so support checks
        /// can skip the ZDO reads; it is cleared completely once it passes 200000 entries.
        /// </summary>
        private static readonly Dictionary<int, bool> annoPiece = new Dictionary<int, bool>();
        // Zerstoerungsstaub (corpse_destruction*): Trail-Spuren der Partikel
        // abschalten und reine Trail-Renderer ausblenden.
        private static void EffectCreated(GameObject[] __result)
        {
            // __result holds the objects that EffectList.Create spawned and may be null.
            if (__result == null) return;
            foreach (GameObject go in __result)
            {
                if (go == null) continue;
                string n = go.name;
                // Case-insensitive substring match; every other effect is left untouched.
                if (n.IndexOf("corpse_destruction", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Passing true also gathers inactive child systems.
                ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    ParticleSystem p = all[i];
                    if (p == null) continue;
                    // The trails module is a handle onto the particle system, so setting enabled
                    // on the local copy changes the system itself.
                    var tr = p.trails;
                    if (tr.enabled)
                    {
                        tr.enabled = false;
                        ParticleSystemRenderer rend = p.GetComponent<ParticleSystemRenderer>();
                        // A renderer in mode None draws nothing but trails, so once trails are off
                        // it is disabled too.
                        if (rend != null && rend.renderMode == ParticleSystemRenderMode.None)
                        {
                            rend.enabled = false;
                        }
                    }
                }
            }
        }

        // Simulationsbereich sicherstellen, sobald die Zone steht
        private static void ZoneStart(ZoneSystem __instance)
        {
            // Caught so an exception does not escape into ZoneSystem.Start.
            try { SimDist.Ensure(); } catch (Exception e) { Plugin.Warn("Simulationsbereich: " + e.Message); }
        }

        // Neue Welten in die Liste der flachen Welten aufnehmen, wenn die
        // Option an ist. Den Namen holen wir per Reflection aus dem Feld
        // m_newWorldName.
        private static void NewWorldDone(FejdStartup __instance)
        {
            try
            {
                // Runs before the game's OnNewWorldDone, so the entered name is still readable
                // from the input field.
                if (!Plugin.FlatNewWorlds.Value) return;
                var field = AccessTools.Field(typeof(FejdStartup), "m_newWorldName");
                object t = field != null ? field.GetValue(__instance) : null;
                // The text property is read by reflection on whatever object the field holds; a
                // null at any step gives an empty name, which returns below.
                var p = t != null ? t.GetType().GetProperty("text") : null;
                string name = p != null ? p.GetValue(t, null) as string : null;
                name = (name ?? "").Trim();
                if (name.Length == 0) return;
        
                // Entries are trimmed and empty ones dropped, so the value is written back
                // normalized; for example "A, ,B" plus a new world "C,D" becomes "A,B,C D".
                var list = Plugin.FlatWorlds.Value.Split(',')
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        
                // A case-insensitive duplicate leaves the setting unchanged.
                if (list.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) return;
                // Komma im eigenen Namen bricht die Liste; ersetzen
                list.Add(name.Replace(",", " "));
                Plugin.FlatWorlds.Value = string.Join(",", list.ToArray());
                Plugin.Log("Neue Welt '" + name + "' wird flach");
            }
            catch (Exception e) { Plugin.Warn("Neue Welt flach: " + e.Message); }
        }

        private static void Post(Type t, string method, string patch)
        {
            Do(t, method, patch, false);
        }

        private static void Pre(Type t, string method, string patch)
        {
            Do(t, method, patch, true);
        }

        private static void Do(Type t, string method, string patch, bool prefix)
        {
            try
            {
                // The method is looked up by name only, with no argument types.
                var orig = AccessTools.Method(t, method);
                if (orig == null)
                {
                    Plugin.Warn("Nicht gefunden: " + t.Name + "." + method);
                    return;
                }
                // HarmonyMethod resolves the patch by name on Patches, which is how private
                // methods here can serve as patches.
                var m = new HarmonyMethod(typeof(Patches), patch);
                if (prefix)
                    h.Patch(orig, prefix: m);
                else
                    h.Patch(orig, postfix: m);
            }
            catch (Exception e)
            {
                Plugin.Warn("Patch fehlgeschlagen " + t.Name + "." + method + ": " + e.Message);
            }
        }


        /// <summary>
        /// Runs after the game camera's LateUpdate, so the placement set here wins over the game's
        /// for this frame.
        /// </summary>
        private static void CameraLateUpdate(GameCamera __instance)
        {
            // Dev-Werkzeuge: Mauszeiger freigeben
            if (DevTools.Open)
            {
                // Dev tools need a free, visible cursor even outside Anno mode.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // Tiefenunschaerfe nach aktuellem Abstand
            float dist = Cine.Active ? Vector3.Distance(Cine.LastPos, Cine.LastLook) : AnnoMode.CamDist;
            // Miniature.Strength is swapped for the cinematic Dof value only when that value is 0
            // or more, and restored after Tick, so the override lasts for this one call.
            float savedMini = Miniature.Strength;
            if (Cine.Active && Cine.Dof >= 0f) Miniature.Strength = Cine.Dof;
            // Ueberblendung: voll im Anno-Modus, sonst nach Kamerablick
            float blend = AnnoMode.Active ? 1f : Cine.LookBlend();
            // Exceptions are swallowed so the rest of the camera update still runs.
            try { Miniature.Tick(__instance.GetComponent<Camera>(), blend > 0.001f, dist, blend); }
            catch { }
            Miniature.Strength = savedMini;
        
            AnnoLook.Fog(blend > 0.001f, Cine.Active ? dist : AnnoMode.CamDist, blend);
            if (AnnoMode.Active)
            {
                // Anno camera placement runs before Cine.Apply, so with both active the cinematic
                // transform ends up on the camera.
                AnnoMode.ApplyCamera(__instance.transform);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            if (Cine.Active)
            {
                Cine.Apply(__instance.transform);
            }
            // Rig sync and Rot.Apply come last and see the final camera transform.
            try { Rigs.Sync(__instance.transform); } catch { }
            Rot.Apply(__instance.transform);
        }

        private static bool SkipWhenAnno()
        {
            // A prefix returning false skips UpdateMouseCapture.
            return !AnnoMode.Active && !DevTools.Open;
        }

        private static void NoInputWhenAnno(ref bool __result)
        {
            // A postfix, so the game computes its result first and it is then forced to false.
            if (AnnoMode.Active || DevTools.Open) __result = false;
        }

        // Die Spielersteuerung uebernimmt PlayerWorker.
        private static void PlayerControl()
        {
            try { PlayerWorker.ApplyControls(); }
            catch (Exception e) { Plugin.Warn("Spielersteuerung: " + e.Message); }
        }

        private static void ReferencePosition(ref Vector3 __result)
        {
            if (AnnoMode.Active) __result = AnnoMode.Focus;
        }

        private static void CharacterAwake(Character __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // Objects without a valid network view get nothing.
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            // Site units get only SiteUnit and return before any colony checks.
            if (z.GetInt("anno_site", 0) != 0 && __instance.GetComponent<SiteUnit>() == null)
            {
                __instance.gameObject.AddComponent<SiteUnit>();
                return;
            }
            // A settler, soldier or scout of another colony gets ForeignUnit and none of the
            // own-unit components.
            if (z.GetBool("anno_settler", false) || z.GetBool("anno_soldier", false) || z.GetBool("anno_scout", false))
            {
                if (!Col.Mine(z))
                {
                    if (__instance.GetComponent<ForeignUnit>() == null) __instance.gameObject.AddComponent<ForeignUnit>();
                    return;
                }
            }
            // Own units get OwnKeeper in addition to their role component.
            if (z.GetBool("anno_settler", false) || z.GetBool("anno_soldier", false) || z.GetBool("anno_scout", false))
            {
                if (__instance.GetComponent<OwnKeeper>() == null) __instance.gameObject.AddComponent<OwnKeeper>();
            }
            // Only one role component is added per call: the first of settler, soldier, scout
            // whose flag is set and whose component is missing.
            if (nv.GetZDO().GetBool("anno_settler", false) && __instance.GetComponent<Settler>() == null)
            {
                __instance.gameObject.AddComponent<Settler>();
                return;
            }
            if (nv.GetZDO().GetBool("anno_soldier", false) && __instance.GetComponent<Soldier>() == null)
            {
                __instance.gameObject.AddComponent<Soldier>();
                return;
            }
            if (nv.GetZDO().GetBool("anno_scout", false) && __instance.GetComponent<Scout>() == null)
            {
                __instance.gameObject.AddComponent<Scout>();
            }
        }

        private static bool NoDamageInAnno(Character __instance)
        {
            // Returns false, which skips the damage RPC, only in Anno mode when the hit character
            // is the local player.
            return !AnnoMode.Active || __instance == null || __instance != Player.m_localPlayer;
        }

        // Soldaten und Tiere gelten nicht als Feinde, es sei denn, das
        // Tier ist das Befehlsziel des Soldaten.
        private static void SoldierEnemies(Character a, Character b, ref bool __result)
        {
            // Only changes true to false, and never makes a pair enemies; with no soldiers
            // registered it returns at once.
            if (!__result || a == null || b == null || Soldier.Bodies.Count == 0) return;
            bool sa = Soldier.Bodies.Contains(a), sb = Soldier.Bodies.Contains(b);
            if (!sa && !sb) return;
            // If both are soldiers, a is taken as the soldier and b as the other side, so b's
            // faction decides.
            Character foreign = sa ? b : a;
            if (foreign.GetFaction() != Character.Faction.AnimalsVeg) return;
            Soldier mine = (sa ? a : b).GetComponent<Soldier>();
            // Example: a soldier ordered to attack a deer keeps it as an enemy, while any other
            // animal in range is no longer one.
            if (mine != null && mine.OrderTarget == foreign) return; // der Befehl darf
            __result = false;
        }

        private static bool SoldierIdle(BaseAI __instance, float __0)
        {
            // __0 binds the first argument by position; the returned value decides whether the
            // game's IdleMovement runs.
            return Soldier.Idle(__instance, __0);
        }

        // Anno-Bauteile gelten immer als gestuetzt.
        private static readonly AccessTools.FieldRef<WearNTear, float> fSupport
            = AccessTools.FieldRefAccess<WearNTear, float>("m_support");

        private static void AnnoSupported(ZNetView ___m_nview, ref bool __result)
        {
            // Only turns false into true; the ZDO is checked only when the game found no support.
            if (__result || ___m_nview == null || !___m_nview.IsValid()) return;
            ZDO z = ___m_nview.GetZDO();
            if (z.GetInt(GroupHash, 0) != 0 || z.GetInt(BuildingHash, 0) != 0) __result = true;
        }

        private static bool IsAnnoPiece(WearNTear w, ZNetView nv)
        {
            // Keyed by Unity instance id, so the result is computed once per piece object.
            int id = w.GetInstanceID();
            bool cached;
            if (annoPiece.TryGetValue(id, out cached)) return cached;
            // An invalid network view returns false without caching, so a later call checks again.
            if (nv == null || !nv.IsValid()) return false;
            ZDO z = nv.GetZDO();
            cached = z.GetInt(GroupHash, 0) != 0 || z.GetInt(BuildingHash, 0) != 0;
            if (annoPiece.Count > 200000) annoPiece.Clear();
            annoPiece[id] = cached;
            return cached;
        }
        private static bool SkipAnnoSupport(WearNTear __instance, ZNetView ___m_nview)
        {
            if (!PerfOpt || !IsAnnoPiece(__instance, ___m_nview)) return true;
            // Writes the support value directly, since returning false below skips the game's own
            // support update.
            fSupport(__instance) = 1500f; // als voll gestuetzt setzen
            return false;
        }
        private static bool SkipAnnoCover(WearNTear __instance, ZNetView ___m_nview)
        {
            // Same test as SkipAnnoSupport, but the cover update is simply skipped without setting
            // any field.
            return !PerfOpt || !IsAnnoPiece(__instance, ___m_nview);
        }

        // Faellen/Abbauen: fuer den Spieler zaehlt der hoehere Wert aus
        // Axt- und Spitzhackenschaden fuer beide Arten.
        private static void AnyToolHit(HitData hit)
        {
            // Only player hits are changed, and an exception from GetAttacker counts as no
            // attacker.
            if (hit == null) return;
            Character ch = null;
            try { ch = hit.GetAttacker(); } catch { }
            if (ch == null || !ch.IsPlayer()) return;
            // Example: an axe with chop 30 and pickaxe 0 sets both to 30, so it also breaks rock;
            // hits with both at 0 stay unchanged.
            float dmg = Mathf.Max(hit.m_damage.m_chop, hit.m_damage.m_pickaxe);
            if (dmg <= 0f) return;
            hit.m_damage.m_chop = dmg;
            hit.m_damage.m_pickaxe = dmg;
        }

        private static void FinishBuilds()
        {
            // Separate try blocks, so saving still runs when finishing the buildings throws;
            // buildings are finished before the save.
            try { HouseGen.FinishAll(); } catch (Exception e) { Plugin.Warn("FinishAll: " + e.Message); }
            try { AnnoWorld.Save(); } catch (Exception e) { Plugin.Warn("Save: " + e.Message); }
        }

        // Tod einer Einheit an die Baustellen melden.
        private static void UnitDeath(Character __instance)
        {
            try { Sites.OnUnitDeath(__instance); } catch (Exception e) { Plugin.Warn("UnitDeath: " + e.Message); }
        }

        // Geschuetzte Einheiten nehmen keinen Schaden, solange ihre Wachen
        // leben. Unsere Soldaten richten mit Tech-Bonus mehr Schaden an.
        private static void SiteDamage(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            try
            {
                // A void prefix, so the game's damage still runs but with damage scaled to zero.
                if (Sites.Shielded(__instance))
                {
                    hit.ApplyModifier(0f);
                    if (Time.time > shieldMsgT)
                    {
                        // The timer is moved before the message, so at most one toast shows every
                        // 6 seconds.
                        shieldMsgT = Time.time + 6f;
                        int left = Sites.GuardsLeft(__instance);
                        AnnoMode.Toast(Military.NameOf(__instance) + " is protected while his guards live (" + left + " left). Kill them first or send your army.");
                    }
                    return;
                }
                // Unsere Soldaten zaehlen im Gefecht mehr
                Character atk = hit.GetAttacker();
                // Only soldiers in Soldier.Bodies get the tech multiplier, and only when it is
                // above 1.
                if (atk != null && Soldier.Bodies.Contains(atk) && Tech.SoldierMult > 1f)
                    hit.ApplyModifier(Tech.SoldierMult);
            }
            catch { }
        }

        // Bauteile einer Baustelle: nur Spieler richten Schaden an.
        private static bool SitePieceDamage(WearNTear __instance, HitData __1)
        {
            try
            {
                // __1 binds the second RPC argument, the hit, by position; pieces not on a site
                // are left to the game.
                if (!BossCamp.IsSitePiece(__instance.GetComponent<ZNetView>())) return true;
                Character atk = __1 != null ? __1.GetAttacker() : null;
                // Returning false skips the damage, so on a site piece only player hits land; an
                // exception lets the hit through.
                return atk != null && atk.IsPlayer();
            }
            catch { return true; }
        }

        // Kolonie des Angreifers: Spieler, Siedler, Soldat oder Kundschafter;
        // -2 wenn nicht einzuordnen.
        private static long AttackerColony(HitData hit)
        {
            // -2 means the attacker cannot be placed; callers then leave the hit to the game.
            if (hit == null || hit.m_attacker.IsNone()) return -2L;
            Character ch = hit.GetAttacker();
            ZDO attackerZdo = null;
            if (ch != null)
            {
                Player p = ch as Player;
                // Players map through Col.OfPlayer.
                if (p != null) return Col.OfPlayer(p);
                ZNetView nv = ch.GetComponent<ZNetView>();
                attackerZdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            }
            else if (ZDOMan.instance != null)
            {
                // When the attacking character is not present locally, its ZDO is looked up by the
                // attacker id in the hit.
                attackerZdo = ZDOMan.instance.GetZDO(hit.m_attacker);
            }
            if (attackerZdo == null) return -2L;
            long pid = attackerZdo.GetLong(HPlayerId, 0L);
            // An object with a player id belongs to the local colony if the id is ours, otherwise
            // to that player's colony through Peers.
            if (pid != 0L) return pid == Col.PlayerId() ? Col.Me : Peers.ColonyOfPlayer(pid);
            // Siedler, Soldaten und Kundschafter ueber ihr ZDO einordnen
            if (attackerZdo.GetBool("anno_settler", false) || attackerZdo.GetBool("anno_soldier", false)
                || attackerZdo.GetBool("anno_scout", false))
                return Col.Of(attackerZdo);
            return -2L;
        }

        // Koloniebauteile: Schaden nur, wenn die Diplomatie es erlaubt.
        private static bool ColonyPieceDamage(WearNTear __instance, HitData __1)
        {
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only colony objects are checked; any other piece takes damage as usual.
                if (nv == null || !nv.IsValid() || !Col.IsColonyObject(nv.GetZDO())) return true;
                long atk = AttackerColony(__1);
                if (atk == -2L) return true;
                // Diplo.MayHurt gets the attacker's colony and the piece's colony; false skips the
                // damage.
                return Diplo.MayHurt(atk, Col.Of(nv.GetZDO()));
            }
            catch { return true; }
        }
        // Koloniesiedler und -soldaten: Schaden nur, wenn die Diplomatie es
        // erlaubt. Spieler als Ziel und nicht einzuordnende Angreifer bleiben
        // davon unberuehrt.
        private static bool ColonyUnitDamage(Character __instance, HitData __1)
        {
            try
            {
                // Players as targets always take the normal path, whatever their colony.
                if (__instance == null || __instance.IsPlayer()) return true;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !Col.IsColonyObject(nv.GetZDO())) return true;
                long atk = AttackerColony(__1);
                // An attacker that cannot be placed gets normal damage.
                if (atk == -2L) return true;
                return Diplo.MayHurt(atk, Col.Of(nv.GetZDO()));
            }
            catch { return true; }
        }

        // Das Abreissen fremder Koloniebauteile verbieten
        private static bool ColonyPieceRemove(Piece piece, ref bool __result)
        {
            try
            {
                ZNetView nv = piece != null ? piece.GetComponent<ZNetView>() : null;
                // Only pieces for which Col.Foreign is true are blocked; all others go through the
                // game's own check.
                if (nv == null || !nv.IsValid() || !Col.Foreign(nv.GetZDO())) return true;
                // Setting __result to false and returning false makes the removal check fail
                // without running the game's code.
                __result = false;
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "This belongs to " + Peers.NameOf(Col.Of(nv.GetZDO())), 0, null, false);
                return false;
            }
            catch { return true; }
        }

        private static void SitePieceAwake(Piece __instance)
        {
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                // Only site pieces are prepared, and exceptions are swallowed so Piece.Awake is
                // not disturbed.
                if (BossCamp.IsSitePiece(nv))
                {
                    BossCamp.Prepare(__instance.gameObject);
                }
            }
            catch { }
        }

        // Gesperrte Altaere: Interaktion abweisen.
        private static bool AltarInteract(OfferingBowl __instance, Humanoid user, ref bool __result)
        {
            // Blocked altars report false from Interact and skip the game's code.
            if (!Sites.AltarBlocked(__instance, user)) return true;
            __result = false;
            return false;
        }

        private static bool AltarUse(OfferingBowl __instance, Humanoid user, ref bool __result)
        {
            // Unlike AltarInteract, the UseItem path reports true when blocked; both skip the
            // game's code.
            if (!Sites.AltarBlocked(__instance, user)) return true;
            // Als behandelt melden
            __result = true;
            return false;
        }

        // Grosse Karte im Anno-Modus auf die kleine zurueckstellen.
        private static void NoBigMapInAnno(Minimap __instance)
        {
            // Runs after every Minimap.Update, so the large map is switched back on the frame it
            // opens.
            if (AnnoMode.Active && __instance.m_mode == Minimap.MapMode.Large)
            {
                try { __instance.SetMapMode(Minimap.MapMode.Small); } catch { }
            }
        }

        private static void PlantAwake(Plant __instance)
        {
            // Each plant is tuned as it wakes; errors are ignored.
            try { Fields.Tune(__instance); } catch { }
        }

        private static void WorldInit(object[] __args)
        {
            // The World is read from the first argument; Flat.OnWorld runs only with a world,
            // while AnnoWorld.OnWorld also gets a null.
            World world = __args != null && __args.Length > 0 ? __args[0] as World : null;
            if (world != null) Flat.OnWorld(world.m_name);
            try { AnnoWorld.OnWorld(world); } catch (Exception e) { Plugin.Warn("AnnoWorld: " + e.Message); }
            try { AnnoLook.Tick(); } catch { }
        }

        private static void FlatHeight(ref float __result)
        {
            // Every float GetBiomeHeight overload passes its result through Flat.Apply.
            __result = Flat.Apply(__result);
        }

        private static void SceneAwake(ZNetScene __instance)
        {
            // Registers with the scene once ZNetScene.Awake has finished.
            Vikings.Register(__instance);
        }

        private static bool EnemyHudLate(EnemyHud __instance)
        {
            // Without a HUD root the game method runs unchanged.
            GameObject hudRoot = __instance.m_hudRoot;
            if (hudRoot == null) return true;
            if (AnnoMode.Active)
            {
                // In Anno mode the root is hidden and LateUpdate is skipped; outside it the root
                // is switched back on every frame it is inactive.
                if (hudRoot.activeSelf) hudRoot.SetActive(false);
                return false;
            }
            if (!hudRoot.activeSelf) hudRoot.SetActive(true);
            return true;
        }


        private static void TreeAwake(TreeBase __instance)
        {
            // Trees, both rock types and destructibles each attach the scaler with their own
            // preset.
            AnnoScaler.Attach(__instance, AnnoScaler.Tree);
        }

        private static void Rock5Awake(MineRock5 __instance)
        {
            AnnoScaler.Attach(__instance, AnnoScaler.Rock);
        }

        private static void RockAwake(MineRock __instance)
        {
            AnnoScaler.Attach(__instance, AnnoScaler.Rock);
        }

        private static void DestructibleAwake(Destructible __instance)
        {
            AnnoScaler.Attach(__instance, AnnoScaler.Bush);
        }

        private static void PieceAwake(Piece __instance)
        {
            var go = __instance.gameObject;
            // Building and road components are tried on every piece, before the ZDO checks below.
            AnnoBuilding.TryAttach(go);
            RoadTile.Attach(go);
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    int g = nv.GetZDO().GetInt("anno_grp", 0);
                    // Terrain paint is stripped only from group or road pieces.
                    if (g != 0 || nv.GetZDO().GetBool("anno_road", false))
                    {
                        TerrainTools.StripPaint(go); // Gelaendefarbe entfernen
                    }
                }
            }
            catch { }
        }

        // Eigene KI fuer Siedler, Kundschafter und Soldaten
        private static bool SettlerAIBool(MonsterAI __instance, object[] __args, ref bool __result)
        {
            // Returns false, which skips the game's UpdateAI with __result true, whenever OwnAI
            // handled the unit; __args[0] is the delta time.
            if (!OwnAI(__instance, (float)__args[0])) return true;
            __result = true;
            return false;
        }

        private static bool SettlerAIVoid(MonsterAI __instance, object[] __args)
        {
            // Skips the game's UpdateAI when OwnAI reports the unit handled.
            return !OwnAI(__instance, (float)__args[0]);
        }

        private static bool OwnAI(MonsterAI ai, float dt)
        {
            // Foreign units and idlers count as handled without any tick, so the game's AI never
            // moves them.
            if (ai.GetComponent<ForeignUnit>() != null) return true;
            if (ai.GetComponent<Idler>() != null) return true;
            var thief = ai.GetComponent<Thief>();
            // Checks go in order thief, settler, scout, and the first component found is ticked.
            if (thief != null) { thief.Tick(ai, dt); return true; }
            var s = ai.GetComponent<Settler>();
            if (s != null) { s.Tick(dt); return true; }
            var sc = ai.GetComponent<Scout>();
            if (sc != null) { sc.Tick(dt); return true; }
            var sol = ai.GetComponent<Soldier>();
            // Archer soldiers skip the game's AI here without being ticked.
            if (sol != null && sol.Archer) return true;
            bool r;
            if (sol != null)
            {
                // Other soldiers let Expeditions decide; if it throws, the game's AI runs.
                try { r = Expeditions.Control(sol, dt); }
                catch { r = false; }
            }
            else return false;
            return r;
        }
    }
}
