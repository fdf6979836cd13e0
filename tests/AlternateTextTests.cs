/*
 * Drives the alternate text generator end to end over a local site. The generator's render URL is
 * downloaded over HTTP by the vision client, which captions the image from its real format and
 * size, and the translator marks non-English text with its language. The fixture serves the images
 * and registers itself as the "test" provider. Each test builds its own service provider, points
 * the static service locator at it and records every log level written, so the returned text and
 * the logged severity are checked together.
 */
using System.Globalization;
using AdaptiveImages.Delivery;
using AdaptiveImages.Models;
using AdaptiveImages.Providers;
using AdaptiveImages.Providers.AlternateText;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace AdaptiveImages.Azure.Tests
{
    /// <summary>
    /// A small site on 127.0.0.1 that serves the render URLs of the "test" provider's images:
    /// photo.png is a 40 by 30 PNG, text.png holds text, and any other ID is not found.
    /// </summary>
    public sealed class SiteFixture : IImageProvider, IAsyncDisposable
    {
        private readonly WebApplication _site;

        /// <summary>
        /// Constructors cannot await, so the site is started by blocking; the PNG is encoded once
        /// and every request for photo.png gets a copy of its bytes.
        /// </summary>
        public SiteFixture()
        {
            var png = new MemoryStream();
            new Image<Rgba32>(40, 30).SaveAsPng(png);
            _site = WebApplication.Create();
            // Port 0 lets the system pick a free port; once started, Urls holds the bound address,
            // which Url captures.
            _site.Urls.Add("http://127.0.0.1:0");
            // text.png answers with plain text instead of image bytes, so the caption step meets
            // content that is no image; unknown IDs give 404.
            _site.MapGet("/adaptive-images/test/{id}", (string id) => id switch
            {
                "photo.png" => Results.Bytes(png.ToArray(), "image/png"),
                "text.png" => Results.Text("no image"),
                _ => Results.NotFound()
            });
            _site.StartAsync().GetAwaiter().GetResult();
            Url = _site.Urls.First();
            // Registered in the shared static factory so the generator can resolve the "test"
            // provider by name.
            ImageProviderFactory.Instance.Register("test", this);
        }

        public string Url { get; }

        /// <summary>
        /// Every ID, even a missing one, gets 40 by 30, so missing.png fails only when its URL is
        /// downloaded, not when the provider is asked.
        /// </summary>
        public Task<SingleImage> GetAsync(string id) => Task.FromResult(new SingleImage { Id = id, Provider = "test", Width = 40, Height = 30 });

        public ValueTask DisposeAsync() => _site.DisposeAsync();
    }

    public class AlternateTextTests : IClassFixture<SiteFixture>, ILoggerProvider, ILogger
    {
        private readonly SiteFixture _site;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IAlternateTextGenerator _generator;
        private readonly List<LogLevel> _logged = new List<LogLevel>();

        public AlternateTextTests(SiteFixture site)
        {
            _site = site;
            var services = new ServiceCollection()
                .AddLogging(logging => logging.AddProvider(this))
                .AddHttpContextAccessor()
                .AddAzureAlternateTextGenerator(site.Url, "key")
                .BuildServiceProvider();
            // Injected services read this static provider, so it must point at this test's
            // container before the generator runs.
            ServiceLocator.Current = services;
            _httpContextAccessor = services.GetRequiredService<IHttpContextAccessor>();
            _generator = services.GetRequiredService<IAlternateTextGenerator>();
            // UrlResolver.Current is shared across tests; clearing it keeps one test's start page
            // URL from giving another a host.
            UrlResolver.Current.StartPageUrl = string.Empty;
        }

        /// <summary>
        /// Gives the generator a current request whose scheme and host are the fixture site's, so a
        /// relative image URL becomes absolute on that site.
        /// </summary>
        private void SetCurrentRequest()
        {
            var url = new Uri(_site.Url);
            _httpContextAccessor.HttpContext = new DefaultHttpContext { Request = { Scheme = url.Scheme, Host = new HostString(url.Authority) } };
        }

        [Fact]
        public async Task GeneratesTextForTheImageOfTheCurrentSite()
        {
            SetCurrentRequest();

            Assert.Equal("A 40 by 30 png image.", await _generator.GenerateAsync("photo.png", "test", CultureInfo.GetCultureInfo("en-US")));
        }

        [Fact]
        public async Task WithoutARequestTheStartPageUrlGivesTheHost()
        {
            // With no request, no start page URL and no base URL there is no host to make the URL
            // absolute, so no text is made.
            Assert.Null(await _generator.GenerateAsync("photo.png", "test", CultureInfo.GetCultureInfo("en-US")));

            // The /start path is dropped: were it kept, the route would not match and the download
            // would give 404.
            UrlResolver.Current.StartPageUrl = _site.Url + "/start";

            Assert.Equal("A 40 by 30 png image.", await _generator.GenerateAsync("photo.png", "test", CultureInfo.GetCultureInfo("en-US")));
        }

        [Fact]
        public async Task AbsoluteUrlsAreFetchedByTheVisionService()
        {
            // With no request and no start page URL set, the base URL alone must make the URL
            // absolute.
            ImageUrlExtensions.BaseUrl = _site.Url;
            try
            {
                Assert.Equal("A 40 by 30 png image.", await _generator.GenerateAsync("photo.png", "test", CultureInfo.GetCultureInfo("en-US")));
            }
            finally
            {
                ImageUrlExtensions.BaseUrl = null;
            }
        }

        /// <summary>
        /// sv-SE is sent as neutral "sv", which the translator accepts; English cultures and null
        /// skip translation; the invariant culture from "" makes translation fail, logged as Error,
        /// while the English caption is still returned.
        /// </summary>
        [Theory]
        [InlineData("sv-SE", "[sv] a 40 by 30 png image.", LogLevel.Information)]
        [InlineData("en-GB", "A 40 by 30 png image.", LogLevel.Information)]
        [InlineData(null, "A 40 by 30 png image.", LogLevel.Information)]
        [InlineData("", "A 40 by 30 png image.", LogLevel.Error)]
        public async Task NonEnglishCulturesAreTranslatedFallingBackToEnglish(string? culture, string expected, LogLevel mostSevere)
        {
            SetCurrentRequest();

            Assert.Equal(expected, await _generator.GenerateAsync("photo.png", "test", culture == null ? null! : CultureInfo.GetCultureInfo(culture)));
            // LogLevel values grow with severity, so Max gives the most severe level logged; every
            // case must log something or Max throws.
            Assert.Equal(mostSevere, _logged.Max());
        }

        /// <summary>
        /// An empty ID and an unregistered provider fail with a Warning; a 404 download and a
        /// non-image answer fail at the vision call with an Error.
        /// </summary>
        [Theory]
        [InlineData("", "test", LogLevel.Warning)]
        [InlineData("photo.png", "unregistered", LogLevel.Warning)]
        [InlineData("missing.png", "test", LogLevel.Error)]
        [InlineData("text.png", "test", LogLevel.Error)]
        public async Task FailuresGiveNullAndAreLogged(string imageId, string provider, LogLevel logged)
        {
            SetCurrentRequest();

            Assert.Null(await _generator.GenerateAsync(imageId, provider, CultureInfo.GetCultureInfo("en-US")));
            Assert.Equal(logged, _logged.Max());
        }

        /// <summary>
        /// The class is its own logger provider and logger, so entries of every category land in
        /// _logged.
        /// </summary>
        ILogger ILoggerProvider.CreateLogger(string categoryName) => this;

        void IDisposable.Dispose()
        {
        }

        IDisposable? ILogger.BeginScope<TState>(TState state) => null;

        bool ILogger.IsEnabled(LogLevel logLevel) => true;

        void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => _logged.Add(logLevel);
    }
}
