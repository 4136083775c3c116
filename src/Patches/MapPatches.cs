using System;
using HarmonyLib;
using UnityEngine.EventSystems;

namespace PeldeBex.Rista.Patches
{
    /// <summary>Joins drawing to the map: its mode changes, the presses on the large map, and its end.
    /// A press that RistaControl takes is kept from the map's own handler.</summary>
    internal static class MapPatches
    {
        public static readonly Type[] All = { typeof(MapMode), typeof(PointerDown), typeof(PointerUp), typeof(PointerClick), typeof(MapGone) };

        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static class MapMode
        {
            private static void Postfix(Minimap __instance) => RistaControl.OnMapMode(__instance);
        }

        [HarmonyPatch(typeof(UIInputHandler), "OnPointerDown")]
        private static class PointerDown
        {
            private static bool Prefix(UIInputHandler __instance, PointerEventData __0)
            {
                if (!RistaControl.OnPointerDown(__instance, __0)) return true;
                RistaControl.CountTaken();
                return false;
            }
        }

        [HarmonyPatch(typeof(UIInputHandler), "OnPointerUp")]
        private static class PointerUp
        {
            private static bool Prefix(UIInputHandler __instance, PointerEventData __0) => !RistaControl.OnPointerUp(__instance, __0);
        }

        [HarmonyPatch(typeof(UIInputHandler), "OnPointerClick")]
        private static class PointerClick
        {
            private static bool Prefix(UIInputHandler __instance, PointerEventData __0) => !RistaControl.OnPointerClick(__instance, __0);
        }

        // The minimap goes with its world, and the views built on it with it.
        [HarmonyPatch(typeof(Minimap), "OnDestroy")]
        private static class MapGone
        {
            private static void Prefix() => RistaControl.WorldEnded();
        }
    }
}
