/*
 * Checks that the two registration extensions put their services in place, and the rendering
 * helpers that fit a size within a maximum and build the render URL.
 */
using AdaptiveImages.Azure;
using AdaptiveImages.Cache;
using AdaptiveImages.Delivery;
using AdaptiveImages.Models;
using AdaptiveImages.Providers.AlternateText;
using AdaptiveImages.Rendering;
using Microsoft.Extensions.DependencyInjection;

// The URL and service locator settings are static, so tests that set them must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdaptiveImages.Azure.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void AddAzureImageCacheReplacesTheRegisteredCache()
        {
            // This earlier cache throws if ever resolved, so the test fails should it survive the
            // later registration.
            var services = new ServiceCollection().AddSingleton<IImageCache>(_ => throw new InvalidOperationException("replaced cache resolved"));

            services.AddAzureImageCache("UseDevelopmentStorage=true");

            // Exactly one IImageCache descriptor remains, so the old one is replaced, not shadowed
            // by a second.
            Assert.Single(services, descriptor => descriptor.ServiceType == typeof(IImageCache));
            Assert.Equal("AzureCache", services.BuildServiceProvider().GetRequiredService<IImageCache>().GetType().Name);
        }

        [Fact]
        public void AddAzureImageCacheRefusesAnEmptyConnectionString()
        {
            // An empty connection string is refused at registration, before anything is resolved.
            Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddAzureImageCache(""));
        }

        [Fact]
        public void AddAzureAlternateTextGeneratorRegistersTheGenerator()
        {
            var provider = new ServiceCollection().AddAzureAlternateTextGenerator("http://localhost/", "key").BuildServiceProvider();

            Assert.IsType<VisionAlternateTextGenerator>(provider.GetRequiredService<IAlternateTextGenerator>());
        }
    }

    public class RenderingTests
    {
        [Theory]
        [InlineData(4000, 3000, 2000, 1500)]
        [InlineData(1000, 3000, 667, 2000)]
        [InlineData(40, 30, 40, 30)]
        public void ResizeToMaxFitsKeepingAspectRatioWithoutEnlarging(int width, int height, int expectedWidth, int expectedHeight)
        {
            // With max 2000: 4000 by 3000 scales by min(1, 0.5, 0.667) = 0.5 to 2000 by 1500; 1000
            // by 3000 by 0.667 to 666.7, rounded to 667, and 2000; 40 by 30 by the cap of 1,
            // unchanged.
            var settings = new ImageRenderSettings(new SingleImage { Id = "a", Provider = "p", Width = width, Height = height });

            settings.ResizeToMax(2000);

            Assert.Equal((expectedWidth, expectedHeight), (settings.Width, settings.Height));
        }

        [Theory]
        [InlineData(null, "/adaptive-images/media/a%2Fb%20c.png?width=40&height=30")]
        [InlineData("https://cdn.example/", "https://cdn.example/adaptive-images/media/a%2Fb%20c.png?width=40&height=30")]
        public void GetUrlIsRelativeUnlessABaseUrlIsSet(string? baseUrl, string expected)
        {
            ImageUrlExtensions.BaseUrl = baseUrl;
            try
            {
                // The ID "a/b c.png" is escaped whole, / as %2F and the space as %20; the base
                // URL's trailing slash is trimmed so no double slash appears; width and height
                // stay the original 40 by 30.
                var settings = new ImageRenderSettings(new SingleImage { Id = "a/b c.png", Provider = "media", Width = 40, Height = 30 });

                Assert.Equal(expected, settings.GetUrl());
            }
            finally
            {
                // Reset in finally so a failed assertion cannot leave a base URL for later tests.
                ImageUrlExtensions.BaseUrl = null;
            }
        }
    }
}
