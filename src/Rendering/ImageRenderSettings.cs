using AdaptiveImages.Models;

namespace AdaptiveImages.Rendering
{
    /// <summary>
    /// How one image is rendered: the image and its target size, which starts as the original size.
    /// </summary>
    public class ImageRenderSettings
    {
        public ImageRenderSettings(SingleImage image)
        {
            Image = image;
            Width = image.Width;
            Height = image.Height;
        }

        public SingleImage Image { get; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Makes the target size fit within max by max, keeping the aspect ratio; an image that
        /// already fits keeps its size, so it is never enlarged.
        /// </summary>
        public void ResizeToMax(int max)
        {
            var scale = Math.Min(1d, Math.Min((double)max / Image.Width, (double)max / Image.Height));
            Width = (int)Math.Round(Image.Width * scale);
            Height = (int)Math.Round(Image.Height * scale);
        }
    }
}
