using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Rista
{
    /// <summary>
    /// Rista's networking. Client->server goes through a routed RPC to the server, server->client
    /// through a routed RPC to one peer or to everybody, each carrying a ZPackage payload registered
    /// by name. Every payload, on whichever side receives it, is read back through a size bound.
    ///
    /// A stroke goes out as itself, a reconnecting client is answered with the snapshot, and removed
    /// ids are sent in chunks so that no single package grows without bound.
    ///
    /// Trust rests on the peer whose UID the transport delivered, checked before anything else
    /// is read. The server's own id is the session id, so its drawings can be erased too.
    /// </summary>
    internal static class Net
    {
        /// <summary>Registers both directions. Every rpc is registered on every peer.</summary>
        public static void Register()
        {
            // Both states are reset even when there is no rpc instance, so stale data never
            // outlives a registration.
            ServerState.Reset();
            ClientState.Reset();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            ModInfo m = Plugin.Mod;
            rpc.Register<ZPackage>(m.RpcName(Names.AddRpc), RPC_Add);
            rpc.Register<ZPackage>(m.RpcName(Names.EraseRpc), RPC_Erase);
            rpc.Register<ZPackage>(m.RpcName(Names.ClearRpc), RPC_Clear);
            rpc.Register<ZPackage>(m.RpcName(Names.StrokesRpc), RPC_Strokes);
            rpc.Register<ZPackage>(m.RpcName(Names.RemovedRpc), RPC_Removed);
            rpc.Register<ZPackage>(m.RpcName(Names.RefusedRpc), RPC_Refused);
        }

        /// <summary>Sends to the connected server (or loops back on a host). False if there is none to send to.</summary>
        public static bool TrySendToServer(string suffix, byte[] data)
        {
            // Any failure while sending is turned into false, so callers never see an exception.
            try
            {
                ZNet znet = ZNet.instance;
                if (ZRoutedRpc.instance == null || znet == null)
                    return false;
                // A client sends only to a server that passed the version handshake. A host always
                // passes this check and loops back to itself.
                if (!znet.IsServer() && (znet.GetServerPeer() == null || !VersionHandshake.ConnectedToValidatedServer))
                    return false;

                var pkg = new ZPackage();
                pkg.Write(data);
                ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.Mod.RpcName(suffix), new object[] { pkg });
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Could not send " + suffix + ": " + ex.Message);
                return false;
            }
        }

        static void SendTo(long target, string suffix, byte[] data)
        {
            if (ZRoutedRpc.instance == null)
                return;
            var pkg = new ZPackage();
            pkg.Write(data);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Plugin.Mod.RpcName(suffix), new object[] { pkg });
        }

        /// <summary>Sends a reconnecting client the strokes they have missed, as one rpc per package.</summary>
        public static void SendSnapshot(long target, IList<Stroke> strokes)
        {
            // Each chunk from the encoder goes out as its own rpc, keeping every package under the
            // receive bound.
            foreach (byte[] chunk in Wire.EncodeSnapshot(strokes))
                SendTo(target, Names.StrokesRpc, chunk);
        }

        /// <summary>Sends one stroke to everyone.</summary>
        public static void BroadcastStrokes(StrokesMessage message)
        {
            SendTo(ZRoutedRpc.Everybody, Names.StrokesRpc, Wire.EncodeStrokes(message));
        }

        /// <summary>Sends a set of removed ids to everyone, one rpc per encoded chunk.</summary>
        public static void BroadcastRemoved(IList<long> ids)
        {
            // Removed ids are split into chunks for the same reason, and each chunk is sent to
            // everybody.
            foreach (byte[] chunk in Wire.EncodeRemoved(ids))
                SendTo(ZRoutedRpc.Everybody, Names.RemovedRpc, chunk);
        }

        // ---- Receiving: every payload is read back through the wire format's bound. ---------------

        /// <summary>
        /// Reads the length-prefixed bytes the senders above wrote, failing closed on anything
        /// that does not fit: too long to be a protocol message, or a length the package does
        /// not actually carry. Without the bound a peer could buffer any amount of memory.
        /// </summary>
        static bool TryRead(ZPackage pkg, out byte[] data)
        {
            data = null;
            if (pkg == null)
                return false;
            int size = pkg.Size();
            // The size counts the 4-byte length prefix on top of the payload ceiling. Fewer than 4
            // bytes cannot even hold the prefix.
            if (size < 4 || size > Wire.MaxPayload + 4)
                return false;
            int length = pkg.ReadInt();
            // The claimed length must fit in what is left after the prefix. A lying length then
            // fails here instead of reading past the end. An empty payload is refused as well.
            if (length < 1 || length > Wire.MaxPayload || length > pkg.Size() - pkg.GetPos())
                return false;
            data = pkg.ReadByteArray(length);
            // A short read counts as failure, so callers only ever see exactly the claimed number
            // of bytes.
            return data != null && data.Length == length;
        }

        static bool ServerReady()
        {
            ZNet znet = ZNet.instance;
            return Plugin.Active && znet != null && znet.IsServer() && ServerState.EnsureLoaded();
        }

        /// <summary>
        /// The sender's side, recorded by the transport and not readable from the payload, so it
        /// cannot be forged the way anything inside the package can. The owner is the peer's player
        /// id, or the one stored on its character; admin rights come from the server's admin list.
        /// The host's own id is the session id, so its strokes are attributed and erasable too.
        /// </summary>
        static bool Sender(
            long sender, out long owner, out string name, out bool admin
        )
        {
            owner = 0;
            name = "";
            admin = false;

            ZNet znet = ZNet.instance;
            if (znet == null)
                return false;

            // The host's own calls arrive under its session id. They are owned by the local player
            // and always carry admin rights. With no local player, the host's own requests are
            // refused.
            if (sender == ZDOMan.GetSessionID())
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                    return false;
                owner = player.GetPlayerID();
                name = player.GetPlayerName();
                admin = true;
                return true;
            }

            ZNetPeer peer = znet.GetPeer(sender);
            // A remote peer counts only once it has passed the version handshake, and this is
            // checked before any payload byte is read.
            if (peer == null || peer.m_rpc == null || !VersionHandshake.IsValidated(peer.m_rpc))
                return false;
            owner = OwnerOf(peer);
            name = peer.m_playerName;
            // Any failure while looking up the admin list leaves admin false, so rights fail
            // closed.
            try
            {
                admin = peer.m_socket != null && znet.IsAdmin(peer.m_socket.GetHostName());
            }
            catch (Exception)
            {
                admin = false;
            }
            return true;
        }

        /// <summary>
        /// Prefers the id on the peer and falls back to the one stored on its character's ZDO. It
        /// returns 0 when neither is known.
        /// </summary>
        static long OwnerOf(ZNetPeer peer)
        {
            if (peer.m_playerID != 0)
                return peer.m_playerID;
            if (peer.m_characterID.IsNone() || ZDOMan.instance == null)
                return 0;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null)
                return 0;
            return zdo.GetLong(ZDOVars.s_playerID, 0);
        }

        /// <summary>Tells the sender why a stroke, erase, or clear was not applied, by reason and token.</summary>
        static void Refuse(long target, int token, Refusal reason)
        {
            int n;
            // The first refusal for a reason records 1, and later ones add to it.
            RefusedCounts[reason] = RefusedCounts.TryGetValue(reason, out n) ? n + 1 : 1;
            SendTo(target, Names.RefusedRpc, Wire.EncodeRefused(token, reason));
        }

        static void RPC_Add(long sender, ZPackage pkg)
        {
            try
            {
                long owner; string name; bool admin;
                // The sender is resolved before the payload is touched, so an unvalidated peer
                // costs no decoding.
                if (!ServerReady() || !Sender(sender, out owner, out name, out admin))
                    return;
                byte[] data;
                if (!TryRead(pkg, out data))
                    return;

                AddRequest request;
                if (!Wire.TryDecodeAdd(data, out request))
                {
                    // A stroke that will not read says why, so the client is not left waiting on
                    // a canvas that never changes. A message that cannot say what it was gets nothing.
                    int points, token;
                    // Only a stroke whose token can still be peeked gets a refusal back. A claimed
                    // count above 200 is reported as too many points, anything else as invalid.
                    if (Wire.TryPeekAdd(data, out token, out points))
                    {
                        Refuse(
                            sender, token,
                            points > Rules.MaxPoints
                                ? Refusal.TooManyPoints
                                : Refusal.Invalid
                        );
                        Log.Debug("Refused a stroke from " + sender + " that could not be read (" + points + " points claimed).");
                    }
                    else
                        Log.Debug("Dropped a malformed stroke from " + sender + ".");
                    return;
                }

                // Unscaled time keeps timing independent of the game's time scale.
                float now = Time.unscaledTime;
                // A negative day from Today() is clamped to 0 before it reaches the service.
                AddOutcome outcome = ServerState.Service.HandleAdd(
                    sender, owner, name, request, now, Math.Max(0, ServerState.Today()),
                    true
                );
                if (!outcome.Ok)
                {
                    Refuse(sender, request.Token, outcome.Refused);
                    Log.Debug("Refused a stroke from " + name + ": " + outcome.Refused + ".");
                    return;
                }
                // The state is marked changed only after the add succeeded, so a refusal never
                // dirties it.
                ServerState.MarkChanged(now);

                // The broadcast carries the request's token alongside the accepted stroke.
                var message = new StrokesMessage { Token = request.Token };
                message.Strokes.Add(outcome.Stroke);
                // This goes to everybody, the sender included, so the sender's copy comes from the
                // server like everyone else's.
                BroadcastStrokes(message);
                Log.Debug("Stroke " + outcome.Stroke.Id + " (" + outcome.Stroke.Count + " points) by " + name + ".");
            }
            catch (Exception ex)
            {
                Log.Debug("Dropped a stroke from " + sender + ": " + ex.Message);
            }
        }

        static void RPC_Erase(long sender, ZPackage pkg)
        {
            try
            {
                long owner; string name; bool admin;
                if (!ServerReady() || !Sender(sender, out owner, out name, out admin))
                    return;
                byte[] data;
                List<long> ids;
                if (!TryRead(pkg, out data) || !Wire.TryDecodeErase(data, out ids))
                {
                    Log.Debug("Dropped a malformed erase from " + sender + ".");
                    return;
                }
                List<long> removed = ServerState.Service.HandleErase(owner, ids, false);
                // When nothing was removed, the state is not marked and nothing is broadcast.
                if (removed.Count == 0)
                    return;
                ServerState.MarkChanged(Time.unscaledTime);
                BroadcastRemoved(removed);
                Log.Debug(name + " erased " + removed.Count + " of their lines.");
            }
            catch (Exception ex)
            {
                Log.Debug("Dropped an erase from " + sender + ": " + ex.Message);
            }
        }

        static void RPC_Clear(long sender, ZPackage pkg)
        {
            try
            {
                long owner; string name; bool admin;
                if (!ServerReady() || !Sender(sender, out owner, out name, out admin))
                    return;
                byte[] data;
                ClearMode mode;
                long target;
                if (!TryRead(pkg, out data) || !Wire.TryDecodeClear(data, out mode, out target))
                {
                    Log.Debug("Dropped a malformed clear from " + sender + ".");
                    return;
                }
                Refusal reason;
                List<long> removed = ServerState.Service.HandleClear(
                    owner, mode, target, admin, out reason
                );
                if (reason != Refusal.None)
                {
                    // A clear has no request token, so its refusal is sent with token 0.
                    Refuse(sender, 0, reason);
                    Log.Debug("Refused a clear (" + mode + ") from " + name + ": " + reason + ".");
                    return;
                }
                if (removed.Count > 0)
                {
                    ServerState.MarkChanged(Time.unscaledTime);
                    BroadcastRemoved(removed);
                }
                // Clearing others' lines is logged at Info and clearing one's own at Debug.
                if (mode != ClearMode.Mine)
                    Log.Info(name + " cleared " + removed.Count + " drawn lines (" + (mode == ClearMode.All ? "everyone's" : "player " + target) + ").");
                else
                    Log.Debug(name + " cleared their " + removed.Count + " lines.");
            }
            catch (Exception ex)
            {
                Log.Debug("Dropped a clear from " + sender + ": " + ex.Message);
            }
        }

        // ---- Console ------------------------------------------------------------------------------

        /// <summary>
        /// Clears on the server, from the console. The clear is applied with admin rights, and
        /// the removed ids are broadcast to everyone.
        /// Returns the number removed, or -1 where there is no live server.
        /// </summary>
        public static int ClearHere(ClearMode mode, long target)
        {
            if (!ServerReady())
                return -1;
            // With no local player, for example on a server without one, the clear runs with owner
            // 0.
            long self = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            Refusal reason;
            // The refusal reason is not checked here. The caller only sees the count, which is 0
            // on a refusal.
            List<long> removed = ServerState.Service.HandleClear(self, mode, target, true, out reason);
            if (removed.Count > 0)
            {
                ServerState.MarkChanged(Time.unscaledTime);
                BroadcastRemoved(removed);
            }
            return removed.Count;
        }

        /// <summary>Drops whatever the server still keeps for a peer that has gone.</summary>
        public static void ForgetPeer(long uid)
        {
            ServerState.Service.Forget(uid);
        }

        // ---- Messages to a client ------------------------------------------------------------------

        static bool FromServer(long sender)
        {
            ZNet znet = ZNet.instance;
            if (znet == null)
                return false;
            // A host takes client messages only from its own session id.
            if (znet.IsServer())
                return sender == ZDOMan.GetSessionID();      // a host only hears itself
            ZNetPeer server = znet.GetServerPeer();
            // A remote client takes them only from the server peer's uid, and only after that
            // server passed the version handshake.
            return server != null && server.m_uid == sender
                && VersionHandshake.ConnectedToValidatedServer;
        }

        static void RPC_Strokes(long sender, ZPackage pkg)
        {
            try
            {
                if (!Plugin.Active || !FromServer(sender))
                    return;
                byte[] data;
                StrokesMessage message;
                if (!TryRead(pkg, out data) || !Wire.TryDecodeStrokes(data, out message))
                {
                    Log.Debug("Dropped a malformed strokes message.");
                    return;
                }
                ClientState.OnStrokes(message);
            }
            catch (Exception ex)
            {
                Log.Debug("Dropped a strokes message: " + ex.Message);
            }
        }

        static void RPC_Removed(long sender, ZPackage pkg)
        {
            try
            {
                if (!Plugin.Active || !FromServer(sender))
                    return;
                byte[] data;
                List<long> ids;
                if (!TryRead(pkg, out data) || !Wire.TryDecodeRemoved(data, out ids))
                {
                    Log.Debug("Dropped a malformed removal.");
                    return;
                }
                ClientState.OnRemoved(ids);
            }
            catch (Exception ex)
            {
                Log.Debug("Dropped a removal: " + ex.Message);
            }
        }

        static void RPC_Refused(long sender, ZPackage pkg)
        {
            try
            {
                if (!Plugin.Active || !FromServer(sender))
                    return;
                byte[] data;
                int token;
                Refusal reason;
                if (!TryRead(pkg, out data) || !Wire.TryDecodeRefused(data, out token, out reason))
                {
                    Log.Debug("Dropped a malformed refusal.");
                    return;
                }
                ClientState.OnRefused(token, reason);
            }
            catch (Exception ex)
            {
                Log.Debug("Dropped a refusal: " + ex.Message);
            }
        }

        /// <summary>Refusals this session, by reason - surfaced so a drawing that goes nowhere is diagnosable.</summary>
        internal static readonly Dictionary<Refusal, int> RefusedCounts = new Dictionary<Refusal, int>();
    }
}
