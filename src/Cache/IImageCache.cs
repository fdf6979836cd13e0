namespace AdaptiveImages.Cache
{
    /// <summary>
    /// Stores processed image variants, one for each image ID and set of resize, crop, quality and
    /// thumbnail settings.
    /// </summary>
    public interface IImageCache
    {
        Task Save(Stream image, string providerName, string imageId, int? width = null, int? height = null, int? cropleft = null, int? croptop = null, int? cropright = null, int? cropbottom = null, bool thumbnail = false, int? quality = null);

        Task<(Stream? ImageStream, string? MimeType)> Load(string providerName, string imageId, int? width = null, int? height = null, int? cropleft = null, int? croptop = null, int? cropright = null, int? cropbottom = null, bool thumbnail = false, int? quality = null);

        Task Delete(string providerName, string imageId);
    }
}
