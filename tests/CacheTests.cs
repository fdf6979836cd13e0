/*
 * Tests the Azure blob image cache against the local storage emulator. Each provider name maps to
 * its own container, as Round_Trip.1 becomes adaptive-images-roundtrip1, and each variant to one
 * blob named from the ID and its settings. The tests check containers and blob names directly
 * through a separate BlobServiceClient, alongside the cache's own Save, Load and Delete.
 */
using AdaptiveImages.Cache;
using AdaptiveImages.Core;
using Azure.Storage.Blobs;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace AdaptiveImages.Azure.Tests
{
    /// <summary>
    /// Runs against the Azurite emulator that the test command starts; each test uses its own provider.
    /// </summary>
    public class CacheTests
    {
        private const string ConnectionString = "UseDevelopmentStorage=true";

        /// <summary>
        /// Built from a fresh service collection per test instance, so each test gets the cache
        /// that AddAzureImageCache registers.
        /// </summary>
        private readonly IImageCache _cache = new ServiceCollection().AddAzureImageCache(ConnectionString).BuildServiceProvider().GetRequiredService<IImageCache>();

        /// <summary>
        /// Returns the stream positioned at its end; the round trip passing shows Save still stores
        /// all of its bytes.
        /// </summary>
        private static MemoryStream Png(int width, int height)
        {
            var stream = new MemoryStream();
            using var image = new Image<Rgba32>(width, height);
            image.SaveAsPng(stream);
            return stream;
        }

        private static BlobContainerClient Container(string name) => new BlobServiceClient(ConnectionString).GetBlobContainerClient(name);

        /// <summary>
        /// A null stream, meaning a cache miss, fails the test here through the null-forgiving
        /// dereference.
        /// </summary>
        private static async Task<byte[]> ReadAll(Stream? stream)
        {
            var copy = new MemoryStream();
            await stream!.CopyToAsync(copy);
            return copy.ToArray();
        }

        [Fact]
        public async Task SavedVariantLoadsWithItsMimeType()
        {
            var png = Png(40, 30);

            await _cache.Save(png, "Round_Trip.1", "a/b", width: 300, quality: 80, thumbnail: true);
            var (stream, mimeType) = await _cache.Load("Round_Trip.1", "a/b", width: 300, quality: 80, thumbnail: true);

            Assert.Equal(png.ToArray(), await ReadAll(stream));
            Assert.Equal("image/png", mimeType);
            // The blob name traces the settings: ID a/b with / as _, then w-300, empty h, cl, ct,
            // cr and cb, then _q-80 and _thumb only because quality and thumbnail were given.
            Assert.True(await Container("adaptive-images-roundtrip1").GetBlobClient("a_b_w-300_h-_cl-_ct-_cr-_cb-_q-80_thumb.cache").ExistsAsync());
        }

        [Fact]
        public async Task LoadMissesOtherSettingsAndMissingContainers()
        {
            await _cache.Save(Png(40, 30), "miss", "a", width: 300);

            // Width, thumbnail and quality each take part in the key, so changing any one misses.
            Assert.Equal((null, null), await _cache.Load("miss", "a", width: 200));
            Assert.Equal((null, null), await _cache.Load("miss", "a", width: 300, thumbnail: true));
            Assert.Equal((null, null), await _cache.Load("miss", "a", width: 300, quality: 80));
            Assert.Equal((null, null), await _cache.Load("never-saved", "a"));
            // Loading for a provider never saved to misses without creating its container.
            Assert.False(await Container("adaptive-images-never-saved").ExistsAsync());
        }

        [Fact]
        public async Task DeleteRemovesEveryVariantOfTheIdOnly()
        {
            await _cache.Save(Png(40, 30), "delete", "a", width: 300);
            await _cache.Save(Png(40, 30), "delete", "a", width: 100, thumbnail: true);
            await _cache.Save(Png(40, 30), "delete", "b", width: 300);

            await _cache.Delete("delete", "a");

            var names = new List<string>();
            await foreach (var blob in Container("adaptive-images-delete").GetBlobsAsync())
            {
                names.Add(blob.Name);
            }
            // Both variants of a are gone, with and without thumbnail, while b's blob remains;
            // with no quality or thumbnail the name ends right after _cb-.
            Assert.Equal(new[] { "b_w-300_h-_cl-_ct-_cr-_cb-.cache" }, names);
            // Deleting for a provider with no container succeeds and creates none.
            await _cache.Delete("no-container", "a");
            Assert.False(await Container("adaptive-images-no-container").ExistsAsync());
        }

        [Fact]
        public async Task SaveRefusesEmptyImagesAndKeepsTheFirstVariant()
        {
            // An empty stream is refused before the container is made.
            await Assert.ThrowsAsync<ArgumentNullException>(() => _cache.Save(new MemoryStream(), "save-empty", "a"));
            Assert.False(await Container("adaptive-images-save-empty").ExistsAsync());

            var first = Png(40, 30);
            await _cache.Save(first, "save-twice", "a");
            // A second save under the same key leaves the first image in place.
            await _cache.Save(Png(20, 10), "save-twice", "a");

            Assert.Equal(first.ToArray(), await ReadAll((await _cache.Load("save-twice", "a")).ImageStream));
        }

        [Fact]
        public async Task LoadGivesNoMimeTypeForBytesThatAreNoImage()
        {
            // Any bytes are stored; only the MIME type depends on them being an image.
            await _cache.Save(new MemoryStream(new byte[] { 1, 2, 3 }), "not-image", "a");

            var (stream, mimeType) = await _cache.Load("not-image", "a");

            Assert.Equal(new byte[] { 1, 2, 3 }, await ReadAll(stream));
            Assert.Null(mimeType);
        }

        [Fact]
        public async Task BlankOrInvalidNamesAreRefused()
        {
            // Blank provider or ID names give ArgumentNullException in Save, Load and Delete; "_."
            // is not blank but has no letter or digit, and gives the library's own exception.
            await Assert.ThrowsAsync<ArgumentNullException>(() => _cache.Save(Png(4, 3), " ", "a"));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _cache.Load("blank", ""));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _cache.Delete("blank", " "));
            await Assert.ThrowsAsync<AdaptiveImagesException>(() => _cache.Save(Png(4, 3), "_.", "a"));
        }
    }
}
