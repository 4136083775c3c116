using System;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>Patch classes applied together under one Harmony id: all of them or none.</summary>
    internal sealed class PatchGroup
    {
        public string Name { get; private set; }
        public bool Applied { get; private set; }

        public static PatchGroup Apply(ModInfo mod, string name, Type[] classes)
        {
            var group = new PatchGroup { Name = name };
            var harmony = new Harmony(mod.HarmonyId(name));
            try
            {
                foreach (Type type in classes) harmony.CreateClassProcessor(type).Patch();
                group.Applied = true;
            }
            catch (Exception e)
            {
                // A group that fails part-way undoes what it patched, so the game runs as if it had none.
                harmony.UnpatchAll(harmony.Id);
                Log.Error("Could not apply the patches for " + name + ": " + (e.InnerException ?? e).Message);
            }
            return group;
        }
    }
}
