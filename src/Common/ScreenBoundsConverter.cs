/*
 * Converts a System.Drawing rectangle in device pixels into WPF device-independent units, using a
 * transform captured once from the visual's presentation source. At 150% scaling, for example, a
 * 1920-pixel width becomes 1280.
 */
using System.Windows;
using System.Windows.Media;

namespace TellaLor.Common
{
    public class ScreenBoundsConverter
    {
        private Matrix _transform;

        /// <summary>
        /// The visual must already be connected to a presentation source, because
        /// PresentationSource.FromVisual returns null otherwise.
        /// </summary>
        public ScreenBoundsConverter(Visual visual)
        {
            _transform = PresentationSource.FromVisual(visual).CompositionTarget.TransformFromDevice;
        }

        public System.Windows.Rect ConvertBounds(System.Drawing.Rectangle bounds)
        {
            var rect = new System.Windows.Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            rect.Transform(_transform);
            return rect;
        }


    }
}
