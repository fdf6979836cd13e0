/*
 * Registers the Azure blob image cache and the Azure vision alternate text generator as singleton
 * instances, each built immediately from the given settings.
 */
using AdaptiveImages.Cache;
using AdaptiveImages.Providers.AlternateText;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace AdaptiveImages.Azure
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAzureImageCache(this IServiceCollection services, string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentNullException(nameof(connectionString), "Azure storage account connection string must be specified");
            }

            // Only the first existing IImageCache registration is removed before the Azure cache
            // is added, so the Azure cache takes its place.
            var service = services.FirstOrDefault(descriptor => descriptor.ServiceType == typeof(IImageCache));
            if (service != null)
            {
                services.Remove(service);
            }

            services.AddSingleton<IImageCache>(new AzureCache(connectionString));

            return services;
        }


        public static IServiceCollection AddAzureAlternateTextGenerator(this IServiceCollection services, string endpoint, string key)
        {
            var visionAlternateTextGenerator = new VisionAlternateTextGenerator(endpoint, key);
            // Added without removing earlier IAlternateTextGenerator registrations; this one
            // instance serves every caller.
            services.AddSingleton<IAlternateTextGenerator>(visionAlternateTextGenerator);
            
            return services;
        }
    }
}
