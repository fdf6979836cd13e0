/*
 * Stand-in for the Azure AI Vision image analysis client library, which no package registry here
 * serves; the service is a model that nothing here can run. Its caption is computed from the image
 * it receives: the format, width and height that ImageSharp reads, such as "a 40 by 30 png image".
 * Bytes that are no image are refused as the service refuses them, with status 400.
 */
using SixLabors.ImageSharp;

namespace Azure.AI.Vision.ImageAnalysis
{
    [Flags]
    public enum VisualFeatures
    {
        Caption = 1
    }

    public class ImageAnalysisOptions
    {
        public bool? GenderNeutralCaption { get; set; }

        public string? Language { get; set; }
    }

    public record CaptionResult(string Text, float Confidence);

    public record ImageAnalysisResult(CaptionResult Caption);

    public class ImageAnalysisClient
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        public ImageAnalysisClient(Uri endpoint, AzureKeyCredential credential)
        {
        }

        /// <summary>
        /// Downloads the image from the URL, as the service does, then analyses it.
        /// </summary>
        public async Task<Response<ImageAnalysisResult>> AnalyzeAsync(Uri imageUrl, VisualFeatures visualFeatures, ImageAnalysisOptions options)
            => await AnalyzeAsync(new BinaryData(await HttpClient.GetByteArrayAsync(imageUrl)), visualFeatures, options);

        public Task<Response<ImageAnalysisResult>> AnalyzeAsync(BinaryData imageData, VisualFeatures visualFeatures, ImageAnalysisOptions options)
        {
            var info = Image.Identify(imageData.ToArray(), out var format);
            if (info == null || format == null)
            {
                throw new RequestFailedException(400, "The image format is not supported.");
            }

            // The dimensions are read, not guessed, so the stand-in is fully confident.
            var caption = new CaptionResult($"a {info.Width} by {info.Height} {format.Name.ToLowerInvariant()} image", 1f);
            return Task.FromResult(Response.FromValue(new ImageAnalysisResult(caption), null!));
        }
    }
}
