using System.Collections.Concurrent;

namespace AdaptiveImages.Providers
{
    /// <summary>
    /// Holds the image providers that the site registers, each under its name.
    /// </summary>
    public class ImageProviderFactory
    {
        public static ImageProviderFactory Instance { get; } = new ImageProviderFactory();

        private readonly ConcurrentDictionary<string, IImageProvider> _providers = new ConcurrentDictionary<string, IImageProvider>();

        public void Register(string name, IImageProvider provider) => _providers[name] = provider;

        /// <summary>
        /// Gives the provider registered under the name, or null when there is none.
        /// </summary>
        public IImageProvider? Resolve(string name) => _providers.TryGetValue(name, out var provider) ? provider : null;
    }
}
