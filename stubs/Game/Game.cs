// Plain stand-in for the game's player, input, console and screens: only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public static string LastMessage;
    internal long m_playerID;
    internal string m_playerName = "";

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string text)
    {
        LastMessage = text;
        System.Console.WriteLine("Message: " + text);
    }

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

// Fed by the keys and the mouse that the start and the tests press.
public static class ZInput
{
    static readonly Dictionary<KeyCode, int> s_keys = new Dictionary<KeyCode, int>();
    static readonly HashSet<int> s_buttons = new HashSet<int>();

    public static Vector3 pointerPosition { get; private set; }

    // True in the first frame after the press.
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keys.TryGetValue(key, out var f) && f == Time.frameCount;
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_keys.ContainsKey(key);
    public static bool GetMouseButton(int button) => s_buttons.Contains(button);
    /// <summary>
    /// Gamepad always inactive and mouse always active here, where the game's versions follow the
    /// device last used.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsMouseActive() => true;

    public static void KeyDown(KeyCode key) { if (!s_keys.ContainsKey(key)) s_keys[key] = Time.frameCount + 1; }
    public static void KeyUp(KeyCode key) => s_keys.Remove(key);

    public static void MouseDown(int button, Vector2 screen)
    {
        pointerPosition = screen;
        s_buttons.Add(button);
        EventSystem.PointerDown((PointerEventData.InputButton)button, screen);
    }

    public static void MouseMove(Vector2 screen) => pointerPosition = screen;

    public static void MouseUp(int button)
    {
        s_buttons.Remove(button);
        EventSystem.PointerUp((PointerEventData.InputButton)button, pointerPosition);
    }

    public static void Reset()
    {
        s_keys.Clear();
        s_buttons.Clear();
        pointerPosition = Vector3.zero;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    internal static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public ConsoleEventArgs(string[] args, Terminal context) { Args = args; Context = context; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        readonly ConsoleEventFailable m_action;

        /// <summary>
        /// Every flag after the action is ignored in this stub, so cheat, admin, server-only and
        /// menu-only commands run for anyone, unlike the game's console, which checks them.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            Func<List<string>> optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool onlyInMenu = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        internal object Run(ConsoleEventArgs args) => m_action(args);
    }

    public void AddString(string text) => System.Console.WriteLine(text);

    // A typed line: split into words, the first names the command; a returned string is printed.
    protected void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0], out var cmd)) { AddString("Unknown command " + words[0]); return; }
        if (cmd.Run(new ConsoleEventArgs(words, this)) is string s) AddString(s);
    }
}

public class Console : Terminal
{
    public static Console instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Fixed false in this stub, as are the chat focus, text input and menu checks below; the
    /// game's report whether each is open.
    /// </summary>
    public static bool IsVisible() => false;

    // Stub-only: types a line into the console.
    public void Run(string line)
    {
        AddString("> " + line);
        TryRunCommand(line);
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    public static bool IsActive() => false;
}
