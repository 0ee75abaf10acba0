using System.Drawing;

namespace Calvedor.Sw.Ui
{
    /// <summary>The family's fonts; where Segoe UI or Consolas are missing the system substitutes its own.</summary>
    public static class UiFont
    {
        public static readonly Font Base = new Font("Segoe UI", 9f);
        public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Title = new Font("Segoe UI", 13f, FontStyle.Bold);
        public static readonly Font Hero = new Font("Segoe UI", 18f, FontStyle.Bold);
        public static readonly Font MonoSmall = new Font("Consolas", 8.25f);
        public static readonly Font MonoLarge = new Font("Consolas", 12f);
    }
}
