using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// Each end of a new connection sends its mod's version over that connection's ZRpc; a peer
    /// with the same version is validated. Optional: a peer without the mod, or with another
    /// version, is not turned away; it just never counts as validated. The server sends its synced
    /// values with its version.
    /// </summary>
    internal static class VersionHandshake
    {
        private static ModInfo _mod;
        private static SyncedConfig _synced;
        private static readonly HashSet<ZRpc> Validated = new HashSet<ZRpc>();

        public static readonly Type[] PatchClasses = { typeof(NewConnection), typeof(Disconnect), typeof(Shutdown) };

        public static void InitOptional(ModInfo mod, SyncedConfig synced)
        {
            _mod = mod;
            _synced = synced;
        }

        public static bool IsValidated(ZRpc rpc) => rpc != null && Validated.Contains(rpc);

        public static bool ConnectedToValidatedServer
        {
            get
            {
                ZNet znet = ZNet.instance;
                if (znet == null || znet.IsServer()) return false;
                ZNetPeer server = znet.GetServerPeer();
                return server != null && IsValidated(server.m_rpc);
            }
        }

        private static string VersionRpc => _mod.RpcName("Version");

        private static void RPC_Version(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null) return;
            string theirs = pkg.ReadString();
            if (theirs != _mod.Version)
            {
                Log.Warning("A peer runs version " + theirs + " of " + _mod.Name + ", this is " + _mod.Version + ". Its drawings are not shared.");
                return;
            }
            Validated.Add(rpc);
            if (FromServer(rpc)) _synced?.Read(pkg);
            Log.Debug("Validated a peer running " + _mod.Name + " " + theirs + ".");
        }

        // Only the validated server decides the synced values.
        private static void RPC_Config(ZRpc rpc, ZPackage pkg)
        {
            if (FromServer(rpc) && IsValidated(rpc)) _synced?.Read(pkg);
        }

        // Whether the call came over this client's connection to its server (a server has none).
        private static bool FromServer(ZRpc rpc) => ZNet.instance?.GetServerPeer()?.m_rpc == rpc;

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class NewConnection
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                peer.m_rpc.Register<ZPackage>(VersionRpc, RPC_Version);
                if (_synced != null) peer.m_rpc.Register<ZPackage>(_synced.RpcName, RPC_Config);
                var pkg = new ZPackage();
                pkg.Write(_mod.Version);
                if (__instance.IsServer() && _synced != null) _synced.Write(pkg);
                peer.m_rpc.Invoke(VersionRpc, pkg);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class Disconnect
        {
            private static void Prefix(ZNetPeer peer)
            {
                if (peer != null && peer.m_rpc != null) Validated.Remove(peer.m_rpc);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Shutdown
        {
            private static void Postfix()
            {
                Validated.Clear();
                _synced?.DropRemote();
            }
        }
    }
}
