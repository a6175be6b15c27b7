/*
 * Sets up a BepInEx plugin whose settings are read by the Harmony patches in this assembly. Awake
 * binds five entries in the "General" config section, then applies every patch in the assembly.
 * Update polls the shortcut each frame and flips the three feature flags together. The entries are
 * static so that patch classes can read them without a reference to the plugin.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Clippy
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class ClippyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same GUID names the plugin and the Harmony instance used in Awake.
        /// </summary>
        public const string PluginGUID    = "com.Fire.Clippy";
        public const string PluginName    = "Clippy";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Static and null until Awake binds it; the patch classes read its Value each time they
        /// run.
        /// </summary>
        public static ConfigEntry<bool>          AutoClipEnabled;
        public static ConfigEntry<bool>          SuppressRandomRotationEnabled;
        public static ConfigEntry<bool>          SuppressStaticPhysicsEnabled;
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<bool>          ToggleMessage;

        public static ClippyPlugin Instance { get; private set; }

        private void Awake()
        {
            // Assigned first, before any config binding or patching happens.
            Instance = this;

            AutoClipEnabled = Config.Bind(
                "General",
                "AutoClipEnabled",
                true,
                "When true, every hammer-selected piece has its placement ghost's\n" +
                "m_clipGround and m_clipEverything flags forced to true. This routes the\n" +
                "ghost-position update through the direct raycast-clip path that vanilla\n" +
                "uses for terrain modifiers and grounded pieces, instead of the\n" +
                "collider-ClosestPoint fallback that misbehaves on modded vegetation\n" +
                "and prefabs with sparse colliders. Toggle at runtime with the configured\n" +
                "keybind; the value persists across sessions.");

            SuppressRandomRotationEnabled = Config.Bind(
                "General",
                "SuppressRandomRotationEnabled",
                true,
                "When true, the RandomPieceRotation component on any prefab is skipped\n" +
                "during PLAYER PLACEMENT (vanilla hammer placement or ghost setup). The\n" +
                "component's Awake() normally overwrites transform.localRotation with a\n" +
                "world-position-seeded random angle, which stomps on the rotation the\n" +
                "player aimed for. Suppressing it makes player-placed pieces honor the\n" +
                "rotation chosen with the hammer. Naturally-spawned vegetation in the\n" +
                "world (the case the component was designed for) is untouched — only\n" +
                "calls inside Player.SetupPlacementGhost / Player.PlacePiece are gated.");

            SuppressStaticPhysicsEnabled = Config.Bind(
                "General",
                "SuppressStaticPhysicsEnabled",
                true,
                "When true, the StaticPhysics component on player-placed pieces is\n" +
                "disabled and its m_fall / m_pushUp flags are forced to false. The\n" +
                "component normally checks ground height every ~20s and either drops\n" +
                "the piece down to terrain (m_fall) or pushes it up out of the ground\n" +
                "(m_pushUp), which stomps the exact y-position you placed it at. Bad\n" +
                "UX for builders who want vegetation clipped into a slope, a rock\n" +
                "half-buried for shaping, or a tree sitting on top of a deck.\n\n" +
                "Persistence: at placement we write a ZDO flag (clippy_no_static_physics)\n" +
                "onto the piece's ZNetView. On every subsequent zone reload, the\n" +
                "StaticPhysics.Awake postfix reads that flag and re-applies the disable.\n" +
                "Naturally-spawned vegetation never has the flag set, so it falls /\n" +
                "pushes-up as vanilla intended.");

            ToggleKey = Config.Bind(
                "General",
                "ToggleKey",
                new KeyboardShortcut(KeyCode.F8),
                "Keybind to toggle BOTH AutoClipEnabled and SuppressRandomRotationEnabled\n" +
                "at runtime. Default F8. Modifier keys (Shift/Ctrl/Alt) supported through\n" +
                "the in-game config UI. The toggle writes the new state back to config so\n" +
                "it persists across sessions. To control the two features independently,\n" +
                "edit their config bools directly instead of using the keybind.");

            ToggleMessage = Config.Bind(
                "General",
                "ToggleMessage",
                true,
                "Show a center-screen Hud message when the toggle is flipped. Turn off\n" +
                "for silent operation.");

            // Runs after every Bind, so any patched method reads a bound entry rather than a null
            // field.
            new Harmony(PluginGUID).PatchAll();
            Logger.LogInfo($"Clippy v{PluginVersion} loaded. " +
                           $"AutoClip={AutoClipEnabled.Value}, ToggleKey={ToggleKey.Value}.");
        }

        private void Update()
        {
            // Tested first so that a frame without the shortcut press returns before any other
            // check.
            if (!ToggleKey.Value.IsDown()) return;

            // Chat.instance is null-checked before HasFocus is called on it. Typing the shortcut
            // key into chat, the console or a text field therefore does not flip the flags.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible()) return;
            if (TextInput.IsVisible()) return;

            // Single on/off control: flip all three in lockstep so the user sees a
            // clean ON/OFF state regardless of which part was already enabled
            // from a previous config session.
            bool clippyOn = !AutoClipEnabled.Value;
            // The new state comes from AutoClipEnabled alone. For example, AutoClip=true with
            // SuppressRandomRotation=false makes all three false, and the next press makes all
            // three true. Patches read the new values the next time they run.
            AutoClipEnabled.Value                 = clippyOn;
            SuppressRandomRotationEnabled.Value   = clippyOn;
            SuppressStaticPhysicsEnabled.Value    = clippyOn;

            // With no local player, such as at the main menu, the flags still flip but no message
            // is shown.
            if (ToggleMessage.Value && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    clippyOn ? "Clippy: ON" : "Clippy: OFF");
            }
        }
    }
}
