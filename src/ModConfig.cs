/*
 * Declares the mod's settings and the fixed names both ends of the connection use. ModConfig binds
 * each local setting to the BepInEx ConfigFile under a section and key, with a default and a
 * description. The fade age alone is bound through the SyncedConfig passed in instead. Names keeps
 * the message names and Harmony groups as constants, and All expands each through the given
 * ModInfo so every full name can be listed at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using PeldeBex.Core;

namespace PeldeBex.Rista
{
    /// <summary>
    /// Every setting, in one place.
    /// </summary>
    internal sealed class ModConfig
    {
        /// <summary>
        /// The top of FadeAfterDays' accepted range; the bottom is 0.
        /// </summary>
        public const int MaxFadeDays = 10000;

        /// <summary>
        /// Enabled and DebugLogging sit under "General"; the key and drawing entries follow under
        /// "Keys" and "Drawings".
        /// </summary>
        public ConfigEntry<bool>      Enabled;
        public ConfigEntry<bool>      DebugLogging;

        public ConfigEntry<KeyCode>   DrawKey;
        public ConfigEntry<KeyCode>   ToggleKey;

        // Whether drawings show, saved so the choice is kept between games.
        public ConfigEntry<bool>      Shown;
        public ConfigEntry<bool>      ShowOthers;             // other players' drawings at all
        public ConfigEntry<bool>      ShowOnMinimap;

        // The pen colour and the line thickness.
        public ConfigEntry<int>       Color;
        public ConfigEntry<bool>      Thick;

        /// <summary>
        /// A SyncedEntry rather than a ConfigEntry. ClientState.Tick reads its Value and fades
        /// private lines only when it is above 0, so the default 0 means no fading.
        /// </summary>
        public SyncedEntry<int> FadeAfterDays;

        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            Enabled        = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no network messages: nothing is drawn or sent. Needs a restart.");
            DebugLogging   = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log. For finding problems; leave off in play.");

            DrawKey        = file.Bind("Keys", "DrawKey", KeyCode.LeftAlt,
                "Hold on the large map: drag with the left mouse button to draw, with the right to rub out your own lines. " +
                "Set to None to turn drawing off; drawings still show and the mouse is never taken.");
            ToggleKey      = file.Bind("Keys", "ToggleKey", KeyCode.Equals,
                "Press with the large map open to hide or show every drawing on both maps. Set to None to use only the panel's button.");

            Shown          = file.Bind("Drawings", "Shown", true,
                "Whether drawings show at all. The hide button and the toggle key change this, so the choice is kept between games. Hidden drawings are kept, not deleted.");
            ShowOthers     = file.Bind("Drawings", "ShowOthers", true,
                "Show what other players drew. When false only your own lines show.");
            ShowOnMinimap  = file.Bind("Drawings", "ShowOnMinimap", false,
                "Show drawings on the small map in the corner too. Off keeps the small map clean.");

            // The 0 to 5 range matches MapLayer.ColorOf, which clamps to the same bounds before
            // indexing Palette.Rgb. A value of 7 that got past the range would still be drawn as
            // 5.
            Color          = file.Bind("Drawings", "Color", 0, new ConfigDescription(
                "The colour you draw with: 0 red, 1 amber, 2 white, 3 green, 4 blue, 5 black. The panel's swatches set this.",
                new AcceptableValueRange<int>(0, 5)));
            Thick          = file.Bind("Drawings", "Thick", false,
                "Draw thick lines instead of thin ones. The panel's width button sets this.");

            // Unlike the entries above, this one passes its description string and range as
            // separate arguments to the synced binder.
            FadeAfterDays  = synced.Bind("Drawings", "FadeAfterDays", 0,
                "Lines older than this many in-game days are removed. 0 keeps them for good. The server decides, and only the server removes them; " +
                "on a server without Rista your own value applies to your private lines.",
                new AcceptableValueRange<int>(0, MaxFadeDays));
        }
    }

    /// <summary>Every name sent over the network, and every ID Harmony uses, so the two ends cannot
    /// disagree about what something is called.</summary>
    internal static class Names
    {
        /// <summary>
        /// Short forms. ClientState passes these straight to Net.TrySendToServer, while All passes
        /// each through mod.RpcName.
        /// </summary>
        public const string AddRpc     = "Add";
        public const string EraseRpc   = "Erase";
        public const string ClearRpc   = "Clear";
        public const string StrokesRpc = "Strokes";
        public const string RemovedRpc = "Removed";
        public const string RefusedRpc = "Refused";

        public const string NetworkGroup = "shared drawings";
        public const string MapGroup     = "drawing on the map";
        public const string Command = "rista";

        /// <summary>
        /// Lazily yields eight names in a fixed order: the six message names expanded by RpcName,
        /// then the two groups expanded by HarmonyId. Command is not among them.
        /// </summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.RpcName(AddRpc);
            yield return mod.RpcName(EraseRpc);
            yield return mod.RpcName(ClearRpc);
            yield return mod.RpcName(StrokesRpc);
            yield return mod.RpcName(RemovedRpc);
            yield return mod.RpcName(RefusedRpc);
            yield return mod.HarmonyId(NetworkGroup);
            yield return mod.HarmonyId(MapGroup);
        }
    }
}
