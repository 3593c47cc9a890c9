/*
 * Shared palette: each property builds a new device RGB color on every read, from integer
 * components on a 0–255 scale.
 */
using AppKit;

namespace Lorvevo.Mac
{
    public static class LorvevoColors
    {
        #region Class Variables

        /// <summary>
        /// The three Ok shades share one hue and step darker: 72,162,179 then 59,139,154 then
        /// 40,96,106.
        /// </summary>
        public static NSColor OkColor => NSColor.FromDeviceRgb(72, 162, 179);

        public static NSColor DarkOkColor => NSColor.FromDeviceRgb(59, 139, 154);

        public static NSColor VeryDarkOkColor => NSColor.FromDeviceRgb(40, 96, 106);

        public static NSColor DeactivatedColor => NSColor.FromDeviceRgb(204, 204, 204);

        public static NSColor DeactivatedTextColor => NSColor.FromDeviceRgb(148, 148, 148);

        public static NSColor HighlightButtonColor => NSColor.FromDeviceRgb(246, 246, 246);

        public static NSColor DarkTextColor => NSColor.FromDeviceRgb(24, 28, 29);

        public static NSColor GrayTextColor => NSColor.FromDeviceRgb(112, 112, 112);

        public static NSColor PlaceholderTextColor => NSColor.FromDeviceRgb(125, 125, 125);

        /// <summary>
        /// "#D7D7D7": used for the gray lines
        /// </summary>
        public static NSColor GrayLineColor => NSColor.FromDeviceRgb(215, 215, 215);

        /// <summary>
        /// White at alpha 51 of 255, which is 0.2 opacity.
        /// </summary>
        public static NSColor DarkHighlightButtonColor => NSColor.FromDeviceRgba(255, 255, 255, 51);

        /// <summary>
        /// Black at alpha 30 of 255, about 0.12 opacity.
        /// </summary>
        public static NSColor DarkerHighlightButtonColor => NSColor.FromDeviceRgba(0, 0, 0, 30);

        public static NSColor ErrorColor => NSColor.FromDeviceRgb(243, 65, 65);

        #endregion
    }
}
