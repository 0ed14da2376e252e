/*
 * Binds the plug-in's settings, patches the game through Harmony and keeps the grid state that
 * hotkeys change. Awake binds every entry and lets the three modules bind theirs before PatchAll
 * runs, so the ConfigEntry fields exist before any patched method can read them. While ModEnabled
 * is true, Update reads the hotkeys, flips or steps the public static fields and pushes the
 * current rotation step to the local player every frame. OnDestroy removes only the patches made
 * under this plug-in's Harmony id and resets the renderer and the three modules.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimBuildGrid
{
    /// <summary>
    /// The plug-in that BepInEx loads: binds the config, applies the placement and key-hint patches,
    /// and turns the hotkeys into the grid state that the patches and GridRenderer read.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class BuildGridPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "valheimbuildgrid";
        public const string PluginName = "ValheimBuildGrid";
        public const string PluginVersion = "1.0.0";

        // Grid sizes that divide 2 m (see GridRenderer.GetMajorPeriod) and rotation steps, in hotkey order.
        private static readonly float[] s_gridSizes = { 0.25f, 0.5f, 1f, 2f };
        private static readonly float[] s_rotationSteps = { 22.5f, 45f, 90f, 5f, 15f };

        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<bool> ShowKeyHints;
        public static ConfigEntry<KeyCode> ToggleGridKey;
        public static ConfigEntry<KeyCode> CycleGridSizeKey;
        public static ConfigEntry<KeyCode> CycleRotationKey;
        public static ConfigEntry<KeyCode> ToggleSnapTargetKey;
        public static ConfigEntry<bool> SnapAllPieces;
        public static ConfigEntry<bool> ShowVisualGrid;
        public static ConfigEntry<bool> ShowFootprint;
        public static ConfigEntry<string> GridColorHex;
        public static ConfigEntry<string> ActiveNodeColorHex;
        public static ConfigEntry<string> FootprintColorHex;
        public static ConfigEntry<float> GridLineWidth;
        public static ConfigEntry<float> GridRadiusCells;

        /// <summary>
        /// These are static, so any class in the assembly reads them without a plug-in reference.
        /// OnDestroy leaves these four values as they are.
        /// </summary>
        public static bool IsGridActive = false;
        public static float CurrentGridSize = 1f;
        /// <summary>
        /// Starts on the first rung of the rotation ladder so that NextStep finds it by exact
        /// match; the first J press gives 45.
        /// </summary>
        public static float CurrentRotationDegrees = s_rotationSteps[0];
        public static bool IsSnapToCenter = false;

        private static ManualLogSource s_logger;
        private static Harmony s_harmony;

        private void Awake()
        {
            // Stored in a static field so the static Log helper can write through this plug-in's
            // logger.
            s_logger = Logger;

            ModEnabled = Config.Bind("1. General", "ModEnabled", true,
                "Enable the build grid (off: the game's own placement).");
            ShowKeyHints = Config.Bind("1. General", "ShowKeyHints", true,
                "Show the key-hint bar above the build hints.");
            ToggleGridKey = Config.Bind("2. Hotkeys", "ToggleGridKey", KeyCode.G,
                "Key to toggle grid snapping on/off.");
            CycleGridSizeKey = Config.Bind("2. Hotkeys", "CycleGridSizeKey", KeyCode.H,
                "Key to cycle the grid size (0.25 / 0.5 / 1 / 2 m).");
            CycleRotationKey = Config.Bind("2. Hotkeys", "CycleRotationKey", KeyCode.J,
                "Key to cycle the rotation step (22.5 / 45 / 90 / 5 / 15 degrees).");
            ToggleSnapTargetKey = Config.Bind("2. Hotkeys", "ToggleSnapTargetKey", KeyCode.K,
                "Key to switch snapping between grid lines and cell centres.");
            SnapAllPieces = Config.Bind("3. Snapping", "SnapAllPieces", true,
                "Snap pieces with their own snap points too (off: they keep the game's snapping next to other pieces).");
            ShowVisualGrid = Config.Bind("4. Visuals", "ShowVisualGrid", true,
                "Draw the grid around the aim point.");
            ShowFootprint = Config.Bind("4. Visuals", "ShowFootprint", true,
                "Outline the ghost's footprint on the grid.");
            GridColorHex = Config.Bind("4. Visuals", "GridColor", "#FFFFFF99",
                "Grid line color in HEX with alpha (Default: white #FFFFFF99).");
            ActiveNodeColorHex = Config.Bind("4. Visuals", "ActiveNodeColor", "#4CFF8AFF",
                "Snap marker color in HEX with alpha (Default: green #4CFF8AFF).");
            FootprintColorHex = Config.Bind("4. Visuals", "FootprintColor", "#4CC3FFFF",
                "Footprint outline color in HEX with alpha (Default: sky blue #4CC3FFFF).");
            GridLineWidth = Config.Bind("4. Visuals", "GridLineWidth", 0.02f,
                "Grid line width in metres (0.002 to 0.1).");
            GridRadiusCells = Config.Bind("4. Visuals", "GridRadiusCells", 4f,
                "Radius of the drawn grid in cells (drawn between 1.8 and 10 m).");

            // The modules bind their own entries into the same ConfigFile, after this plug-in's
            // entries and before PatchAll.
            GuideRailModule.InitConfig(Config);
            SlopeAlignmentModule.InitConfig(Config);
            RugPlacementModule.InitConfig(Config);

            s_harmony = new Harmony(PluginGuid);
            // Applies every Harmony patch class in this assembly under an id equal to the GUID,
            // which OnDestroy uses to remove just these patches.
            s_harmony.PatchAll(typeof(BuildGridPlugin).Assembly);
        }

        private void Update()
        {
            // With the mod off, no hotkey is read and the rotation step is not pushed to the
            // player; all static fields keep their last values.
            if (!ModEnabled.Value)
            {
                return;
            }

            // GetKeyDown is true only on the frame the key goes down, so holding G toggles the
            // grid once.
            if (Input.GetKeyDown(ToggleGridKey.Value))
            {
                IsGridActive = !IsGridActive;
            }

            if (Input.GetKeyDown(CycleGridSizeKey.Value))
            {
                CurrentGridSize = NextStep(s_gridSizes, CurrentGridSize);
            }

            if (Input.GetKeyDown(CycleRotationKey.Value))
            {
                CurrentRotationDegrees = NextStep(s_rotationSteps, CurrentRotationDegrees);
            }

            // Written every frame rather than only on a J press, so a local player that appears
            // later still gets the current step on the next frame.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_placeRotationDegrees = CurrentRotationDegrees;
            }

            if (Input.GetKeyDown(ToggleSnapTargetKey.Value))
            {
                IsSnapToCenter = !IsSnapToCenter;
            }

            // The modules read their own hotkeys after the grid's, and they are skipped as well
            // while ModEnabled is off.
            GuideRailModule.HandleInput();
            RugPlacementModule.HandleInput();
        }

        private void OnDestroy()
        {
            // UnpatchAll with this id removes only the patches made under this GUID and leaves
            // other plug-ins' patches on the same methods in place.
            s_harmony.UnpatchAll(s_harmony.Id);
            GridRenderer.Destroy();
            GuideRailModule.Reset();
            SlopeAlignmentModule.Reset();
            RugPlacementModule.Reset();
        }

        /// <summary>
        /// Array.IndexOf compares floats exactly. For sizes, 1 is at index 2, so the next size is 2
        /// m, and 2 wraps to 0.25. A value not on the ladder gives -1, so the step jumps to the
        /// first rung.
        /// </summary>
        private static float NextStep(float[] ladder, float current)
        {
            return ladder[(Array.IndexOf(ladder, current) + 1) % ladder.Length];
        }

        /// <summary>The colour that the text names ("#RRGGBBAA"), or fallback when it names none.</summary>
        public static Color ParseColor(string hex, Color fallback)
        {
            Color color;
            // The default grid colour "#FFFFFF99" gives white with alpha 0x99 = 153/255 = 0.6.
            // Text that cannot be parsed, such as "#12345" with five digits, returns the fallback.
            return ColorUtility.TryParseHtmlString(hex, out color) ? color : fallback;
        }

        public static void Log(string message)
        {
            // The logger is null until Awake has run, so messages sent earlier are dropped.
            if (s_logger != null)
            {
                s_logger.LogInfo(message);
            }
        }
    }
}
