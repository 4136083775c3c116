/*
 * Sets up configuration and logging on Awake, then on Start applies patch groups in order and
 * starts a once-a-second housekeeping loop. The version handshake is optional. The network patches
 * are required, and if they fail Active stays false. The map patches are applied only when a
 * graphics device is present. Active decides both whether the console command does anything and
 * whether state is flushed on destroy.
 */
using System;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using PeldeBex.Core;
using PeldeBex.Rista.Patches;

#pragma warning disable CS0436

namespace PeldeBex.Rista
{
    [BepInPlugin("com.garletor.peldebex.rista", "PeldeBex Rista", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;
        internal static PatchGroup Handshake;
        internal static PatchGroup Network;
        internal static PatchGroup Map;

        internal static bool Active { get; private set; }

        void Awake()
        {
            Mod = new ModInfo("com.garletor.peldebex.rista", "PeldeBex Rista", "0.1.0");
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        void Start()
        {
            // When disabled, nothing after this runs: no patches, no command and no housekeeping
            // coroutine.
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. No patches, no RPCs.");
                return;
            }

            VersionHandshake.InitOptional(Mod, Synced);
            Handshake = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
            if (!Handshake.Applied)
                Log.Warning("The version check could not be patched. Drawings stay on this machine on every server.");

            Network = PatchGroup.Apply(Mod, Names.NetworkGroup, NetworkPatches.All);
            if (!Network.Applied)
            {
                Log.Error("The network patches could not be applied. Rista stays off.");
                return;
            }

            Active = true;

            // Batch mode or a null graphics device means there is no screen, so the process keeps
            // the shared drawings but skips the map patches and the client setup.
            bool headless = Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (!headless)
            {
                Map = PatchGroup.Apply(Mod, Names.MapGroup, MapPatches.All);
                if (!Map.Applied)
                {
                    Log.Error("The map could not be patched. No drawings on this machine; the map works as in the game.");
                }
                else
                {
                    ClientState.Enabled = true;
                    Driver.Create();

                    Cfg.Shown.SettingChanged += (s, e) => Driver.Refresh();
                    Cfg.ShowOnMinimap.SettingChanged += (s, e) => Driver.Refresh();

                    // Any gesture in progress is ended when the draw key setting changes.
                    Cfg.DrawKey.SettingChanged += (s, e) => RistaControl.EndGesture(false);
                }
            }

            RistaCommand.Register();
            StartCoroutine(Housekeeping());
            Log.Info(Mod.Name + " " + Mod.Version + " loaded" + (headless ? " (headless, keeping the shared drawings)" : ", draw key " + Cfg.DrawKey.Value) + ".");
        }

        // Once a second, off the frame: the synced settings and the drawings' own housekeeping.
        IEnumerator Housekeeping()
        {
            // One wait object is reused for every pass. Realtime waiting and unscaled time keep
            // the loop at the same pace whatever the game's time scale is.
            var wait = new WaitForSecondsRealtime(1f);
            while (true)
            {
                yield return wait;
                float now = Time.unscaledTime;
                try { Synced.Tick(now); }
                catch (Exception e) { Log.Debug("Settings check failed: " + e.Message); }
                // This sits in its own try block, so a failing settings check does not skip the
                // drawings' tick, and neither failure ends the loop.
                try
                {
                    ServerState.Tick(now);
                    if (ClientState.Enabled) ClientState.Tick();
                }
                catch (Exception e) { Log.Debug("Drawings housekeeping failed: " + e.Message); }
            }
        }

        void OnDestroy()
        {
            // Nothing is flushed if Start returned before setting Active.
            if (!Active) return;

            ServerState.Flush();
            ClientState.FlushPrivate();
        }
    }
}
