using System;
using HarmonyLib;
using PeldeBex.Core;

namespace PeldeBex.Rista.Patches
{
    /// <summary>Joins the drawings to the world's network: registration when the world starts, the
    /// snapshot for a player who joins, forgetting one who leaves, and a last save when it ends.</summary>
    internal static class NetworkPatches
    {
        public static readonly Type[] All = { typeof(WorldStart), typeof(PeerJoined), typeof(PeerLeft), typeof(WorldEnd) };

        // ZRoutedRpc.instance is made in ZNet.Awake, so the messages are registered right after it.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class WorldStart
        {
            private static void Postfix() => Net.Register();
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class PeerJoined
        {
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                // Only the server answers, and only a peer that passed the version check.
                if (!__instance.IsServer() || !VersionHandshake.IsValidated(rpc) || !ServerState.EnsureLoaded()) return;
                foreach (ZNetPeer peer in __instance.GetPeers())
                    if (peer.m_rpc == rpc) Net.SendSnapshot(peer.m_uid, ServerState.Snapshot());
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class PeerLeft
        {
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                if (peer != null && __instance.IsServer()) Net.ForgetPeer(peer.m_uid);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class WorldEnd
        {
            // The next world's registration drops the states; what changed is saved first.
            private static void Prefix()
            {
                ServerState.Flush();
                ClientState.FlushPrivate();
            }
        }
    }
}
