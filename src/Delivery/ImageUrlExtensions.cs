using AdaptiveImages.Rendering;

namespace AdaptiveImages.Delivery
{
    public static class ImageUrlExtensions
    {
        /// <summary>
        /// Scheme and host that image URLs start with, such as a CDN's; when not set, URLs are
        /// relative to the site.
        /// </summary>
        public static string? BaseUrl { get; set; }

        /// <summary>
        /// Gives the URL at which the site delivers the rendered image, such as
        /// /adaptive-images/media/a%2Fb.png?width=300&amp;height=200.
        /// </summary>
        public static string GetUrl(this ImageRenderSettings settings)
            => $"{BaseUrl?.TrimEnd('/')}/adaptive-images/{Uri.EscapeDataString(settings.Image.Provider)}/{Uri.EscapeDataString(settings.Image.Id)}?width={settings.Width}&height={settings.Height}";
    }
}
