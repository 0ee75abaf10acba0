/*
 * Fixed RGB colours shared by the dialogs: Text and Muted for copy, Ok, Warn and Error for status,
 * and Link for links.
 */
using System.Drawing;

namespace Calvedor.Sw.Ui
{
    public static class UiColor
    {
        public static readonly Color Text = Color.FromArgb(33, 37, 41);
        public static readonly Color Muted = Color.FromArgb(108, 117, 125);
        public static readonly Color Ok = Color.FromArgb(25, 135, 84);
        public static readonly Color Error = Color.FromArgb(200, 35, 51);
        public static readonly Color Warn = Color.FromArgb(176, 112, 0);
        public static readonly Color Link = Color.FromArgb(13, 110, 253);
    }
}
