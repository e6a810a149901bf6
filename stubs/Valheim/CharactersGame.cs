// Stand-in of the game's session and screen objects: Game (profile, spawning the local player, logout and quit, which save the world),
// GameCamera, Hud, EnemyHud, MessageHud, Minimap, Chat, Console, TextInput, FejdStartup (the new-world
// dialog), EffectList and TimedDestruction. Nothing is drawn: each keeps the state the screen would show.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile("Viking");
    public Vector3 m_spawnPoint;
    public float m_respawnTime = 10f;
    bool m_spawned, m_shuttingDown;
    float m_deadTimer;

    /// <summary>Also makes the game's other singletons that the host has not made.</summary>
    void Awake()
    {
        instance = this;
        if (Pathfinding.instance == null) gameObject.AddComponent<Pathfinding>();
        if (ObjectDB.instance == null) gameObject.AddComponent<ObjectDB>();
        if (MessageHud.instance == null) gameObject.AddComponent<MessageHud>();
        if (Hud.instance == null) gameObject.AddComponent<Hud>();
        if (EnemyHud.instance == null) gameObject.AddComponent<EnemyHud>();
        if (Minimap.instance == null) gameObject.AddComponent<Minimap>();
        if (Chat.instance == null) gameObject.AddComponent<Chat>();
        if (Console.instance == null) gameObject.AddComponent<Console>();
        if (TextInput.instance == null) gameObject.AddComponent<TextInput>();
        if (GameCamera.instance == null) new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<GameCamera>();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>The local player from the "Player" prefab, on the ground at point (where it respawns after death).</summary>
    public Player SpawnPlayer(Vector3 point)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) return null;
        if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(point);
        var player = Instantiate(prefab, point, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_spawnPoint = point;
        m_spawned = true;
        m_deadTimer = 0f;
        return player;
    }

    void Update()
    {
        if (!m_spawned || m_shuttingDown || Player.m_localPlayer != null) return;
        m_deadTimer += Time.deltaTime;
        if (m_deadTimer >= m_respawnTime) SpawnPlayer(m_spawnPoint);
    }



    /// <summary>Leaves the world: the session ends, the player's body goes, the server saves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout() => Shutdown();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_shuttingDown = true;
        var p = Player.m_localPlayer;
        Player.m_localPlayer = null;
        if (p != null) ZNetScene.instance.Destroy(p.gameObject);
        if (ZNet.instance != null) ZNet.instance.SaveWorld();
    }

    /// <summary>Quitting the game leaves the world first.</summary>
    void OnApplicationQuit()
    {
        if (!m_shuttingDown) Shutdown();
    }

    /// <summary>Asks the world where a location is; RPC_DiscoverLocationResponse answers.</summary>
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon(name, out Vector3 pos))
            RPC_DiscoverLocationResponse(ZDOMan.GetSessionID(), pinName, pinType, pos, showMap);
    }

    /// <summary>The location goes on the map as a pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool showMap)
    {
        if (Minimap.instance != null) Minimap.instance.DiscoverLocation(pos, pinType, pinName, showMap);
    }
}

/// <summary>The game's camera: behind and above the local player.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_height = 2.2f;

    void Awake()
    {
        instance = this;
        if (GetComponent<Camera>() == null) gameObject.AddComponent<Camera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        var p = Player.m_localPlayer;
        if (p != null)
        {
            Vector3 head = p.transform.position + Vector3.up * 1.6f, back = p.transform.forward;
            back.y = 0f;
            back = back.sqrMagnitude > 1e-4f ? back.normalized : Vector3.forward;
            transform.position = p.transform.position - back * m_distance + Vector3.up * m_height;
            transform.rotation = Quaternion.LookRotation(head - transform.position);
        }
        UpdateMouseCapture();
    }

    /// <summary>In play the cursor is locked; with a text box, the big map or no player it is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer != null && !Console.IsVisible() && !TextInput.IsVisible()
            && !(Chat.instance != null && Chat.instance.HasFocus())
            && (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large);
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }
}

/// <summary>The player's HUD, under its root object.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    GameObject m_rootObject;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.SetParent(transform, false);
    }
}

/// <summary>Health bars over the hurt or alerted creatures near the player.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public float m_maxShowDistance = 30f;
    public readonly List<Character> m_shown = new List<Character>();

    void Awake()
    {
        instance = this;
        m_hudRoot = new GameObject("EnemyHudRoot");
        m_hudRoot.transform.SetParent(transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        m_shown.Clear();
        var p = Player.m_localPlayer;
        if (p == null || !m_hudRoot.activeSelf) return;
        foreach (var c in Character.GetAllCharacters())
            if (c != p && !c.IsDead() && Vector3.Distance(c.transform.position, p.transform.position) <= m_maxShowDistance
                && (c.GetHealthPercentage() < 1f || (c.GetBaseAI() != null && c.GetBaseAI().IsAlerted())))
                m_shown.Add(c);
    }
}

/// <summary>Messages on screen, each for m_showTime seconds.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class Msg
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public float m_until;
    }

    public static MessageHud instance;
    public float m_showTime = 4f;
    public readonly List<Msg> m_messages = new List<Msg>();

    void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        m_messages.Add(new Msg { m_type = type, m_text = text, m_amount = amount, m_until = Time.time + m_showTime });

    void Update() => m_messages.RemoveAll(m => m.m_until < Time.time);
}

/// <summary>The map: small in a corner or large over the screen (M toggles), with pins.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public int m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new List<PinData>();

    void Awake() => instance = this;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var kb = Keyboard.current;
        var p = Player.m_localPlayer;
        bool typing = Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        if (kb != null && kb[Key.M].wasPressedThisFrame && p != null && !typing)
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public void DiscoverLocation(Vector3 pos, int type, string name, bool showMap)
    {
        if (!m_pins.Exists(p => p.m_type == type && Vector3.Distance(p.m_pos, pos) < 1f))
            m_pins.Add(new PinData { m_name = name, m_type = type, m_pos = pos });
        if (showMap) SetMapMode(MapMode.Large);
    }
}

/// <summary>The chat line: Enter opens it in play, Enter or Escape closes it.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;
    bool m_focus;

    void Awake() => instance = this;
    public bool HasFocus() => m_focus;

    void Update()
    {
        var kb = Keyboard.current;
        if (kb == null) return;
        if (m_focus) m_focus = !(kb[Key.Enter].wasPressedThisFrame || kb[Key.Escape].wasPressedThisFrame);
        else m_focus = kb[Key.Enter].wasPressedThisFrame && Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
    }
}

/// <summary>The developer console: F5 opens and closes it in play.</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    void Update()
    {
        var kb = Keyboard.current;
        if (kb == null || !kb[Key.F5].wasPressedThisFrame) return;
        if (m_visible) m_visible = false;
        else m_visible = Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
    }
}

/// <summary>The popup asking for a line of text (a sign's, a name); Escape cancels it.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic = "";
    bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(string topic)
    {
        m_topic = topic;
        m_visible = true;
    }

    void Update()
    {
        var kb = Keyboard.current;
        if (m_visible && kb != null && kb[Key.Escape].wasPressedThisFrame) m_visible = false;
    }
}

/// <summary>The start menu; here its new-world dialog.</summary>
public class FejdStartup : MonoBehaviour
{
    /// <summary>A text box of the menu.</summary>
    public class TextField
    {
        public string text { get; set; } = "";
    }

    public static FejdStartup instance;
    public TextField m_newWorldName = new TextField();
    public readonly List<string> m_worlds = new List<string>();
    public string m_selectedWorld = "";

    void Awake() => instance = this;

    /// <summary>The dialog's OK: the typed world is added and selected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewWorldDone()
    {
        string name = (m_newWorldName.text ?? "").Trim();
        if (name.Length == 0) return;
        if (!m_worlds.Contains(name)) m_worlds.Add(name);
        m_selectedWorld = name;
    }
}

/// <summary>Effects made together (dust, sparks): each a prefab instantiated at the spot.</summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            var go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>Destroys its object after m_timeout seconds.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    float m_timer;

    void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout) Destroy(gameObject);
    }
}
