using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>A setting bound in the local config file whose value the server decides: while this
    /// machine is connected to a validated server that sent one, Value is the server's.</summary>
    internal sealed class SyncedEntry<T>
    {
        public readonly ConfigEntry<T> Local;
        internal readonly string Key;
        internal bool HasRemote;
        internal T Remote;

        internal SyncedEntry(string key, ConfigEntry<T> local)
        {
            Key = key;
            Local = local;
        }

        public T Value => HasRemote && VersionHandshake.ConnectedToValidatedServer ? Remote : Local.Value;
    }

    /// <summary>The synced settings: bound here, sent by the server, taken by its clients.</summary>
    internal sealed class SyncedConfig
    {
        private readonly ModInfo _mod;
        private readonly ConfigFile _file;
        // Each entry as its key, how to write its local value, and how to take a remote one.
        private readonly List<(string Key, Func<string> Local, Action<string> Take, Action Drop)> _entries =
            new List<(string, Func<string>, Action<string>, Action)>();
        private string _sent;

        public SyncedConfig(ModInfo mod, ConfigFile file)
        {
            _mod = mod;
            _file = file;
        }

        public SyncedEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase acceptable)
        {
            var entry = new SyncedEntry<T>(section + "." + key,
                _file.Bind(section, key, value, new ConfigDescription(description, acceptable)));
            _entries.Add((entry.Key,
                () => Convert.ToString(entry.Local.Value, CultureInfo.InvariantCulture),
                text => { entry.Remote = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); entry.HasRemote = true; },
                () => entry.HasRemote = false));
            return entry;
        }

        internal string RpcName => _mod.RpcName("Config");

        /// <summary>Writes every synced value, as the server holds it.</summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(_entries.Count);
            foreach (var e in _entries)
            {
                pkg.Write(e.Key);
                pkg.Write(e.Local());
            }
        }

        /// <summary>Takes the server's values; a key this copy does not bind is skipped.</summary>
        internal void Read(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString(), text = pkg.ReadString();
                foreach (var e in _entries)
                {
                    if (e.Key != key) continue;
                    try { e.Take(text); }
                    catch (Exception) { Log.Warning("The server's value for " + key + " could not be read: " + text); }
                }
            }
        }

        /// <summary>Forgets what a server sent, when its world ends.</summary>
        internal void DropRemote()
        {
            foreach (var e in _entries) e.Drop();
        }

        /// <summary>On the server, sends the values to the validated peers when one of them changed.</summary>
        public void Tick(float now)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) { _sent = null; return; }
            var values = new List<string>();
            foreach (var e in _entries) values.Add(e.Local());
            string current = string.Join("\n", values);
            // The first look only records what the handshake already sent.
            if (_sent == null || _sent == current) { _sent = current; return; }
            _sent = current;
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if (!VersionHandshake.IsValidated(peer.m_rpc)) continue;
                var pkg = new ZPackage();
                Write(pkg);
                peer.m_rpc.Invoke(RpcName, pkg);
            }
        }
    }
}
