/*
 * Contact search filters: a free-text query, department, organization, an optional location, and
 * the current user's type held as a plain int.
 */
namespace TORTELIO.Storage.Server.Services.SearchServices.Enitites
{
    public sealed class SearchContactsServiceRequest
    {
        public string Query { get; set; }

        public string Department { get; set; }

        public string Organization { get; set; }

        public GeoLocation GeoLocation { get; set; }

        public int CurrentUserType { get; set; }
    }
}
