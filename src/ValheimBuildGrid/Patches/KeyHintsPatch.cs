/*
 * Adds one extra line of key hints just above the game's build-mode hint panel and keeps it in
 * step with the grid, rail and rug state. After each KeyHints.UpdateHints, Postfix hides the line
 * when the mod or the hints setting is off, or when the vanilla build hints are not shown.
 * Otherwise it reads two private KeyHints fields through reflection and builds the line once by
 * cloning the rotate-key label in EnsureHintUI. It rewrites the text only when a watched value
 * differs from the snapshot held in the static s_last* fields. InitReflection has to run before
 * EnsureHintUI, because the clone template comes from one of its getters.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBuildGrid
{
    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    public static class KeyHintsPatch
    {
        /// <summary>
        /// The cloned hint line and its text component are created together by EnsureHintUI. Both
        /// are dropped and rebuilt if either compares equal to null, which in Unity also covers
        /// destroyed objects.
        /// </summary>
        private static GameObject s_hintObject = null;
        private static TextMeshProUGUI s_hintText;
        /// <summary>
        /// Getters for the private KeyHints fields named in InitReflection. They stay null until
        /// the first enabled Postfix call.
        /// </summary>
        private static Func<KeyHints, GameObject> s_getBuildHints;
        private static Func<KeyHints, TextMeshProUGUI> s_getBuildRotateKey;
        /// <summary>
        /// The s_last* fields are a snapshot of every input used for the last text written. Postfix
        /// compares the live values against them so it can skip rebuilding the string on frames
        /// where nothing changed.
        /// </summary>
        private static bool s_lastGridActive = false;
        private static float s_lastGridSize = -1f;
        private static float s_lastRotationDegrees = -1f;
        private static bool s_lastSnapToCenter = false;
        private static bool s_lastRailActive = false;
        private static bool s_lastRugActive = false;
        private static bool s_lastIsRussian = false;
        private static bool s_lastRailEnabled = false;
        private static bool s_lastRugEnabled = false;
        private static KeyCode s_lastGridKey = KeyCode.None;
        private static KeyCode s_lastSizeKey = KeyCode.None;
        private static KeyCode s_lastRotationKey = KeyCode.None;
        private static KeyCode s_lastSnapKey = KeyCode.None;
        private static KeyCode s_lastRailKey = KeyCode.None;
        private static KeyCode s_lastRugKey = KeyCode.None;
        /// <summary>
        /// False until text has been written once, and reset whenever the UI is rebuilt, so a fresh
        /// label is always filled on its first visible frame.
        /// </summary>
        private static bool s_hasCachedText = false;

        private static void InitReflection()
        {
            // The null check on the first getter makes this a one-time setup. Later calls cost
            // only that check.
            if (s_getBuildHints == null)
            {
                s_getBuildHints = FastReflection.CreateGetter<KeyHints, GameObject>("m_buildHints");
                s_getBuildRotateKey = FastReflection.CreateGetter<KeyHints, TextMeshProUGUI>("m_buildRotateKey");
            }
        }

        [HarmonyPostfix]
        public static void Postfix(KeyHints __instance)
        {
            // Checked before the null-instance test so the line is hidden even on calls that would
            // otherwise bail out early.
            if (!BuildGridPlugin.ModEnabled.Value || !BuildGridPlugin.ShowKeyHints.Value)
            {
                if (s_hintObject != null && s_hintObject.activeSelf)
                {
                    s_hintObject.SetActive(false);
                }
                return;
            }

            if (__instance == null)
            {
                return;
            }

            InitReflection();

            GameObject buildHints = s_getBuildHints != null ? s_getBuildHints(__instance) : null;
            // The custom line is shown only while the vanilla build hint group is actually visible
            // in the hierarchy. This ties it to build mode without tracking that mode directly.
            if (buildHints == null || !buildHints.activeInHierarchy)
            {
                if (s_hintObject != null && s_hintObject.activeSelf)
                {
                    s_hintObject.SetActive(false);
                }
                return;
            }

            // Clear both references together so EnsureHintUI, which returns early when
            // s_hintObject is set, creates a new clone. The cache flag is cleared so the new label
            // gets its text.
            if (s_hintObject == null || s_hintText == null)
            {
                s_hintObject = null;
                s_hintText = null;
                s_hasCachedText = false;
                EnsureHintUI(__instance, buildHints);
            }

            // EnsureHintUI may create nothing, for example when the rotate-key template cannot be
            // read. In that case nothing is shown this frame and creation is retried on the next
            // call.
            if (s_hintText == null)
            {
                return;
            }

            bool railActive = GuideRailModule.IsRailActive;
            bool rugActive = RugPlacementModule.IsRugModeActive;
            bool isRussian = BuildGridLocalization.IsRussian();
            bool gridActive = BuildGridPlugin.IsGridActive;
            float gridSize = BuildGridPlugin.CurrentGridSize;
            float rotationDegrees = BuildGridPlugin.CurrentRotationDegrees;
            bool snapToCenter = BuildGridPlugin.IsSnapToCenter;
            // Both enable settings are null-checked before being read. A missing entry counts as
            // disabled, so that key is left out of the hint.
            bool railEnabled = GuideRailModule.EnableGuideRail != null && GuideRailModule.EnableGuideRail.Value;
            bool rugEnabled = RugPlacementModule.EnableRugMode != null && RugPlacementModule.EnableRugMode.Value;

            // Float state uses tolerances instead of exact equality. A grid size change from 0.5
            // to 0.5004 does not rebuild the text, but a change to 0.502 does.
            bool changed = !s_hasCachedText
                || gridActive != s_lastGridActive
                || Math.Abs(gridSize - s_lastGridSize) > 0.001f
                || Math.Abs(rotationDegrees - s_lastRotationDegrees) > 0.01f
                || snapToCenter != s_lastSnapToCenter
                || railActive != s_lastRailActive
                || rugActive != s_lastRugActive
                || isRussian != s_lastIsRussian
                || railEnabled != s_lastRailEnabled
                || rugEnabled != s_lastRugEnabled
                || BuildGridPlugin.ToggleGridKey.Value != s_lastGridKey
                || BuildGridPlugin.CycleGridSizeKey.Value != s_lastSizeKey
                || BuildGridPlugin.CycleRotationKey.Value != s_lastRotationKey
                || BuildGridPlugin.ToggleSnapTargetKey.Value != s_lastSnapKey
                || (railEnabled && GuideRailModule.ToggleGuideRailKey.Value != s_lastRailKey)
                || (rugEnabled && RugPlacementModule.ToggleRugModeKey.Value != s_lastRugKey);

            if (changed)
            {
                // A null key name is passed for a disabled feature. CompactKeyHint receives null
                // for that key in that case.
                string railKey = railEnabled ? BuildGridLocalization.KeyName(GuideRailModule.ToggleGuideRailKey.Value) : null;
                string rugKey = rugEnabled ? BuildGridLocalization.KeyName(RugPlacementModule.ToggleRugModeKey.Value) : null;

                s_hintText.text = BuildGridLocalization.CompactKeyHint(
                    BuildGridLocalization.KeyName(BuildGridPlugin.ToggleGridKey.Value),
                    BuildGridLocalization.KeyName(BuildGridPlugin.CycleGridSizeKey.Value),
                    BuildGridLocalization.KeyName(BuildGridPlugin.CycleRotationKey.Value),
                    BuildGridLocalization.KeyName(BuildGridPlugin.ToggleSnapTargetKey.Value),
                    railKey, rugKey, gridActive, gridSize, rotationDegrees, snapToCenter, railActive, rugActive);

                // The snapshot is stored only after the text is written, so a failed build leaves
                // the old snapshot and is retried.
                s_lastGridActive = gridActive;
                s_lastGridSize = gridSize;
                s_lastRotationDegrees = rotationDegrees;
                s_lastSnapToCenter = snapToCenter;
                s_lastRailActive = railActive;
                s_lastRugActive = rugActive;
                s_lastIsRussian = isRussian;
                s_lastRailEnabled = railEnabled;
                s_lastRugEnabled = rugEnabled;
                s_lastGridKey = BuildGridPlugin.ToggleGridKey.Value;
                s_lastSizeKey = BuildGridPlugin.CycleGridSizeKey.Value;
                s_lastRotationKey = BuildGridPlugin.CycleRotationKey.Value;
                s_lastSnapKey = BuildGridPlugin.ToggleSnapTargetKey.Value;
                s_lastRailKey = railEnabled ? GuideRailModule.ToggleGuideRailKey.Value : KeyCode.None;
                s_lastRugKey = rugEnabled ? RugPlacementModule.ToggleRugModeKey.Value : KeyCode.None;
                s_hasCachedText = true;
            }

            // Reached only with a non-null s_hintText, which EnsureHintUI sets only after creating
            // s_hintObject.
            if (!s_hintObject.activeSelf)
            {
                s_hintObject.SetActive(true);
            }
        }

        private static void EnsureHintUI(KeyHints keyHints, GameObject buildHints)
        {
            // Guards against a second clone while one already exists.
            if (s_hintObject != null || buildHints == null)
            {
                return;
            }

            TextMeshProUGUI template = s_getBuildRotateKey != null ? s_getBuildRotateKey(keyHints) : null;
            if (template == null)
            {
                return;
            }

            // The clone is parented next to the build hint group rather than inside it, when a
            // parent exists, so that group's own layout does not position it.
            Transform parent = buildHints.transform.parent != null ? buildHints.transform.parent : buildHints.transform;
            s_hintObject = UnityEngine.Object.Instantiate(template.gameObject, parent);
            s_hintObject.name = "BuildGrid_KeyHintBar";

            // The LayoutElement from the template is removed so that a parent layout group does
            // not override the size and anchors set below.
            LayoutElement layout = s_hintObject.GetComponent<LayoutElement>();
            if (layout != null)
            {
                UnityEngine.Object.Destroy(layout);
            }

            // Children of the template are cleared back to front so that removing one does not
            // shift the indices still to be visited. Only the text component on the root remains
            // in use.
            for (int i = s_hintObject.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(s_hintObject.transform.GetChild(i).gameObject);
            }

            RectTransform rect = s_hintObject.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                // The line is anchored to the bottom centre, 1250 by 30 units. It sits 65 units
                // above the build hints' anchored Y; for example a Y of 10 gives 75. It falls back
                // to 70 when the build hints have no RectTransform.
                rect.sizeDelta = new Vector2(1250f, 30f);
                RectTransform buildHintsRect = buildHints.GetComponent<RectTransform>();
                float posY = buildHintsRect != null ? buildHintsRect.anchoredPosition.y + 65f : 70f;
                rect.anchoredPosition = new Vector2(0f, posY);
            }

            s_hintText = s_hintObject.GetComponent<TextMeshProUGUI>();
            if (s_hintText != null)
            {
                // The text is 90 percent of the template's size, centred and unwrapped, so a long
                // hint overflows horizontally instead of breaking onto a second line.
                s_hintText.fontSize = template.fontSize * 0.9f;
                s_hintText.alignment = TextAlignmentOptions.Center;
                s_hintText.textWrappingMode = TextWrappingModes.NoWrap;
                s_hintText.overflowMode = TextOverflowModes.Overflow;
            }
        }
    }
}
