/*
 * Message-only exception; the cache throws it for provider name "_.".
 */
namespace AdaptiveImages.Core
{
    public class AdaptiveImagesException : Exception
    {
        public AdaptiveImagesException(string message) : base(message)
        {
        }
    }
}
