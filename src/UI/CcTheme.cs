/*
 * The overlay's palette. Fade keeps a colour's hue and scales its alpha.
 */
using UnityEngine;

namespace PriroTia.UI
{
    public static class CcTheme
    {
        public static readonly Color Teal200 = Rgb(0x4F, 0xD1, 0xC5);
        public static readonly Color Red200 = Rgb(0xF2, 0x6D, 0x6D);
        public static readonly Color White100 = Rgb(0xFF, 0xFF, 0xFF);
        public static readonly Color White200 = Rgb(0xE6, 0xE8, 0xEE);
        public static readonly Color White300 = Rgb(0xB8, 0xBD, 0xC9);
        public static readonly Color Yellow300 = Rgb(0xF5, 0xC5, 0x42);
        public static readonly Color Royal50 = Rgb(0x5B, 0x6C, 0xF5);
        public static readonly Color Slate500 = Rgb(0x2E, 0x33, 0x47);
        public static readonly Color Slate600 = Rgb(0x23, 0x27, 0x38);
        public static readonly Color Slate800 = Rgb(0x14, 0x16, 0x21);
        public static readonly Color Blurple200 = Rgb(0xA5, 0xAE, 0xFF);

        public static Color Fade(Color color, float alpha)
        {
            // Multiplies the existing alpha instead of replacing it, so fades compound:
            // Fade(Fade(c, 0.5f), 0.5f) keeps a quarter of c's alpha, and an alpha argument of 1
            // returns the colour unchanged.
            return new Color(color.r, color.g, color.b, color.a * alpha);
        }

        private static Color Rgb(int r, int g, int b)
        {
            // Maps each 0–255 channel into Unity's 0–1 range at full opacity; a channel of 128,
            // for example, becomes about 0.502.
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }
    }
}
