/*
 * Stores a color's alpha, red, green and blue bytes twice: as public byte fields and inside a
 * Color value. Each constructor and SetColor write every channel to both copies so they agree, but
 * code that writes one public field directly leaves the other copy unchanged.
 */
using System.Windows.Media;

namespace App
{
    public class ColorChannels
    {
        public ColorChannels()
        {
            // Chained assignment sets all four byte fields to zero.
            this.Alpha = (this.Red = (this.Green = (this.Blue = 0)));
            this.ColorValue = default(Color);
            this.ColorValue.A = (byte)0;
            this.ColorValue.R = (byte)0;
            this.ColorValue.G = (byte)0;
            this.ColorValue.B = (byte)0;
        }

        public ColorChannels(byte alpha, byte red, byte green, byte blue)
        {
            this.ColorValue = default(Color);
            // An assignment expression yields the stored byte, so each line writes the same value
            // to the field and to the matching Color channel.
            this.ColorValue.A = (this.Alpha = alpha);
            this.ColorValue.R = (this.Red = red);
            this.ColorValue.G = (this.Green = green);
            this.ColorValue.B = (this.Blue = blue);
        }

        public ColorChannels(Color color)
        {
            this.Alpha = color.A;
            this.ColorValue.A = this.Alpha;
            this.Red = color.R;
            this.ColorValue.R = this.Red;
            this.Green = color.G;
            this.ColorValue.G = this.Green;
            this.Blue = color.B;
            this.ColorValue.B = this.Blue;
        }

        public void SetColor(Color color)
        {
            this.Alpha = color.A;
            this.ColorValue.A = this.Alpha;
            this.Red = color.R;
            this.ColorValue.R = this.Red;
            this.Green = color.G;
            this.ColorValue.G = this.Green;
            this.Blue = color.B;
            this.ColorValue.B = this.Blue;
        }

        public byte Alpha;

        public byte Red;

        public byte Green;

        public byte Blue;

        /// <summary>
        /// Because this is a field rather than a property, the struct's channels such as
        /// ColorValue.A can be assigned in place.
        /// </summary>
        public Color ColorValue;
    }
}
