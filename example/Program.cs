/*
 * An example site that does a CMS site's part for the library: it registers the image cache and
 * the alternate text generator, hands its services and start page URL to the CMS, registers one
 * image provider over a folder of sample images, and serves the images at the URLs that GetUrl
 * gives, resized, through the cache.
 */
using System.Globalization;
using AdaptiveImages.Azure;
using AdaptiveImages.Cache;
using AdaptiveImages.Models;
using AdaptiveImages.Providers;
using AdaptiveImages.Providers.AlternateText;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
builder.Services.AddHttpContextAccessor();
builder.Services.AddAzureImageCache(settings["Storage:ConnectionString"]!);
builder.Services.AddAzureAlternateTextGenerator(settings["Vision:Endpoint"]!, settings["Vision:Key"]!);

var app = builder.Build();
ServiceLocator.Current = app.Services;
app.Lifetime.ApplicationStarted.Register(() => UrlResolver.Current.StartPageUrl = app.Urls.First());
var samples = new FolderImageProvider("samples", Path.Combine(app.Environment.ContentRootPath, settings["Images:Folder"]!));
ImageProviderFactory.Instance.Register(samples.Name, samples);

app.MapGet("/adaptive-images/{provider}/{id}", async (string provider, string id, int? width, int? height, IImageCache cache, HttpContext context) =>
{
    var (cached, mimeType) = await cache.Load(provider, id, width, height);
    context.Response.Headers["X-Cache"] = cached == null ? "miss" : "hit";
    if (cached != null)
    {
        return Results.Stream(cached, mimeType);
    }

    var path = samples.PathOf(id);
    if (provider != samples.Name || !File.Exists(path))
    {
        return Results.NotFound();
    }

    using var image = Image.Load(path, out var format);
    image.Mutate(x => x.Resize(width ?? 0, height ?? 0));
    var stream = new MemoryStream();
    await image.SaveAsync(stream, format);
    await cache.Save(stream, provider, id, width, height);
    stream.Position = 0;
    return Results.Stream(stream, format.DefaultMimeType);
});

app.MapDelete("/adaptive-images/{provider}/{id}", async (string provider, string id, IImageCache cache) =>
{
    await cache.Delete(provider, id);
    return Results.NoContent();
});

app.MapGet("/alt-text/{provider}/{id}", async (string provider, string id, string? culture, IAlternateTextGenerator generator) =>
    await generator.GenerateAsync(id, provider, CultureInfo.GetCultureInfo(culture ?? "en")) is { } text ? Results.Text(text) : Results.NotFound());

app.Run();

/// <summary>
/// Gives the images of one folder, each under its file name.
/// </summary>
class FolderImageProvider : IImageProvider
{
    private readonly string _folder;

    public FolderImageProvider(string name, string folder)
    {
        Name = name;
        _folder = folder;
    }

    public string Name { get; }

    public string PathOf(string id) => Path.Combine(_folder, Path.GetFileName(id));

    public async Task<SingleImage> GetAsync(string id)
    {
        var info = await Image.IdentifyAsync(PathOf(id)) ?? throw new FileNotFoundException("No image " + id);
        return new SingleImage { Id = id, Provider = Name, Width = info.Width, Height = info.Height };
    }
}
