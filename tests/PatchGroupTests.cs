/*
 * Checks that applying a group of Harmony patch classes is all-or-nothing. The group holds one
 * class that postfixes a real method and one that names a method Target does not have. The group
 * must report not applied and leave the real method returning its own value with no postfix
 * attached.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using PeldeBex.Core;
using Xunit;

namespace PeldeBex.Rista.Tests
{
    public class PatchGroupTests
    {
        public class Target
        {
            /// <summary>
            /// NoInlining keeps Get a real call, so a postfix on it can take effect. An inlined
            /// body would skip the patch and make the return-value check meaningless.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public int Get() => 1;
        }

        [HarmonyPatch(typeof(Target), nameof(Target.Get))]
        private static class Good
        {
            private static void Postfix(ref int __result) => __result = 2;
        }

        [HarmonyPatch(typeof(Target), "Missing")]
        private static class Bad
        {
            private static void Postfix() { }
        }

        [Fact]
        public void AGroupThatFailsPartWayLeavesNothingPatched()
        {
            var mod = new ModInfo("test.patchgroup", "Test", "1.0");
            PatchGroup group = PatchGroup.Apply(mod, "half", new[] { typeof(Good), typeof(Bad) });

            Assert.False(group.Applied);
            Assert.Equal(1, new Target().Get());
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Target), nameof(Target.Get)));
            Assert.True(info == null || info.Postfixes.Count == 0);
        }
    }
}
