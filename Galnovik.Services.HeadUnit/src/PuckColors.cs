/*
 * Maps each PuckColor to a new three-byte array in red, green, blue order. Off and Black both give
 * all zeros.
 */
namespace Galnovik.Services.HeadUnit
{
    public static class PuckColors
    {
        /// <summary>
        /// A fresh array is returned on every call, so a caller can change it without affecting
        /// later results.
        /// </summary>
        public static byte[] ToHexBytes(this PuckColor color)
        {
            switch (color)
            {
                case PuckColor.Off:
                    return new byte[3] { 0, 0, 0 };
                case PuckColor.GalnovikGreen:
                    return new byte[3] { 1, 170, 27 };
                case PuckColor.GalnovikOrange:
                    return new byte[3] { 252, 97, 50 };
                case PuckColor.GalnovikBlue:
                    return new byte[3] { 0, 255, 240 };
                case PuckColor.Green:
                    return new byte[3] { 0, 255, 0 };
                case PuckColor.Red:
                    return new byte[3] { 255, 0, 0 };
                case PuckColor.Blue:
                    return new byte[3] { 0, 0, 255 };
                case PuckColor.White:
                    return new byte[3] { 255, 255, 255 };
                case PuckColor.Black:
                    return new byte[3] { 0, 0, 0 };
                case PuckColor.Yellow:
                    return new byte[3] { 255, 255, 0 };
                    
            }
            // Any value without a case, such as an integer cast to PuckColor, falls through to an
            // all-zero array, the same as Off.
            return new byte[3];
        }
    }

}
