namespace AdaptiveImages.Models
{
    /// <summary>
    /// One image of a provider, with its original dimensions in pixels.
    /// </summary>
    public class SingleImage
    {
        public string Id { get; set; } = string.Empty;

        public string Provider { get; set; } = string.Empty;

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
