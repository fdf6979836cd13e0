using AdaptiveImages.Models;

namespace AdaptiveImages.Providers
{
    /// <summary>
    /// A source of images, such as a media library, registered by the site in ImageProviderFactory.
    /// </summary>
    public interface IImageProvider
    {
        /// <summary>
        /// Gives the image's ID, provider name and dimensions.
        /// </summary>
        Task<SingleImage> GetAsync(string id);
    }
}
