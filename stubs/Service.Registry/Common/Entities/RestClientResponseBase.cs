// Stand-in for Service.Registry: base class of the REST clients the registry builds.
namespace Service.Registry.Common.Entities
{
    public abstract class RestClientResponseBase
    {
        protected RestClientResponseBase(RestClientResponseSettings settings)
        {
            Settings = settings;
        }

        protected RestClientResponseSettings Settings { get; }
    }
}
