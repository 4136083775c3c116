// Plain stand-in for the game's start: boots, loads the plug-in, hosts, joins and ends a world (stub-only).
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StandInGame
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static string s_dir;
    static GameObject s_plugin, s_main, s_player, s_gui;

    public static void Boot(string dir)
    {
        s_dir = Path.GetFullPath(dir);
        Paths.GameRootPath = s_dir;
        Paths.ConfigPath = Path.Combine(s_dir, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
    }

    public static T LoadPlugin<T>() where T : BaseUnityPlugin
    {
        var plugin = Chainloader.Load<T>();
        s_plugin = plugin.gameObject;
        EngineLoop.Step();
        return plugin;
    }

    // The port the hosted world listens on, once it does.
    public static int Port { get; private set; }

    // One process hosts the world with its local player (none on a dedicated server); the map starts
    // small. A port (0: any free one) opens it to others, on the loopback address unless told otherwise.
    public static void HostWorld(string world, string playerName, int port = -1, IPAddress address = null)
    {
        string[] saved = Read("worlds", world);
        long uid = saved.Length > 0 ? long.Parse(saved[0], Inv) : NewId();
        double time = saved.Length > 1 ? double.Parse(saved[1], Inv) : 0;
        ZNet.World = new World(world, uid);
        Write("worlds", world, uid.ToString(Inv), time.ToString("R", Inv));
        var znet = Begin(false, playerName);
        znet.m_netTime = time;
        if (port >= 0) System.Console.WriteLine("Listening on port " + (Port = znet.Listen(address ?? IPAddress.Loopback, port)));
    }

    // Joins the world hosted at address:port; its name, uid and clock come with the server's answer.
    public static void JoinWorld(string address, int port, string playerName, string platformId)
    {
        var socket = new ZSocket(new TcpClient(address, port));
        Begin(true, playerName).Connect(socket, platformId);
    }

    static ZNet Begin(bool joining, string playerName)
    {
        s_main = new GameObject("_GameMain");
        ZNet.s_joining = joining;
        var znet = s_main.AddComponent<ZNet>();
        s_main.AddComponent<EnvMan>();
        s_main.AddComponent<Chat>();
        s_main.AddComponent<Console>();
        if (playerName == null) return znet;

        string[] id = Read("players", playerName);
        s_player = new GameObject("Player");
        var player = s_player.AddComponent<Player>();
        player.m_playerName = playerName;
        player.m_playerID = id.Length > 0 ? long.Parse(id[0], Inv) : NewId();
        Write("players", playerName, player.m_playerID.ToString(Inv));
        Player.m_localPlayer = player;

        s_gui = BuildMap();
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        return znet;
    }

    // Inside a frame (the server gone) the destroys run at that frame's end.
    public static void EndWorld(bool step = true)
    {
        var znet = ZNet.instance;
        if (znet == null) return;
        znet.Shutdown();
        if (znet.IsServer()) Write("worlds", ZNet.World.m_name, ZNet.World.m_uid.ToString(Inv), znet.m_netTime.ToString("R", Inv));
        Object.Destroy(s_gui);
        Object.Destroy(s_player);
        Object.Destroy(s_main);
        if (step) EngineLoop.Step();
        ZNet.World = null;
    }

    public static void Quit()
    {
        EndWorld();
        if (s_plugin != null) Object.Destroy(s_plugin);
        s_plugin = null;
        EngineLoop.Step();
    }

    public static void SkipTime(double seconds)
    {
        if (ZNet.instance != null) ZNet.instance.m_netTime += seconds;
    }

    // Stub-only, for tests: drops every object and the game's statics.
    public static void Reset()
    {
        ZNet.instance?.Close();
        EngineLoop.Reset();
        Application.isBatchMode = ZNet.s_joining = false;
        ZNet.instance = null;
        ZNet.World = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        Player.m_localPlayer = null;
        Player.LastMessage = null;
        Minimap.instance = null;
        EnvMan.instance = null;
        Chat.instance = null;
        Console.instance = null;
        Terminal.commands.Clear();
        ZInput.Reset();
        s_plugin = s_main = s_player = s_gui = null;
    }

    static long NewId() => System.Random.Shared.NextInt64(1, long.MaxValue);
    static string FileOf(string folder, string name) => Path.Combine(s_dir ?? Paths.GameRootPath, folder, name + ".txt");
    static string[] Read(string folder, string name) => File.Exists(FileOf(folder, name)) ? File.ReadAllLines(FileOf(folder, name)) : new string[0];

    static void Write(string folder, string name, params string[] lines)
    {
        Directory.CreateDirectory(Path.Combine(s_dir ?? Paths.GameRootPath, folder));
        File.WriteAllLines(FileOf(folder, name), lines);
    }

    // A node anchored at one point of its parent (pivot there too).
    static RectTransform Node(Transform parent, string name, float ax, float ay, float x, float y, float w, float h)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    static RectTransform Stretch(Transform parent, string name)
    {
        var rt = Node(parent, name, 0, 0, 0, 0, 0, 0);
        rt.anchorMax = Vector2.one;
        return rt;
    }

    static T Add<T>(RectTransform rt) where T : Component => rt.gameObject.AddComponent<T>();

    // The map's GUI: the large root (full screen map and its controls) and the small root.
    static GameObject BuildMap()
    {
        var gui = new GameObject("GUI", typeof(RectTransform));
        var mm = gui.AddComponent<Minimap>();

        var large = Stretch(gui.transform, "large");
        mm.m_largeRoot = large.gameObject;
        var map = Stretch(large, "map");
        mm.m_mapImageLarge = Add<RawImage>(map);
        mm.m_mapImageLarge.uvRect = new Rect(0.45f, 0.471875f, 0.1f, 0.05625f);
        Add<UIInputHandler>(map);

        mm.m_biomeNameLarge = Add<TextMeshProUGUI>(Node(large, "BiomeName", 0.5f, 1, 0, -20, 400, 50));
        var panel = Node(large, "SelectedIconPanel", 0.5f, 0, 0, 16, 340, 84);
        var frameImage = Add<Image>(panel);
        frameImage.sprite = new Sprite();
        frameImage.type = Image.Type.Sliced;
        var icons = Node(panel, "SelectedIcons", 0.5f, 0.5f, 0, 0, 300, 60);
        mm.m_selectedIcon0 = Add<Image>(Node(icons, "Icon0", 0, 0.5f, 10, 0, 60, 60));
        mm.m_selectedIconBoss = Add<Image>(Node(icons, "IconBoss", 0, 0.5f, 85, 0, 60, 60));
        mm.m_selectedIconDeath = Add<Image>(Node(icons, "IconDeath", 0, 0.5f, 160, 0, 60, 60));
        mm.m_selectedIconPing = Add<Image>(Node(icons, "IconPing", 0, 0.5f, 235, 0, 60, 60));
        mm.m_publicPosition = Add<Image>(Node(large, "PublicPosition", 0.5f, 0, -290, 40, 200, 32));
        mm.m_sharedMapHint = Node(large, "SharedMapHint", 0.5f, 0, 0, 110, 360, 30).gameObject;
        mm.m_hints.Add(Node(large, "KeyboardHints", 1, 0, -20, 20, 320, 140).gameObject);
        var pad = Node(large, "GamepadHints", 1, 0, -20, 20, 320, 140).gameObject;
        pad.SetActive(false);
        mm.m_hints.Add(pad);

        var small = Stretch(gui.transform, "small");
        mm.m_smallRoot = small.gameObject;
        mm.m_mapImageSmall = Add<RawImage>(Node(small, "map", 1, 1, -20, -20, 256, 256));
        mm.m_mapImageSmall.uvRect = new Rect(0.495f, 0.495f, 0.01f, 0.01f);
        return gui;
    }
}
