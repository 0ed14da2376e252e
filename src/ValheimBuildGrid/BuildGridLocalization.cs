/*
 * Builds the plug-in's player-facing strings in English or Russian. The status helpers and
 * CompactKeyHint assemble their fragments through Text, OnOff, Part and Number. The language is
 * read again for every fragment and nothing is cached, so a language change shows in the next
 * string built.
 */
using System.Globalization;
using UnityEngine;

namespace ValheimBuildGrid
{
    /// <summary>
    /// The plug-in's own texts, in English, or in Russian when that is the game's language.
    /// </summary>
    public static class BuildGridLocalization
    {
        public static bool IsRussian()
        {
            // Gives false while Localization.instance is null, so any text built before the game's
            // localization exists comes out in English.
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";
        }

        /// <summary>A key as the hint bar shows it.</summary>
        public static string KeyName(KeyCode key)
        {
            // This is the plain enum name, so KeyCode.G gives "G", with no translation.
            return key.ToString();
        }

        public static string GuideRailToggleStatus(bool isActive)
        {
            return Text("Guide rail: ", "Направляющая: ") + OnOff(isActive);
        }

        public static string RugModeToggleStatus(bool isActive)
        {
            return Text("Rug pass-through: ", "Сквозь ковры: ") + OnOff(isActive);
        }

        /// <summary>
        /// The one-line key-hint bar: each key with its state. A null railKey or rugKey leaves that part out.
        /// </summary>
        public static string CompactKeyHint(string gridKey, string sizeKey, string rotationKey, string snapKey, string railKey, string rugKey,
            bool gridActive, float gridSize, float rotationDegrees, bool snapToCenter, bool railActive, bool rugActive)
        {
            // Each Part ends with four spaces as its separator. For example, with keys G, H, J and
            // K, grid on, size 0.5, rotation 22.5 and snap off, the English result is "[G] Grid:
            // ON    [H] Size: 0.5 m    [J] Rotation: 22.5°    [K] Snap: grid lines".
            string hint = Part(gridKey, Text("Grid", "Сетка"), OnOff(gridActive))
                + Part(sizeKey, Text("Size", "Размер"), Number(gridSize) + Text(" m", " м"))
                + Part(rotationKey, Text("Rotation", "Поворот"), Number(rotationDegrees) + "°")
                + Part(snapKey, Text("Snap", "Привязка"), snapToCenter ? Text("cell centres", "центры клеток") : Text("grid lines", "линии сетки"));

            if (railKey != null)
            {
                hint += Part(railKey, Text("Rail", "Направляющая"), OnOff(railActive));
            }
            if (rugKey != null)
            {
                hint += Part(rugKey, Text("Rugs", "Ковры"), OnOff(rugActive));
            }

            // Strips the separator spaces of whichever part came last, whether that is the snap,
            // rail or rug part.
            return hint.TrimEnd();
        }

        private static string Part(string key, string label, string state)
        {
            return "[" + key + "] " + label + ": " + state + "    ";
        }

        private static string OnOff(bool isActive)
        {
            return isActive ? Text("ON", "ВКЛ") : Text("OFF", "ВЫКЛ");
        }

        private static string Number(float value)
        {
            // Invariant culture keeps a dot as the decimal mark under any system locale. "0.##"
            // shows at most two decimals and drops trailing zeros, so 0.25 gives "0.25", 2 gives
            // "2" and 22.5 gives "22.5".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Text(string english, string russian)
        {
            return IsRussian() ? russian : english;
        }
    }
}
