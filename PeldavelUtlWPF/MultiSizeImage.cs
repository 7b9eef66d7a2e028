using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// An Image that, for a source with several frames such as a multi-size .ico, draws the frame
    /// that best fits the size it is shown at: the smallest one at least that large, else the
    /// largest, and of those the one with the most colours.
    /// </summary>
    public class MultiSizeImage : Image
    {
        protected override void OnRender(DrawingContext dc)
        {
            BitmapFrame source = Source as BitmapFrame;
            if ( source == null || source.Decoder == null || source.Decoder.Frames.Count < 2 )
            {
                base.OnRender(dc);
                return;
            }
            double dPixels = Math.Max(RenderSize.Width, RenderSize.Height) * VisualTreeHelper.GetDpi(this).DpiScaleX;
            BitmapFrame best = source.Decoder.Frames
                .OrderBy(f => f.PixelWidth < dPixels)
                .ThenBy(f => f.PixelWidth < dPixels ? -f.PixelWidth : f.PixelWidth)
                .ThenByDescending(f => f.Format.BitsPerPixel).First();
            dc.DrawImage(best, new Rect(RenderSize));
        }
    }
}
