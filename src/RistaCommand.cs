/*
 * Adds a console command that either lists the authors in this client's drawing view or asks the
 * server to clear lines. Run first checks that the plugin is active. For list, it prints one line
 * per author from ClientState.View. For clear, it requires shared mode and local admin status
 * before calling ClientState.AdminClear. A clear target is "all", an author id, or a player name
 * matched against the view's owners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PeldeBex.Core;

namespace PeldeBex.Rista
{
    // rista list     -> this client's picture: every author id that drew here and how many lines each has left
    //
    // rista clear all  -> ask the server to remove everything
    // rista clear <player name or id> -> ask the server to remove that one author's lines
    internal static class RistaCommand
    {
        private const string Usage = "Usage: rista list | rista clear all | rista clear <player name or id>";

        internal static void Register()
        {
            try
            {
                // A failure while building the command is logged rather than thrown, so plugin
                // start-up goes on without the command.
                new Terminal.ConsoleCommand(Names.Command, "list shows who drew on the map; clear all or clear <player> removes lines (admins)",
                    new Terminal.ConsoleEventFailable(args => Run(args)), false, false, false, false, false, false,
                    null, false, false, false);
            }
            catch (Exception e)
            {
                Log.Error("Could not add the rista command: " + e);
            }
        }

        private static object Run(Terminal.ConsoleEventArgs args)
        {
            if (!Plugin.Active) return "Rista is not running.";
            if (args.Length < 2) return Usage;
            string sub = args[1].ToLowerInvariant();

            StrokeStore view = ClientState.View;

            if (sub == "list")
            {
                var owners = view.Owners();
                if (owners.Count == 0) return "Nobody has drawn on this map.";
                foreach (var kv in owners)
                    args.Context?.AddString(kv.Value + " (id " + kv.Key.ToString(CultureInfo.InvariantCulture) + "): " + view.CountOf(kv.Key) + " lines");
                return true;
            }

            if (sub != "clear" || args.Length < 3) return Usage;
            if (ClientState.Mode != DrawMode.Shared) return "This server has no Rista. Your private lines are cleared with Clear mine on the map's panel.";
            if (!ClientState.IsAdmin) return "Only an admin can clear other players' lines.";
            // Everything after the subcommand is rejoined with single spaces, so "rista clear Big
            // Tom" yields the target "Big Tom".
            string target = string.Join(" ", args.Args, 2, args.Args.Length - 2).Trim();

            if (target.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (!ClientState.AdminClear(ClearMode.All, 0)) return "Could not reach the server.";
                return "Asked the server to clear every line.";
            }

            // An id from the list; otherwise match the name case-insensitively against what this client knows.
            long owner = 0;
            // A number counts as an id only when that author has lines in the view. Otherwise, as
            // with text that is not a number, the target is tried as a name, so a player whose
            // name is all digits can still be found.
            if (!long.TryParse(target, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out owner)
                || view.CountOf(owner) == 0)
            {
                owner = 0;
                var named = new List<KeyValuePair<long, string>>();
                foreach (var kv in view.Owners()) if (string.Equals(kv.Value, target, StringComparison.OrdinalIgnoreCase)) named.Add(kv);
                if (named.Count > 1) return "More than one player is called " + target + ". Use the id from rista list.";
                if (named.Count == 1) owner = named[0].Key;
            }
            // Zero doubles as "not found", so neither an unknown name nor an id of zero is sent to
            // the server.
            if (owner == 0) return "Nobody called " + target + " has drawn here. See rista list.";
            if (!ClientState.AdminClear(ClearMode.Owner, owner)) return "Could not reach the server.";
            return "Asked the server to clear the lines of " + target + ".";
        }
    }
}
