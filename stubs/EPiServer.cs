/*
 * Stand-in for the CMS host (EPiServer), which no package registry here serves: the parts of its
 * logging, service location, content references and URL resolution that the library calls. The
 * site hands over its service provider and its start page URL at startup.
 */
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void Warning(string message);
        void Warning(string message, Exception exception);
        void Error(string message, Exception exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type.FullName ?? type.Name);

        /// <summary>
        /// Writes each entry to the console with its level and the logging type's name.
        /// </summary>
        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name) => _name = name;

            public void Debug(string message) => Write("DEBUG", message, null);
            public void Warning(string message) => Write("WARN", message, null);
            public void Warning(string message, Exception exception) => Write("WARN", message, exception);
            public void Error(string message, Exception exception) => Write("ERROR", message, exception);

            private void Write(string level, string message, Exception? exception)
                => Console.WriteLine($"{level} {_name}: {message}{(exception == null ? "" : " " + exception.Message)}");
        }
    }
}

namespace EPiServer.ServiceLocation
{
    public static class ServiceLocator
    {
        /// <summary>
        /// The site's service provider, set at startup.
        /// </summary>
        public static IServiceProvider? Current { get; set; }
    }

    /// <summary>
    /// Resolves the service from the site's service provider each time it is read.
    /// </summary>
    public struct Injected<T> where T : notnull
    {
        public T Service => (ServiceLocator.Current ?? throw new InvalidOperationException("No service provider has been set")).GetRequiredService<T>();
    }
}

namespace EPiServer.Core
{
    public class ContentReference
    {
        public static ContentReference StartPage { get; } = new ContentReference();
    }
}

namespace EPiServer.Web.Routing
{
    using EPiServer.Core;

    public class UrlResolver
    {
        public static UrlResolver Current { get; } = new UrlResolver();

        /// <summary>
        /// The absolute URL of the site's start page, set by the site.
        /// </summary>
        public string StartPageUrl { get; set; } = string.Empty;

        /// <summary>
        /// Only the start page has a URL in this stand-in; any other content gives an empty one.
        /// </summary>
        public string GetUrl(ContentReference contentLink) => contentLink == ContentReference.StartPage ? StartPageUrl : string.Empty;
    }
}
