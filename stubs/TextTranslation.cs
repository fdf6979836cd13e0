/*
 * Stand-in for the Azure AI Translator client library, which no package registry here serves; the
 * service is a model that nothing here can run. Each text comes back marked with the target
 * language code, such as "[sv] a dog". A target that is no neutral culture .NET knows is refused
 * as the service refuses an unsupported language, with status 400.
 */
using System.Globalization;

namespace Azure.AI.Translation.Text
{
    public class TextTranslationClientOptions
    {
    }

    public class TextTranslationTranslateOptions
    {
        public TextTranslationTranslateOptions(string targetLanguage, string content)
        {
            TargetLanguages = new[] { targetLanguage };
            Content = new[] { content };
        }

        public IList<string> TargetLanguages { get; }

        public IList<string> Content { get; }
    }

    public record TranslationText(string TargetLanguage, string Text);

    public record TranslatedTextItem(IReadOnlyList<TranslationText> Translations);

    public class TextTranslationClient
    {
        private static readonly HashSet<string> KnownLanguages = CultureInfo.GetCultures(CultureTypes.NeutralCultures).Select(culture => culture.Name).ToHashSet();

        public TextTranslationClient(AzureKeyCredential credential, Uri endpoint, string region = "global", TextTranslationClientOptions? options = null)
        {
        }

        /// <summary>
        /// Gives one item for each text, holding one translation for each target language.
        /// </summary>
        public Task<Response<IReadOnlyList<TranslatedTextItem>>> TranslateAsync(TextTranslationTranslateOptions options)
        {
            var unknown = options.TargetLanguages.FirstOrDefault(language => !KnownLanguages.Contains(language));
            if (unknown != null)
            {
                throw new RequestFailedException(400, $"The target language is not valid: {unknown}");
            }

            IReadOnlyList<TranslatedTextItem> items = options.Content
                .Select(text => new TranslatedTextItem(options.TargetLanguages.Select(language => new TranslationText(language, $"[{language}] {text}")).ToList()))
                .ToList();
            return Task.FromResult(Response.FromValue(items, null!));
        }
    }
}
