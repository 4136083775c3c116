/*
 * Runs the plug-in end to end inside a game fixture. Scripted keyboard, mouse, map, config and
 * console input goes through Do. The tests check the client's view of the lines, the panel's
 * buttons and text, the config file and the saved server file. Draw wraps a press, a middle move,
 * an end move and a release inside the draw key. Click finds a panel button's screen point by
 * name.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    // The jobs on one machine, through the plug-in as the example starts it.
    public class StartTests : GameFixture
    {
        /// <summary>
        /// The file the plug-in writes its settings to under the fixture's directory. Tests read it
        /// and seed it directly.
        /// </summary>
        string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "com.garletor.peldebex.rista.cfg");
        int Lines => ClientState.View.Count;

        /// <summary>
        /// The middle move adds a sample between press and release. The button argument picks left
        /// to draw or right to rub out.
        /// </summary>
        void Draw(int x0, int y0, int x1, int y1, string button = "left") =>
            Do("key down LeftAlt", "mouse down " + button + " " + x0 + " " + y0, "mouse move " + (x0 + x1) / 2 + " " + (y0 + y1) / 2,
               "mouse move " + x1 + " " + y1, "mouse up " + button, "key up LeftAlt");

        void Click(string button)
        {
            // PanelPoint maps a panel button name to its screen position, so the click lands on
            // that button.
            Vector2 p = RistaControl.PanelPoint(button);
            Do("click " + p.x + " " + p.y);
        }

        [Fact]
        public void StartLogsTheDrawKeyAndWritesEverySetting()
        {
            Start();
            Assert.Contains("PeldeBex Rista 0.1.0 loaded, draw key LeftAlt.", Out.ToString());
            // Every setting must be written on first start, each on its own line as "Key = ".
            foreach (string key in new[] { "Enabled", "DebugLogging", "DrawKey", "ToggleKey", "Shown", "ShowOthers", "ShowOnMinimap", "Color", "Thick", "FadeAfterDays" })
                Assert.Contains("\n" + key + " = ", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void DisabledInConfigRegistersNoCommand()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Written before Start, so the plug-in reads Enabled = false on load. It then logs
            // that it is disabled and never registers the rista console command.
            File.WriteAllText(ConfigFile, "[General]\nEnabled = false\n");
            Start();
            Do("console rista list");
            Assert.Contains("Disabled in config.", Out.ToString());
            Assert.Contains("Unknown command rista", Out.ToString());
        }

        [Fact]
        public void ADragWithTheDrawKeyDrawsInThePanelsColourAndIsSaved()
        {
            Start("--world", "Alpha");
            Do("map large");
            // Colour3 and Width set colour 3 and width 1, which the stroke then carries.
            Click("Colour3");
            Click("Width");
            Draw(900, 500, 1100, 600);

            Stroke line = ClientState.View.Snapshot().Single();
            Assert.Equal(3, line.Color);
            Assert.Equal(1, line.Width);
            Assert.True(RistaControl.LargeIsShowing(line.Id));
            Assert.Contains("counts: 1 line, 1 yours", Example.Session.Describe());
            // The server file is saved after a delay. It is not there after 1 second but is there
            // after 3 seconds in all.
            Do("wait 1");
            Assert.False(File.Exists(RistaControl.ServerFile));
            Do("wait 2");
            Assert.True(File.Exists(RistaControl.ServerFile));

            // One point sends nothing; only a press without the draw key reaches the map.
            int sent = RistaControl.LastSentToken;
            Do("key down LeftAlt", "mouse down left 700 700", "mouse up left", "key up LeftAlt");
            Assert.Equal(sent, RistaControl.LastSentToken);
            // The large map's input handler counts presses and clicks. Neither rises while the
            // draw key is held, and a plain click afterwards reaches it once.
            var map = Minimap.instance.m_mapImageLarge.GetComponent<UIInputHandler>();
            Assert.Equal((0, 0), (map.m_presses, map.m_clicks));
            Do("click 700 700");
            Assert.Equal((1, 1), (map.m_presses, map.m_clicks));
            Assert.Equal(1, Lines);
        }

        [Fact]
        public void LeavingTheLargeMapMidStrokeSendsTheStroke()
        {
            Start();
            // Switching to the small map while the button is still down ends the stroke and sends
            // it, with no mouse up.
            Do("map large", "key down LeftAlt", "mouse down left 900 500", "mouse move 1000 550", "mouse move 1100 600", "map small");
            Assert.Equal(1, Lines);
        }

        [Fact]
        public void ARightDragRubsOutOwnLines()
        {
            Start();
            Do("map large");
            Draw(900, 500, 1100, 600);
            // A right drag along the same path erases the line just drawn.
            Draw(900, 500, 1100, 600, "right");
            Assert.Equal(0, Lines);

            // The other button's press during a gesture is taken with its click.
            Draw(900, 500, 1100, 600);
            // Both nestings of the two buttons are tried, left inside right and right inside left.
            // The map handler must see no press or click from either.
            Do("key down LeftAlt", "mouse down right 700 700", "mouse down left 700 700", "mouse up left", "mouse up right",
               "mouse down left 700 700", "mouse down right 700 700", "mouse up right", "mouse up left", "key up LeftAlt");
            var map = Minimap.instance.m_mapImageLarge.GetComponent<UIInputHandler>();
            Assert.Equal((0, 0), (map.m_presses, map.m_clicks));

            // Once drawing has failed on frame after frame it is off, and rubs out nothing.
            new HarmonyLib.Harmony("tests").Patch(typeof(MapLayer).GetMethod(nameof(MapLayer.Tick)),
                new HarmonyLib.HarmonyMethod(typeof(StartTests).GetMethod(nameof(Fail))));
            Do("wait 0.2");
            Draw(900, 500, 1100, 600, "right");
            Assert.Equal(1, Lines);
        }

        /// <summary>
        /// Typed as returning bool so Harmony accepts it as a prefix. It throws before it could
        /// return.
        /// </summary>
        public static bool Fail() => throw new System.InvalidOperationException("The map changed.");

        [Fact]
        public void ThePanelsButtons()
        {
            Start();
            Do("map large");
            // Describe lists every panel widget, and the one line naming Undo must be marked as
            // not pressable while nothing has been drawn.
            Assert.Contains("button Undo \"Undo\"", Example.Session.Describe().Split('\n').Single(l => l.Contains("(can't be pressed)") && l.Contains("Undo")));
            Draw(900, 500, 1100, 600);
            Draw(900, 300, 1100, 400);
            // Undo removes only the newer of the two lines, and ClearMine then takes the other.
            Click("Undo");
            Assert.Equal(1, Lines);
            Click("ClearMine");
            Assert.Equal(0, Lines);

            Click("Toggle");
            Assert.False(RistaControl.Shown);
            Assert.Contains("\"Show all\"", Example.Session.Describe());
            Click("Toggle");

            Draw(900, 500, 1100, 600);
            // ClearAll needs a second click to confirm. After the 3.5-second wait the first click
            // has lapsed, so the next click only asks again. The third click, inside the window,
            // clears everyone's lines.
            Click("ClearAll");
            Do("wait 3.5");
            Click("ClearAll");
            Assert.Equal(1, Lines);
            Assert.Contains("Click again to clear everyone's lines", Example.Session.Describe());
            Click("ClearAll");
            Assert.Equal(0, Lines);
        }

        [Fact]
        public void TheToggleKeyHidesEveryDrawingAndIsKept()
        {
            Start();
            Do("map large");
            Draw(900, 500, 1100, 600);
            // Equals is the toggle key here. Each press flips the large layer and at once saves
            // the new Shown value to the config file.
            Do("press Equals");
            Assert.False(RistaControl.LargeLayerVisible);
            Assert.Contains("\nShown = false", File.ReadAllText(ConfigFile));
            Do("press Equals");
            Assert.True(RistaControl.LargeLayerVisible);
            Assert.Contains("\nShown = true", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void TheMinimapAndOtherAuthorsFollowTheirSettings()
        {
            Start();
            Do("map large");
            Draw(900, 500, 1100, 600);
            // Adds one line by owner 777 named Zed, so two authors have a line each.
            RistaControl.TestAddAs(777, "Zed", 1, new Vector3(10, 0, 10));
            Do("map small");
            // The minimap layer stays hidden until ShowOnMinimap is turned on, and then it shows
            // both lines. With ShowOthers off, only the user's own line is shown, on both maps.
            Assert.False(RistaControl.SmallLayerVisible);
            Do("config Drawings ShowOnMinimap true");
            Assert.Equal(2, RistaControl.SmallShown);
            Do("config Drawings ShowOthers false");
            Assert.Equal(1, RistaControl.SmallShown);
            Do("map large");
            Assert.Equal(1, RistaControl.LargeShown);
        }

        [Fact]
        public void TheConsoleListsAndClears()
        {
            Start();
            // Two owners share the name Zed: 11 with two lines and 12 with one. Yan and Xia have
            // one each.
            RistaControl.TestAddAs(11, "Zed", 2, new Vector3(10, 0, 10));
            RistaControl.TestAddAs(12, "Zed", 1, new Vector3(50, 0, 10));
            RistaControl.TestAddAs(13, "Yan", 1, new Vector3(90, 0, 10));
            RistaControl.TestAddAs(14, "Xia", 1, new Vector3(90, 0, 90));
            // Clearing by the shared name Zed is refused, clearing by id 12 works, and "yan" still
            // matches Yan. Afterwards only owners 11 and 14 remain.
            Do("console rista list", "console rista", "console rista clear Nobody", "console rista clear Zed",
               "console rista clear 12", "console rista clear yan");
            string said = Out.ToString();
            Assert.Contains("Zed (id 11): 2 lines", said);
            Assert.Contains("Usage: rista list", said);
            Assert.Contains("Nobody called Nobody has drawn here.", said);
            Assert.Contains("More than one player is called Zed.", said);
            Assert.Equal(new long[] { 11, 14 }, ClientState.View.Owners().Select(o => o.Key).OrderBy(k => k));
            Do("console rista clear all");
            Assert.Equal(0, Lines);
        }

        [Fact]
        public void DrawingsAreKeptWithTheWorldAndADamagedFileIsMovedAside()
        {
            Start("--world", "Alpha");
            Do("map large");
            Draw(900, 500, 1100, 600);
            // Quitting saves the world's drawings, and restarting the same world loads the line
            // back.
            Do("quit");
            Restart("--world", "Alpha");
            Assert.Equal(1, Lines);

            // The next load reports the file damaged, starts with no lines, and moves it aside.
            // The moved file is the folder's only file and keeps its content unchanged.
            File.WriteAllText(RistaControl.ServerFile, "not a drawings file");
            Do("quit");
            Restart("--world", "Alpha");
            Assert.Equal(0, Lines);
            Assert.Contains("is damaged", Out.ToString());
            string moved = Directory.GetFiles(Path.GetDirectoryName(RistaControl.ServerFile)).Single();
            Assert.Equal("not a drawings file", File.ReadAllText(moved));
            Assert.Contains("It was moved to " + moved, Out.ToString());
        }

        [Fact]
        public void LinesFadeAfterTheSetNumberOfDays()
        {
            Start();
            // Each skip and wait moves game time on. The line is still there after the first and
            // faded after the second, under the 2-day setting.
            Do("config Drawings FadeAfterDays 2", "map large");
            Draw(900, 500, 1100, 600);
            Do("skip 1800", "wait 11");
            Assert.Equal(1, Lines);
            Do("skip 1800", "wait 11");
            Assert.Equal(0, Lines);
        }

        [Fact]
        public void ThePublicCallsGiveWhatTheMouseGives()
        {
            Start();
            Do("map large");
            // RequestStroke takes world positions with colour 2 and width 1. ListStrokes gives
            // each stroke as space-separated fields starting with id, owner, colour and width.
            Assert.True(RistaControl.RequestStroke(new[] { new Vector3(10, 0, 10), new Vector3(40, 0, 30) }, 2, 1));
            string[] listed = RistaControl.ListStrokes();
            long id = long.Parse(listed.Single().Split(' ')[0]);
            Assert.Equal(id + " " + RistaControl.Me + " 2 1 2 0", listed[0]);
            // Index 5 on a two-point line gives its last point.
            Assert.Equal(new Vector3(40, 0, 30), RistaControl.PointOf(id, 5));
            Assert.Equal(2, RistaControl.PointCount(id));
            // The segment from (10,10) to (40,30) has its midpoint at (25,20), so a radius of 5
            // there catches it. The call returns the count removed.
            Assert.Equal(1, RistaControl.EraseNear(new Vector3(25, 0, 20), 5));
            Assert.Equal(0, Lines);

            RistaControl.RequestStroke(new[] { new Vector3(10, 0, 10), new Vector3(40, 0, 30) }, 0, 0);
            // EraseIds removes the user's newest line by id and returns how many were removed.
            Assert.Equal(1, RistaControl.EraseIds(new[] { ClientState.View.LastOf(RistaControl.Me).Id }));
            // TestAddAs returns how many lines it added.
            Assert.Equal(3, RistaControl.TestAddAs(5, "Zed", 3, Vector3.zero));
            // FlushNow writes the server file at once rather than after the delay.
            RistaControl.FlushNow();
            Assert.True(File.Exists(RistaControl.ServerFile));
            // PanelClick returns whether the click did anything. Width turns the thick setting on,
            // while Undo does nothing because the user has no lines left.
            Assert.True(RistaControl.PanelClick("Width"));
            Assert.True(RistaControl.Thick);
            Assert.False(RistaControl.PanelClick("Undo"));
        }
    }
}
