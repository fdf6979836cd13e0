/*
 * Produces alternate text by resolving the image through its provider, building a render URL, and
 * asking Azure AI Vision for an English caption. Relative render URLs are made absolute from the
 * current request or the start page URL; those images are downloaded here and sent as bytes.
 * Absolute URLs are fetched by the vision service itself. For non-English cultures the caption is
 * translated through Azure AI Translation, then capitalised and given a closing period. Every
 * failure is logged and yields null, except in translation, which falls back to the untranslated
 * caption.
 */
using Azure;
using Azure.AI.Translation.Text;
using AdaptiveImages.Delivery;
using AdaptiveImages.Models;
using AdaptiveImages.Providers;
using AdaptiveImages.Providers.AlternateText;
using AdaptiveImages.Rendering;
using Azure.AI.Vision.ImageAnalysis;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;


namespace AdaptiveImages.Azure
{
    public class VisionAlternateTextGenerator : IAlternateTextGenerator
    {
        /// <summary>
        /// Injected resolves the service through the EPiServer service locator on access, so these
        /// static fields need no constructor injection.
        /// </summary>
        private static readonly Injected<IHttpContextAccessor> _httpContext;
        private static readonly Injected<ILogger<VisionAlternateTextGenerator>> _logger;
        private readonly ImageAnalysisClient _imageAnalysisClient;
        private readonly TextTranslationClient _translationClient;
        /// <summary>
        /// One client is kept for the instance's lifetime and reused for every image download.
        /// </summary>
        private readonly HttpClient _httpClient;

        public VisionAlternateTextGenerator(string endpoint, string key)
        {
            _imageAnalysisClient = new ImageAnalysisClient(new Uri(endpoint), new AzureKeyCredential(key));
            _httpClient = new HttpClient();
            _translationClient = new TextTranslationClient(new AzureKeyCredential(key), new Uri(endpoint), "global", null);
        }

        public virtual async Task<string?> GenerateAsync(string imageId, string provider, CultureInfo language)
        {
            // Declared outside the try so the catch block can log whatever URL was reached; it
            // stays null if the failure came earlier.
            Uri? imageUrl = null;

            if (string.IsNullOrWhiteSpace(imageId) || string.IsNullOrWhiteSpace(provider))
            {
                _logger.Service.LogWarning("Unable to generate alternate text as image ID or provider name was not specified.");
                return null;
            }

            try
            {
                var imageProvider = ImageProviderFactory.Instance.Resolve(provider);
                if (imageProvider == null)
                {
                    _logger.Service.LogWarning("Unable to generate alternate text as specified image provider '{ProviderName}' is not registered.", provider);
                    return null;
                }

                var asset = await imageProvider.GetAsync(imageId);

                var imageSettings = new SingleImage
                {
                    Id = asset.Id,
                    Provider = asset.Provider,
                    Width = asset.Width,
                    Height = asset.Height
                };

                var imageRenderSettings = new ImageRenderSettings(imageSettings);
                // The render settings copy the asset's ID, provider and dimensions and get
                // ResizeToMax(2000) before the URL is taken.
                imageRenderSettings.ResizeToMax(2000);

                if (!Uri.TryCreate(imageRenderSettings.GetUrl(), UriKind.RelativeOrAbsolute, out imageUrl))
                {
                    _logger.Service.LogWarning("Unable to determine image URL for image {ImageId} from provider {ImageProvider}.", imageId, provider);
                    return null;
                }

                // Captured before the URL is rewritten below, because afterwards every URL is
                // absolute and relative ones could no longer be told apart.
                var requiresExplicitDownload = !imageUrl.IsAbsoluteUri;

                if (!imageUrl.IsAbsoluteUri)
                {
                    string? scheme = null;
                    string? hostName = null;

                    // The request is null when there is no current HTTP context; the start page
                    // URL then supplies scheme and host.
                    var request = _httpContext.Service.HttpContext?.Request;
                    if (request != null)
                    {
                        _logger.Service.LogDebug("Resolving hostname from current request context...");
                        scheme = request.Scheme;
                        hostName = request.Host.Value;
                        _logger.Service.LogDebug("Resolved base URL from request context: {Scheme}://{Host}", scheme, hostName);
                    }
                    else
                    {
                        _logger.Service.LogDebug("Resolving hostname from site definition...");
                        var url = new Uri(UrlResolver.Current.GetUrl(ContentReference.StartPage));
                        scheme = url.Scheme;
                        hostName = url.Authority;
                        _logger.Service.LogDebug("Resolved base URL from site definition: {Scheme}://{Host}", scheme, hostName);
                    }

                    if (string.IsNullOrWhiteSpace(scheme) || string.IsNullOrWhiteSpace(hostName))
                    {
                        _logger.Service.LogWarning("Unable to resolve scheme and host for constructing absolute image URL.");
                        return null;
                    }

                    imageUrl = new Uri($"{scheme}://{hostName}{imageUrl}", UriKind.Absolute);
                }

                _logger.Service.LogInformation("Generating alternate text for image URL: {ImageUrl}", imageUrl);

                ImageAnalysisResult analysis;
                if (requiresExplicitDownload)
                {
                    // For a relative render URL the bytes are fetched here and sent as binary
                    // data, instead of letting the vision service fetch the URL.
                    var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                    _logger.Service.LogDebug("Sending image data to Azure AI Vision...");
                    // The caption is always requested in English; the translation step below
                    // handles other languages.
                    analysis = (await _imageAnalysisClient.AnalyzeAsync(new BinaryData(imageBytes), VisualFeatures.Caption, new ImageAnalysisOptions { GenderNeutralCaption = true, Language = "en" })).Value;

                }
                else
                {
                    _logger.Service.LogDebug("Azure AI Vision is retrieving image from {ImageUrl}...", imageUrl);
                    analysis = (await _imageAnalysisClient.AnalyzeAsync(imageUrl, VisualFeatures.Caption, new ImageAnalysisOptions { GenderNeutralCaption = true, Language = "en" })).Value;
                }

                var text = analysis.Caption.Text;
                _logger.Service.LogDebug("Generated alternate text with confidence of {Confidence}", analysis.Caption.Confidence.ToString("F4"));

                // A null culture or any English culture skips translation.
                if (language != null && language.TwoLetterISOLanguageName != "en")
                {
                    text = await Translate(text, language);
                }


                // Captions of two characters or fewer give null. Otherwise the first letter is
                // uppercased and a period added, so "a dog on a beach" becomes "A dog on a
                // beach.".
                return text.Length <= 2 ? null : char.ToUpper(text[0]) + text.Substring(1, text.Length - 1) + ".";
            }
            catch (Exception ex)
            {
                // Provider, download, analysis and translation-client errors all end here and fall
                // through to return null.
                _logger.Service.LogError(ex, "Failed to generate alternate text for image URL: {ImageUrl}", imageUrl);
            }

            return null;
        }

        /// <summary>
        /// Targets the culture's two-letter language code and returns the first translation of the
        /// first result.
        /// </summary>
        protected virtual async Task<string> Translate(string text, CultureInfo language)
        {

                try
                {
                _logger.Service.LogInformation("Translating image description into {Language}...", language.DisplayName);
                var response = await _translationClient.TranslateAsync(new TextTranslationTranslateOptions(language.TwoLetterISOLanguageName, text));

                return response.Value[0].Translations[0].Text;
                }
                catch (Exception ex)
                {
                _logger.Service.LogError(ex, "Failed to translate info {Language}.", language.DisplayName);
                // On failure the untranslated English caption is returned, so GenerateAsync still
                // produces text.
                return text;
                }
            }
    }

}
