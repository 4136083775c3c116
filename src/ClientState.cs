using System;
using System.Collections.Generic;
using System.IO;
using PeldeBex.Core;

namespace PeldeBex.Rista
{
    // What the game and the screens read about drawings. Nothing here draws.
    //
    // It holds three stores, and the mode decides which is in use.
    //
    //      Shared   the server's store. On a listen server that is the host's own. Every change is sent
    //               to the server and only the server applies it.
    //      Mirror   the lines the server said exist, as received by this client.
    //      Private  a local file, used on a server without Rista.
    //
    // Access is on Unity's main thread only.
    internal static class ClientState
    {
        // Whether messages from the server are applied at all. Begins false.
        internal static bool Enabled;

        // The last refusal, its text and when it arrived, for the panel's status line. None when
        // nothing was refused yet.
        internal static Refusal LastRefusal { get; private set; } = Refusal.None;
        internal static string LastRefusalText { get; private set; } = "";
        internal static float LastRefusalAt { get; private set; } = -1f;

        // How many refusals this client has been told of.
        internal static int RefusalsSeen { get; private set; }

        // The last token the server accepted from this client, as opposed to the last one this client
        // sent (LastSentToken).
        internal static int LastAcceptedToken { get; private set; }

        // The last token this client sent.
        internal static int LastSentToken => _token;

        // The mirror, used only while connected to a server that is not this client's own.
        private static readonly StrokeStore Mirror = new StrokeStore();

        // A private store for a server without Rista. Built from its file when first needed and saved to
        // disk as it changes.
        private static StrokeService _private;
        private static string         _privatePath;
        private static bool           _privateFailing;

        // The last token sent.
        private static int _token;
        // Bumps on any change of which store the view is, so a patch that keys off identity does not
        // miss going from the private one back to the mirror.
        private static int _generation;

        /// <summary>Forgets the mirror and the private store. Called when the world disappears.</summary>
        public static void Reset()
        {
            // The mirror restarts empty with next id 1. RefusalsSeen and _token are not reset.
            Mirror.Restore(Array.Empty<Stroke>(), 1);
            _private       = null;
            _privatePath   = null;
            _privateFailing = false;
            // This forces every map layer to resync on the next frame, even if View later returns
            // the same store object.
            _generation++;
            LastRefusal     = Refusal.None;
            LastRefusalText = "";
            LastRefusalAt   = -1f;
            LastAcceptedToken = 0;
        }

        /// <summary>This client's own identity: the local player's id, or 0 when there is none.</summary>
        public static long Me =>
            Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();

        // ---- which store drawing uses ------------------------------------------------
        //
        // Decided by how this client is connected, not by a setting.

        /// <summary>The store this client draws from and changes. Never null. On a server it is the
        /// server's own store (<see cref="ServerState"/>).</summary>
        public static StrokeStore View
        {
            get
            {
                StrokeStore store;
                ZNet net = ZNet.instance;
                switch (Mode)
                {
                    case DrawMode.Shared:
                        // On a listen server the host's view is the host's own store.
                        store = net != null && net.IsServer() && ServerState.EnsureLoaded() ? ServerState.Store : Mirror;
                        break;
                    // Private mode with no world or player yet falls back to the mirror.
                    // EnsurePrivate retries on the next read.
                    case DrawMode.Private:  store = EnsurePrivate() ? _private.Store : Mirror; break;
                    default:                store = Mirror; break;
                }
                if (!ReferenceEquals(store, _lastView))
                {
                    _lastView = store;
                    _generation++;
                }
                return store;
            }
        }

        /// <summary>Changes when <see cref="View"/> becomes a different store, including when none of
        /// the stores' own counters has moved (drawing on one world then another).</summary>
        public static int Generation { get { _ = View; return _generation; } }
        private static StrokeStore _lastView;

        /// <summary>Where drawing goes right now.</summary>
        public static DrawMode Mode
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) return DrawMode.None;
                // The host is always Shared, even with no peers. Only after this does a missing
                // server peer mean None.
                if (net.IsServer() || VersionHandshake.ConnectedToValidatedServer) return DrawMode.Shared;
                if (net.GetServerPeer() == null || Player.m_localPlayer == null) return DrawMode.None;
                return DrawMode.Private;
            }
        }

        // ---- changes -----------------------------------------------------------------

        /// <summary>Adds a line given in stroke coordinates.</summary>
        public static bool Add(int[] xs, int[] zs, int color, int width)
        {
            // The token rises on every call, even when nothing is sent (mode None) or sending
            // fails. Reset does not clear it, so tokens keep rising across worlds.
            AddRequest request = new AddRequest
            {
                Token = ++_token,
                Color = (byte)color, Width = (byte)width,
                Xs = xs, Zs = zs,
            };

            switch (Mode)
            {
                case DrawMode.Shared:
                    // True means the message left, not that the server took it. Acceptance arrives
                    // later through OnStrokes, which sets LastAcceptedToken.
                    return Net.TrySendToServer(Names.AddRpc, Wire.EncodeAdd(request));

                case DrawMode.Private:
                    if (!EnsurePrivate()) return false;
                    // Today is clamped to 0, so an unknown day is never passed as negative.
                    AddOutcome here = _private.HandleAdd(0, Me, Player.m_localPlayer.GetPlayerName(), request,
                                                         UnityEngine.Time.unscaledTime, Math.Max(0, ServerState.Today()), false);
                    if (!here.Ok) { Told(here.Refused); return false; }
                    LastAcceptedToken = request.Token;
                    return true;
            }
            return false;   // no world, or no connection
        }

        /// <summary>Asks for these lines to be removed. The server keeps the ones that are not this
        /// client's own.</summary>
        public static int Erase(IList<long> ids)
        {
            if (ids == null || ids.Count == 0) return 0;

            switch (Mode)
            {
                case DrawMode.Shared:
                {
                    // Ids go out in batches of 64; 130 ids become 64, 64 and 2. The count covers
                    // ids in batches that were sent, not lines actually removed. A failed batch
                    // does not stop later ones.
                    int sent = 0;
                    for (int start = 0; start < ids.Count; start += Wire.MaxEraseIds)
                    {
                        List<long> part = new List<long>();
                        for (int i = start; i < ids.Count && i < start + Wire.MaxEraseIds; i++) part.Add(ids[i]);
                        if (Net.TrySendToServer(Names.EraseRpc, Wire.EncodeErase(part))) sent += part.Count;
                    }
                    return sent;
                }

                case DrawMode.Private:
                    if (!EnsurePrivate()) return 0;
                    // In private mode the count is of lines the service actually removed.
                    return _private.HandleErase(Me, ids, false).Count;
            }
            return 0;
        }

        /// <summary>Removes this client's most recent line.</summary>
        public static bool Undo()
        {
            long me = Me;
            if (me == 0) return false;
            Stroke last = View.LastOf(me);
            // In shared mode this returns true once the request is sent, before the server has
            // removed anything.
            return last != null && Erase(new List<long> { last.Id }) > 0;
        }

        /// <summary>Own lines within <paramref name="radiusMetres"/> of a world position.</summary>
        public static List<long> OwnNear(UnityEngine.Vector3 world, float radiusMetres)
        {
            long me = Me;
            return me == 0 ? new List<long>()
                           : View.OwnNear(me, world.x * 2f,
                                              world.z * 2f,
                                              radiusMetres * 2f);
        }

        /// <summary>Removes every line this client made.</summary>
        public static bool ClearMine()
        {
            switch (Mode)
            {
                case DrawMode.Shared:  return Net.TrySendToServer(Names.ClearRpc, Wire.EncodeClear(ClearMode.Mine, 0));
                case DrawMode.Private:
                    if (!EnsurePrivate()) return false;
                    // The clear's outcome is discarded. Private mode reports true whenever the
                    // store exists.
                    _private.HandleClear(Me, ClearMode.Mine, 0, false, out _);
                    return true;
            }
            return false;
        }

        /// <summary>Asks the server to remove lines by the rule. Only in shared mode; the server checks
        /// that the client is an admin.</summary>
        public static bool AdminClear(ClearMode mode, long owner)
        {
            if (mode == ClearMode.None || Mode != DrawMode.Shared) return false;
            // A server with no player of its own (a dedicated server's console) clears in place.
            if (ZNet.instance.IsServer() && Player.m_localPlayer == null) return Net.ClearHere(mode, owner) >= 0;
            return Net.TrySendToServer(Names.ClearRpc, Wire.EncodeClear(mode, owner));
        }

        /// <summary>
        /// Whether this client may ask for admin removals. Only in shared mode; falls back to whether
        /// this is the server when the game's own check throws.
        /// </summary>
        public static bool IsAdmin
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null || Mode != DrawMode.Shared) return false;
                // LocalPlayerIsAdminOrHost can throw. If it does, only the server counts as admin.
                try { return net.LocalPlayerIsAdminOrHost(); }
                catch (Exception) { return net.IsServer(); }
            }
        }

        // ---- what changed, from the network ------------------------------------------

        /// <summary>Applies a list the server sent. On the server itself the store already holds the
        /// lines, so nothing is applied there.</summary>
        public static void OnStrokes(StrokesMessage message)
        {
            if (!Enabled) return;
            ZNet net = ZNet.instance;
            bool own = net != null && net.IsServer();

            // A single own stroke carrying a token is the server's answer to a line this client sent.
            if (message.Token != 0 && message.Strokes.Count == 1
                && message.Strokes[0].Owner == Me && Me != 0)
                LastAcceptedToken = message.Token;

            // On the server the store is already the server's own; applying the broadcast again would
            // double every line there.
            if (own) return;

            // A reset message replaces the mirror wholesale. Otherwise each stroke is put
            // individually, adding new ids and overwriting known ones.
            if (message.Reset) Mirror.Restore(message.Strokes, 1);
            else foreach (Stroke s in message.Strokes) Mirror.Put(s);
        }

        public static void OnRemoved(IList<long> ids)
        {
            if (!Enabled) return;
            ZNet net = ZNet.instance;
            if (net != null && net.IsServer()) return;
            foreach (long id in ids) Mirror.Remove(id);
        }

        /// <summary>
        /// The server refused a change or a request. Shows the reason.
        /// </summary>
        public static void OnRefused(int token, Refusal reason)
        {
            if (!Enabled) return;
            Told(reason);
            Log.Debug("The server refused " + (token != 0 ? "stroke " + token : "a request") + ": " + reason + ".");
        }

        private static void Told(Refusal reason)
        {
            LastRefusal     = reason;
            LastRefusalText = RefusalText.For(reason);
            LastRefusalAt   = UnityEngine.Time.unscaledTime;
            RefusalsSeen++;
            // Showing the message can throw. It is swallowed, so the refusal stays recorded above.
            // An empty text shows nothing.
            try
            {
                Player player = Player.m_localPlayer;
                if (player != null && LastRefusalText.Length > 0)
                    player.Message(MessageHud.MessageType.Center, LastRefusalText);
            }
            catch (Exception) { }
        }

        // ---- the private store on a foreign server ----------------------------------

        /// <summary>Where the private store's file lives, or null when there is none.</summary>
        internal static string PrivatePath => _privatePath;

        /// <summary>Ensures the private store exists, loading its file the first time. False when there
        /// is no world or player yet.</summary>
        private static bool EnsurePrivate()
        {
            // Built once per world. Reset sets it back to null, so the next world loads its own
            // file.
            if (_private != null) return true;
            World world = ZNet.World;
            long me = Me;
            if (world == null || me == 0) return false;

            _private = new StrokeService();
            _privatePath = StrokeFileStorage.PrivatePathFor(ServerState.Directory, world.m_name, world.m_uid, me);

            LoadResult result = StrokeFileStorage.Load(_privatePath, DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            switch (result.Status)
            {
                case LoadStatus.Ok:
                    // Marked clean after loading, so a plain load never causes a save.
                    _private.Store.Restore(result.Contents.Strokes, result.Contents.NextId);
                    _private.Store.ClearDirty();
                    Log.Info("This server has no Rista, so your drawings stay on this machine. " +
                             "Loaded " + _private.Store.Count + " of them.");
                    break;
                case LoadStatus.Corrupt:
                    Log.Error("Your private drawings file is damaged (" + result.Error + ")." +
                              (result.MovedTo != null ? " It was moved to " + result.MovedTo + "." : " It could not be moved, so saving is paused."));
                    // With the path gone, FlushPrivate never writes. Lines still live in memory
                    // until Reset.
                    if (result.MovedTo == null) _privatePath = null;   // do not write over a file that could not be moved aside
                    break;
                default:
                    Log.Info("This server has no Rista, so your drawings stay on this machine.");
                    break;
            }
            // Success here means the store exists. A damaged or missing file leaves it empty.
            return true;
        }

        /// <summary>Fades old private lines and saves the private store.</summary>
        public static void Tick()
        {
            if (_private == null) return;

            if (Plugin.Cfg != null && Plugin.Cfg.FadeAfterDays.Value > 0)
            {
                int today = ServerState.Today();
                // A negative day skips fading for this tick.
                if (today >= 0) _private.Store.Fade(today, Plugin.Cfg.FadeAfterDays.Value);
            }
            FlushPrivate();
        }

        public static void FlushPrivate()
        {
            // Nothing is written when nothing changed, or while saving is paused by a null path.
            if (_private == null || !_private.Store.Dirty || _privatePath == null) return;
            string error = StrokeFileStorage.Save(_privatePath, StrokeFile.Serialize(_private.Store.Snapshot(), _private.Store.NextId));
            if (error == null)
            {
                _private.Store.ClearDirty();
                // A later failure is logged again after any save that succeeds.
                _privateFailing = false;
            }
            else if (!_privateFailing)
            {
                _privateFailing = true;   // tell the player once, not every time
                Log.Error("Could not save your private drawings to " + _privatePath + ": " + error);
            }
        }

        // ---- what the panel says about where drawing goes -------------------------

        /// <summary>
        /// One line for the draw panel, naming what will happen to a line drawn now.
        /// </summary>
        public static string ModeNote()
        {
            switch (Mode)
            {
                case DrawMode.Shared:
                {
                    ZNet net = ZNet.instance;
                    // A host with no peers is alone, so its lines only go into the world's save.
                    return net != null && net.IsServer() && net.GetPeers().Count == 0
                        ? "Saved with this world." : "Shared with everyone here.";
                }
                case DrawMode.Private:
                    return "This server has no Rista (or another version of it): your lines stay on this machine.";
                default:
                    return "Not connected.";
            }
        }

        /// <summary>The directory holding private stores.</summary>
        internal static string PrivateDirectory => Path.Combine(ServerState.Directory, "private");
    }
}
