/*
 * Holds one JSON converter given at construction and returns that same instance from every Get
 * call.
 */
using Newtonsoft.Json;

namespace Lantenix.Common.RavenDb
{
    /// <summary>
    /// Since ravendb json settings are singletons, inject convertions at construction
    /// </summary>
    public class RavenConverterProvider
    {
        private readonly JsonConverter _jsonConverter;

        public RavenConverterProvider(JsonConverter jsonConverter)
        {
            _jsonConverter = jsonConverter;
        }
        /// <summary>
        /// No copy is made, so every caller receives the same shared converter.
        /// </summary>
        public JsonConverter Get()
        {
            return _jsonConverter;
        }
    }
}
