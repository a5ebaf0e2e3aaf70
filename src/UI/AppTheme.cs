/*
 * Supplies the panel's palette as static properties, each choosing between a dark and a light
 * color by re-reading Rhino's dark-mode flag on every access, so callers get colors matching the
 * current appearance whenever they ask rather than values fixed at startup.
 */
using Eto.Drawing;
using Rhino.Runtime;

namespace SelvoTro.UI
{
    /// <summary>
    /// Dark/light adaptive colors for the NorviBex Rhino panel, driven by Rhino's
    /// Appearance settings.
    /// </summary>
    internal static class AppTheme
    {
        public static bool IsDarkMode => HostUtils.RunningInDarkMode;

        /// <summary>
        /// In dark mode cards are one step lighter (55) than the message-section gray (45); in
        /// light mode they are plain white.
        /// </summary>
        public static Color CardBackground => IsDarkMode
            ? Color.FromArgb(55, 55, 55)
            : Colors.White;

        public static Color CardBorder => IsDarkMode
            ? Color.FromArgb(80, 80, 80)
            : Color.FromArgb(210, 210, 210);

        /// <summary>
        /// Shared cards get a bluish tint, 40,50,65 in dark mode and near-white 250,252,255 in
        /// light mode, to tell them apart from ordinary cards.
        /// </summary>
        public static Color SharedCardBackground => IsDarkMode
            ? Color.FromArgb(40, 50, 65)
            : Color.FromArgb(250, 252, 255);

        public static Color PrimaryText => IsDarkMode
            ? Colors.White
            : Colors.Black;

        public static Color SecondaryText => IsDarkMode
            ? Color.FromArgb(180, 180, 180)
            : Colors.Gray;

        public static Color HeaderSeparator => IsDarkMode
            ? Color.FromArgb(70, 70, 70)
            : Color.FromArgb(200, 200, 200);

        public static Color SharedSeparator => IsDarkMode
            ? Color.FromArgb(80, 80, 80)
            : Color.FromArgb(180, 180, 180);

        public static Color SharedLabel => IsDarkMode
            ? Color.FromArgb(160, 160, 160)
            : Color.FromArgb(100, 100, 100);

        /// <summary>
        /// The accent is lighter in dark mode (100,160,220) than in light mode (0,100,180), keeping
        /// contrast against either background.
        /// </summary>
        public static Color AccentBlue => IsDarkMode
            ? Color.FromArgb(100, 160, 220)
            : Color.FromArgb(0, 100, 180);

        /// <summary>
        /// Solved cards use a green tint: 40,60,40 in dark mode, 245,255,245 in light mode.
        /// </summary>
        public static Color SolvedCardBackground => IsDarkMode
            ? Color.FromArgb(40, 60, 40)
            : Color.FromArgb(245, 255, 245);

        public static Color MessageSectionBackground => IsDarkMode
            ? Color.FromArgb(45, 45, 45)
            : Color.FromArgb(248, 248, 248);
    }
}
