using System.Globalization;

namespace AdaptiveImages.Providers.AlternateText
{
    public interface IAlternateTextGenerator
    {
        /// <summary>
        /// Gives alternate text for the image in the given language, or null when none could be made.
        /// </summary>
        Task<string?> GenerateAsync(string imageId, string provider, CultureInfo language);
    }
}
