// Stand-in for DevGroup.CardDav, the CardDAV controller assembly the storage API host adds as an
// application part and whose service it registers. The host names only the types; the CardDAV
// exchange itself (PROPFIND/GET/PUT of vCards over the address books) is not served here yet, so
// the controller has no routes and the service no members.
using Microsoft.AspNetCore.Mvc;

namespace DevGroup.CardDav
{
    public interface ICardDavService
    {
    }

    public class CardDavService : ICardDavService
    {
    }

    [ApiExplorerSettings(IgnoreApi = true)]
    public class CardDavController : ControllerBase
    {
    }
}
