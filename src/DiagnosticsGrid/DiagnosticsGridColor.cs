/*
 * Mutable ARGB color with byte channels. The three-argument constructor makes an opaque color with
 * alpha 255, and From copies all four channels from another instance in place.
 */
namespace Braritro.Shared.DiagnosticsGrid
{
    public class DiagnosticsGridColor
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        /// <summary>
        /// This is one shared static instance, which every new grid cell references as its default
        /// foreground.
        /// </summary>
        public static DiagnosticsGridColor Black { get; } = new(0, 0, 0);

        public DiagnosticsGridColor()
        {
        }

        public DiagnosticsGridColor(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public DiagnosticsGridColor(byte r, byte g, byte b)
        {
            A = 255;
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// Copies the channels instead of swapping references, so every holder of this instance
        /// sees the new color.
        /// </summary>
        public void From(DiagnosticsGridColor other)
        {
            A = other.A;
            R = other.R;
            G = other.G;
            B = other.B;
        }
    }
}
