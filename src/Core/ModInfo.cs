namespace PeldeBex.Core
{
    /// <summary>Who the mod is, and every name derived from that, so that sender and receiver agree.</summary>
    internal sealed class ModInfo
    {
        public readonly string Guid;
        public readonly string Name;
        public readonly string Version;

        public ModInfo(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        // One name per network message, the same on every copy of the mod.
        public string RpcName(string suffix) => Guid + "." + suffix;

        public string HarmonyId(string group) => Guid + "." + group;
    }
}
