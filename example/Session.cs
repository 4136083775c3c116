/*
 * Drives a game session from typed text. Start reads the command-line options, boots the game in a
 * folder, loads the Plugin, then either joins a host:port or hosts a world, and runs one frame. Do
 * splits a line into words and turns the first word into a key, mouse, console, config or time
 * action, then runs one more frame so the game reacts. Step advances the engine by a fixed frame
 * and, in real time, sleeps that long. Describe reads the large map, the plugin's two map layers
 * and its panel back as text, with numbers rounded to whole values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PeldeBex.Rista;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    // The host's part, done with the stand-ins: start the game, load the plug-in, host a world, and
    // turn typed actions into the player's keys, mouse and console. No logic of the plug-in is here.
    public sealed class Session
    {
        public const float Frame = 1f / 60f;

        // The start command runs frames at the game's pace; the tests step them as fast as they can.
        public bool RealTime;
        public bool Ended { get; private set; }
        public Plugin Plugin { get; private set; }

        public static Session Start(string[] args, bool realTime)
        {
            // Arg gives null for an option that is absent, so ?? supplies the defaults;
            // --dedicated also carries the port, so a dedicated server always hosts.
            string dir = Arg(args, "--dir") ?? Directory.GetCurrentDirectory(), name = Arg(args, "--name") ?? "Player";
            string join = Arg(args, "--join"), dedicated = Arg(args, "--dedicated"), host = dedicated ?? Arg(args, "--host");
            var session = new Session { RealTime = realTime };
            StandInGame.Boot(Path.GetFullPath(dir));
            // A dedicated server has no player and no graphics.
            Application.isBatchMode = dedicated != null;
            session.Plugin = StandInGame.LoadPlugin<Plugin>();
            if (join != null)
            {
                // The port follows the last colon, so "host:2456" joins "host" on port 2456.
                int colon = join.LastIndexOf(':');
                StandInGame.JoinWorld(join.Substring(0, colon), int.Parse(join.Substring(colon + 1)), name, Arg(args, "--id") ?? "");
            }
            else StandInGame.HostWorld(Arg(args, "--world") ?? "Rista", dedicated != null ? null : name, host != null ? int.Parse(host) : -1);
            session.Step();
            return session;
        }

        static string Arg(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            // An option given last with no value after it counts as absent, so ["--host"] yields
            // null.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        public void Step()
        {
            EngineLoop.Step(Frame);
            // The sleep is the frame cast to whole milliseconds, 16.67 becoming 16.
            if (RealTime) Thread.Sleep((int)(Frame * 1000));
        }

        public void Wait(float seconds)
        {
            // Whole frames are run until the time is reached, so 0.5 s runs about 30 steps.
            for (float t = 0; t < seconds; t += Frame) Step();
        }

        /// <summary>One typed action, then one frame so that the game sees it.</summary>
        public void Do(string line)
        {
            // Words are split on spaces with empty ones dropped, so repeated spaces are harmless.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank line, or any line after quit, does nothing, not even a frame.
            if (w.Length == 0 || Ended) return;
            // The text after the first word keeps its inner spacing, which console commands need.
            string rest = w.Length > 1 ? line.Trim().Substring(w[0].Length).Trim() : "";
            switch (w[0])
            {
                case "map": Minimap.instance.SetMapMode(Enum.Parse<Minimap.MapMode>(w[1], true)); break;
                // "key down X" presses the key; any other second word releases it.
                case "key" when w[1] == "down": ZInput.KeyDown(Key(w[2])); break;
                case "key": ZInput.KeyUp(Key(w[2])); break;
                // The key is held across one frame so the game sees it down, and the frame at the
                // end sees it up.
                case "press": ZInput.KeyDown(Key(w[1])); Step(); ZInput.KeyUp(Key(w[1])); break;
                // The pointer moves first so the press lands there; its x and y are words 3 and 4.
                case "mouse" when w[1] == "down": ZInput.MouseMove(Point(w, 3)); ZInput.MouseDown(Button(w[2]), Point(w, 3)); break;
                case "mouse" when w[1] == "move": ZInput.MouseMove(Point(w, 2)); break;
                case "mouse": ZInput.MouseUp(Button(w[2])); break;
                case "click": ZInput.MouseMove(Point(w, 1)); ZInput.MouseDown(0, Point(w, 1)); Step(); ZInput.MouseUp(0); break;
                case "console": global::Console.instance.Run(rest); break;
                case "config": Plugin.Config.Set(w[1], w[2], w[3]); break;
                case "skip": StandInGame.SkipTime(Num(w[1])); break;
                case "wait": Wait(Num(w[1])); break;
                case "screen": System.Console.Write(Describe()); break;
                // Returns before the closing frame, since the game has quit.
                case "quit": StandInGame.Quit(); Ended = true; return;
                default: System.Console.WriteLine("Unknown action: " + line); break;
            }
            Step();
        }

        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
        /// <summary>
        /// Any button name other than "right" means the left button, 0.
        /// </summary>
        static int Button(string name) => name == "right" ? 1 : 0;
        /// <summary>
        /// Invariant culture makes "0.5" parse the same under every system locale.
        /// </summary>
        static float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        static Vector2 Point(string[] w, int at) => new Vector2(Num(w[at]), Num(w[at + 1]));

        // ---- what the screen shows, as text ------------------------------------------

        public static string Describe()
        {
            var o = new StringBuilder();
            Minimap mm = Minimap.instance;
            if (mm != null)
            {
                var map = (RectTransform)mm.m_mapImageLarge.transform;
                Rect r = ScreenRect(map);
                // The image's screen corners, turned into world points, give the span of x and z
                // the map shows.
                Vector3 a = mm.ScreenToWorldPoint(new Vector3(r.xMin, r.yMin)), b = mm.ScreenToWorldPoint(new Vector3(r.xMax, r.yMax));
                o.AppendLine("map " + mm.m_mode + ": image " + Show(r) + " shows world x " + F(a.x) + ".." + F(b.x) + ", z " + F(a.z) + ".." + F(b.z));
                Layer(o, "large", RistaControl.Large);
                Layer(o, "small", RistaControl.Small);
                Panel(o, mm);
            }
            o.AppendLine("message: " + (Player.LastMessage ?? ""));
            return o.ToString();
        }

        static void Layer(StringBuilder o, string name, MapLayer layer)
        {
            // A missing or hidden layer writes nothing at all.
            if (layer == null || !layer.Visible) return;
            var lines = ClientState.View.Snapshot().Where(s => layer.IsShowing(s.Id)).ToList();
            o.AppendLine(name + " layer: " + lines.Count + " lines");
            foreach (Stroke s in lines)
            {
                // Units become metres, then screen points; unit 10 is 5 m.
                Vector2 first = layer.ScreenOf(new Vector3(Rules.ToMetres(s.Xs[0]), 0, Rules.ToMetres(s.Zs[0])));
                Vector2 last = layer.ScreenOf(new Vector3(Rules.ToMetres(s.Xs[s.Count - 1]), 0, Rules.ToMetres(s.Zs[s.Count - 1])));
                o.AppendLine("  line " + s.Id + " colour " + s.Color + " width " + s.Width + " from " + P(first) + " to " + P(last));
            }
        }

        static void Panel(StringBuilder o, Minimap mm)
        {
            Transform panel = mm.m_largeRoot.transform.Find("Rista Panel");
            if (panel == null || !RistaControl.PanelVisible) return;
            o.AppendLine("panel " + Show(RistaControl.PanelRect));
            foreach (string part in new[] { "Note", "Counts", "Hint" })
                o.AppendLine("  " + part.ToLowerInvariant() + ": " + panel.Find(part).GetComponent<TextMeshProUGUI>().text);
            for (int i = 0; i < panel.childCount; i++)
            {
                Transform t = panel.GetChild(i);
                var button = t.GetComponent<Button>();
                // Only active children that carry a Button are listed; the label is optional.
                if (button == null || !t.gameObject.activeInHierarchy) continue;
                Transform label = t.Find("Label");
                o.AppendLine("  button " + t.name + (label != null ? " \"" + label.GetComponent<TextMeshProUGUI>().text + "\"" : "")
                    + " " + Show(ScreenRect((RectTransform)t)) + (button.interactable ? "" : " (can't be pressed)"));
            }
        }

        static Rect ScreenRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            // Unity returns corners as bottom-left, top-left, top-right, bottom-right, so corners
            // 0 and 2 are the minimum and maximum.
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        /// <summary>
        /// F0 rounds to whole numbers, so 12.6 prints as "13".
        /// </summary>
        static string F(float v) => v.ToString("F0", CultureInfo.InvariantCulture);
        static string P(Vector2 p) => F(p.x) + "," + F(p.y);
        /// <summary>
        /// The lower-left corner then the size, for example "10,20 300x200".
        /// </summary>
        static string Show(Rect r) => F(r.xMin) + "," + F(r.yMin) + " " + F(r.width) + "x" + F(r.height);
    }
}
