/*
 * Caches processed image variants as blobs in Azure Storage. Each image provider gets one
 * container, named adaptive-images- plus the provider name reduced to lowercase letters, digits
 * and hyphens. Save, Load and Delete all check the provider and image ID, then go through
 * GetContainerClient; only Save creates a missing container. ComposeBlobName builds each variant's
 * blob name from the image ID and every resize, crop, quality and thumbnail setting. So Load finds
 * a blob only when given the same settings Save used, and Delete removes all variants of an ID by
 * name prefix.
 */
using EPiServer.Logging;
using SixLabors.ImageSharp;
using System.Diagnostics;
using AdaptiveImages.Cache;
using Azure;
using Azure.Storage.Blobs;
using AdaptiveImages.Core;
using Azure.Storage.Blobs.Models;

namespace AdaptiveImages.Azure
{
    internal class AzureCache : IImageCache
    {
        /// <summary>
        /// Created once in the constructor and shared by every call; container clients are derived
        /// from it per call.
        /// </summary>
        private readonly BlobServiceClient _blobServiceClient;
        public AzureCache(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException(nameof(connectionString));
            }

            _blobServiceClient = new BlobServiceClient(connectionString);
        }

        public async Task Save(Stream image, string providerName, string imageId, int? width = null, int? height = null, int? cropleft = null, int? croptop = null, int? cropright = null, int? cropbottom = null, bool thumbnail = false, int? quality = null)
        {
            VerifyImageArguments(imageId, providerName);
            // An empty stream is rejected before any container is created or name is composed.
            if (image.Length <= 0)
            {
                throw new ArgumentNullException(nameof(image), "No image bytes");
            }

            // Saving is the only path that creates the provider's container.
            var containerClient = await GetContainerClient(providerName, true);

            var blobName = ComposeBlobName(imageId, width, height, cropleft, croptop, cropright, cropbottom, thumbnail, quality);
            try
            {
                // Rewinds because the caller may have just written the processed image into the
                // stream, leaving its position at the end.
                image.Position = 0;
                // Without an overwrite option the upload fails when the blob already exists, so
                // the first variant stored under a name is kept.
                await containerClient.GetBlobClient(blobName).UploadAsync(image);
            }
            catch (Exception ex)
            {
                // Every upload failure is logged and swallowed, so Save never passes an upload
                // error on to its caller.
                _logger.Warning($"Tried to upload cache blob that already exists in container '{containerClient.Name}': {blobName}", ex);
            }
        }

        public async Task<(Stream? ImageStream, string? MimeType)> Load(string providerName, string imageId, int? width = null, int? height = null, int? cropleft = null, int? croptop = null, int? cropright = null, int? cropbottom = null, bool thumbnail = false, int? quality = null)
        {
            VerifyImageArguments(imageId, providerName);
            var blobName = ComposeBlobName(imageId, width, height, cropleft, croptop, cropright, cropbottom, thumbnail, quality);

            // Passing false means a lookup never creates a container; a missing container is
            // treated as a plain cache miss.
            var containerClient = await GetContainerClient(providerName, false);
            if (!await containerClient.ExistsAsync())
            {
                return (null, null);
            }

            try
            {
                // Opens a read stream instead of downloading the whole blob; a blob that does not
                // exist surfaces as a 404 handled below.
                var stream = await containerClient.GetBlobClient(blobName).OpenReadAsync(new BlobOpenReadOptions(false));
                string? mimeType = null;

                try
                {
                    // Format detection reads from the stream, and a failure here only leaves the
                    // MIME type null instead of failing the load.
                    mimeType = (await Image.DetectFormatAsync(stream))?.DefaultMimeType;
                } 
                catch (Exception)
                {
                    _logger.Warning($"Failed to detect MIME type for cached image with ID {imageId} from provider {providerName}");
                }

                // Rewinds after detection so the caller reads the image from its first byte.
                stream.Position = 0;

                return (stream, mimeType);
            }
            catch (RequestFailedException ex)
            {
                // Only a missing blob counts as a miss; every other storage error propagates to
                // the caller.
                if (ex.Status == 404)
                {
                    return (null, null);
                }

                throw;
            }
        }

        private static void VerifyImageArguments(string imageId, string providerName)
        {
            if (string.IsNullOrWhiteSpace(imageId))
            {
                throw new ArgumentNullException(nameof(imageId));
            }

            if (string.IsNullOrWhiteSpace(providerName))
            {
                throw new ArgumentNullException(nameof(providerName));
            }
        }

        /// <summary>
        /// Slashes and backslashes in the ID become underscores, and a null setting prints as
        /// nothing. For example, imageId "a/b" with width 300, quality 80 and thumbnail true, all
        /// else null, gives a_b_w-300_h-_cl-_ct-_cr-_cb-_q-80_thumb.cache.
        /// </summary>
        private static string ComposeBlobName(string imageId, int? width = null, int? height = null, int? cropleft = null, int? croptop = null, int? cropright = null, int? cropbottom = null, bool thumbnail = false, int? quality = null) 
            => $"{imageId.Trim().Replace("/", "_").Replace("\\", "_")}_w-{width}_h-{height}_cl-{cropleft}_ct-{croptop}_cr-{cropright}_cb-{cropbottom}{(quality.HasValue ? $"_q-{quality.Value}" : "")}{(thumbnail ? "_thumb" : string.Empty)}.cache";

        /// <summary>
        /// Keeps only letters, digits and hyphens, then lowercases, so "My_Provider.1" becomes
        /// "myprovider1"; a name with none of those characters throws.
        /// </summary>
        private string MakeValidAzureResourceName(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                throw new ArgumentNullException("Original string may not be empty");
            }

            string newString = "";
            foreach (char character in str)
            {
                if (char.IsDigit(character) || char.IsLetter(character) || character == '-')
                {
                    newString += character;
                }
            }

            if (string.IsNullOrWhiteSpace(newString))
            {
                throw new AdaptiveImagesException("Unable to convert specified string to a valid Azure resource name: " + str);
            }

            return newString.ToLower();
        }

        internal async Task<BlobContainerClient> GetContainerClient(string providerName, bool createIfNotExists)
        {
            if (_blobServiceClient == null)
            {
                throw new AdaptiveImagesException("Blob service client may not be null");
            }

            var validProviderName = MakeValidAzureResourceName(providerName);
            // Two providers whose names reduce to the same string share one container.
            var container = _blobServiceClient.GetBlobContainerClient("adaptive-images-" + validProviderName);

            if (createIfNotExists)
            {
                await container.CreateIfNotExistsAsync();
            }

            return container;
        }

        private readonly ILogger _logger = LogManager.GetLogger(typeof(AzureCache));

        public async Task Delete(string providerName, string imageId)
        {
            _logger.Debug($"Clearing Azure blob storage cache for image with ID {imageId} from image provider {providerName}..."); 
            if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(imageId))
            {
                throw new ArgumentNullException(nameof(imageId), "Missing image provider name and/or image ID");
            }

            try
            {
                var containerClient = await GetContainerClient(providerName, false);
                // A missing container holds no variants, so there is nothing to delete.
                if (!await containerClient.ExistsAsync())
                {
                    return;
                }

                int blobsDeleted = 0;
                // The prefix repeats ComposeBlobName's ID cleanup and adds the _w- that follows
                // it, so every size, crop, quality and thumbnail variant of the ID is listed, but
                // not those of a longer ID such as a_b or a/b when deleting a.
                await foreach (var blob in containerClient.GetBlobsAsync(prefix: imageId.Trim().Replace("/", "_").Replace("\\", "_") + "_w-"))
                {
                    var blobClient = containerClient.GetBlobClient(blob.Name);
                    _logger.Debug("Deleting cached image: " + blob.Name + "...");
                    // Blobs are deleted one at a time while the listing is enumerated, so a
                    // failure partway leaves the remaining variants in place.
                    await blobClient.DeleteAsync();
                    blobsDeleted++;
                }
                _logger.Debug($"Deleted {blobsDeleted} {(blobsDeleted == 1 ? "blob" : "blobs")} from Azure blog storage cache");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to remove image from Azure blob storage cache", ex);
                // Unlike in Save, failures here are logged and then rethrown.
                throw;
            }
        }
    }
}
