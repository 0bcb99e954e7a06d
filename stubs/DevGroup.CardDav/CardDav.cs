// Stand-in for DevGroup.CardDav, the CardDAV controller assembly the storage API host adds as an
// application part and whose service it registers: the user's address books as CardDAV collections
// (/api/v1/carddav/{address book id}/) and their contacts as vCards ({link id}.vcf), read and
// written through the storage's IAddressBookService; vCard text is read and written by
// FolkerKinzel.VCards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using FolkerKinzel.VCards;
using FolkerKinzel.VCards.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Services.Emails;

namespace DevGroup.CardDav
{
    public interface ICardDavService
    {
        List<UserAddressBook> GetAddressBooks(User user);

        List<UserAddressBookLink> GetCards(long addressBookId, User user);

        UserAddressBookLink GetCard(long addressBookId, long id, User user);

        /// <summary>
        /// Keeps the vCard as a contact of the address book: as the card named by id when the
        /// book holds it, else as a new one.
        /// </summary>
        UserAddressBookLink SaveCard(long addressBookId, long? id, string vcard, User user);

        void DeleteCard(long id, User user);

        string ToVCard(UserAddressBookLink card);
    }

    public class CardDavService : ICardDavService
    {
        private readonly IAddressBookService _addressBookService;

        public CardDavService(IAddressBookService addressBookService)
        {
            _addressBookService = addressBookService;
        }

        public List<UserAddressBook> GetAddressBooks(User user) => _addressBookService.GetUserAddressBooks(user);

        public List<UserAddressBookLink> GetCards(long addressBookId, User user)
        {
            if (GetAddressBooks(user).All(x => x.Id != addressBookId)) return null;
            return _addressBookService.GetLinks(new AddressBookRequestData { Ids = new[] { addressBookId }, User = user, Count = 10000 });
        }

        public UserAddressBookLink GetCard(long addressBookId, long id, User user) =>
            GetCards(addressBookId, user)?.FirstOrDefault(x => x.Id == id);

        public UserAddressBookLink SaveCard(long addressBookId, long? id, string vcard, User user)
        {
            var card = Vcf.Parse(vcard).FirstOrDefault() ?? throw new ArgumentException("No vCard in the body");
            var name = card.NameViews?.FirstOrDefault()?.Value;
            var link = (id.HasValue ? GetCard(addressBookId, id.Value, user) : null) ?? new UserAddressBookLink();
            link.AddressBookId = addressBookId;
            link.Name = card.DisplayNames?.FirstOrDefault()?.Value;
            link.Surname = name?.Surnames.FirstOrDefault();
            link.FirstName = name?.Given.FirstOrDefault();
            link.MiddleName = name?.Given2.FirstOrDefault();
            link.Email = card.EMails?.FirstOrDefault()?.Value;
            link.PhoneNumbers = card.Phones?.FirstOrDefault()?.Value;
            return _addressBookService.SaveLink(link, user);
        }

        public void DeleteCard(long id, User user) => _addressBookService.DeleteLink(id, user);

        public string ToVCard(UserAddressBookLink card)
        {
            var builder = VCardBuilder.Create()
                .DisplayNames.Add(card.Name ?? card.GetFullName())
                .NameViews.Add(NameBuilder.Create().AddSurname(card.Surname ?? "").AddGiven(card.FirstName ?? "").Build());
            if (!string.IsNullOrEmpty(card.Email)) builder.EMails.Add(card.Email);
            if (!string.IsNullOrEmpty(card.PhoneNumbers)) builder.Phones.Add(card.PhoneNumbers);
            return Vcf.AsString(builder.VCard, VCdVersion.V3_0);
        }
    }

    [Authorize]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/v1/carddav")]
    public class CardDavController : ControllerBase
    {
        private static readonly XNamespace Dav = "DAV:";
        private static readonly XNamespace Card = "urn:ietf:params:xml:ns:carddav";
        private static readonly XNamespace Cs = "http://calendarserver.org/ns/";
        private const string BasePath = "/api/v1/carddav/";

        private readonly ICardDavService _cardDavService;

        public CardDavController(ICardDavService cardDavService)
        {
            _cardDavService = cardDavService;
        }

        /// <summary>
        /// The storage user the host's authentication put on the request (the User of the
        /// principal's CurrentIdentity).
        /// </summary>
        private User CurrentUser
        {
            get
            {
                var identity = HttpContext.User.GetType().GetProperty("CurrentIdentity")?.GetValue(HttpContext.User);
                return identity?.GetType().GetProperty("User")?.GetValue(identity) as User;
            }
        }

        [AcceptVerbs("PROPFIND"), Route(""), Route("principals")]
        public IActionResult PropFindHome()
        {
            var user = CurrentUser;
            var responses = new List<XElement>
            {
                DavResponse(BasePath, new XElement(Dav + "resourcetype", new XElement(Dav + "collection")),
                    new XElement(Dav + "displayname", user.Name),
                    new XElement(Dav + "current-user-principal", new XElement(Dav + "href", BasePath + "principals")),
                    new XElement(Card + "addressbook-home-set", new XElement(Dav + "href", BasePath)))
            };
            if (Request.Headers["Depth"].ToString() != "0")
            {
                responses.AddRange(_cardDavService.GetAddressBooks(user).Select(x => BookResponse(x, _cardDavService.GetCards(x.Id, user))));
            }

            return MultiStatus(responses);
        }

        [AcceptVerbs("PROPFIND"), Route("{addressBookId:long}")]
        public IActionResult PropFindAddressBook(long addressBookId)
        {
            var user = CurrentUser;
            var book = _cardDavService.GetAddressBooks(user).FirstOrDefault(x => x.Id == addressBookId);
            if (book == null) return NotFound();

            var cards = _cardDavService.GetCards(addressBookId, user);
            var responses = new List<XElement> { BookResponse(book, cards) };
            if (Request.Headers["Depth"].ToString() != "0")
            {
                responses.AddRange(cards.Select(x => DavResponse(Href(x), new XElement(Dav + "getetag", ETag(x)),
                    new XElement(Dav + "getcontenttype", "text/vcard"))));
            }

            return MultiStatus(responses);
        }

        [HttpGet("{addressBookId:long}/{name}")]
        public IActionResult Get(long addressBookId, string name)
        {
            var card = long.TryParse(CardId(name), out var id) ? _cardDavService.GetCard(addressBookId, id, CurrentUser) : null;
            if (card == null) return NotFound();

            Response.Headers["ETag"] = ETag(card);
            return Content(_cardDavService.ToVCard(card), "text/vcard; charset=utf-8");
        }

        [HttpPut("{addressBookId:long}/{name}")]
        public async Task<IActionResult> Put(long addressBookId, string name)
        {
            var user = CurrentUser;
            if (_cardDavService.GetCards(addressBookId, user) == null) return NotFound();

            using var reader = new System.IO.StreamReader(Request.Body, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            UserAddressBookLink card;
            try
            {
                card = _cardDavService.SaveCard(addressBookId, long.TryParse(CardId(name), out var id) ? id : null, body, user);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }

            Response.Headers["ETag"] = ETag(card);
            Response.Headers["Location"] = Href(card);
            return StatusCode((int)HttpStatusCode.Created);
        }

        [HttpDelete("{addressBookId:long}/{name}")]
        public IActionResult Delete(long addressBookId, string name)
        {
            var card = long.TryParse(CardId(name), out var id) ? _cardDavService.GetCard(addressBookId, id, CurrentUser) : null;
            if (card == null) return NotFound();

            _cardDavService.DeleteCard(card.Id, CurrentUser);
            return NoContent();
        }

        private static string CardId(string name) => name.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

        private static string Href(UserAddressBookLink card) => BasePath + card.AddressBookId + "/" + card.Id + ".vcf";

        /// <summary>
        /// The tag changes with the card's content.
        /// </summary>
        private string ETag(UserAddressBookLink card) => Tag(string.Join("\n", _cardDavService.ToVCard(card).Split('\n').Where(x => !x.StartsWith("REV:") && !x.StartsWith("UID:"))));

        private static string Tag(string text) => "\"" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(text))) + "\"";

        private XElement BookResponse(UserAddressBook book, List<UserAddressBookLink> cards)
        {
            return DavResponse(BasePath + book.Id + "/",
                new XElement(Dav + "resourcetype", new XElement(Dav + "collection"), new XElement(Card + "addressbook")),
                new XElement(Dav + "displayname", book.Name),
                new XElement(Cs + "getctag", Tag(string.Join(",", cards.Select(ETag)))));
        }

        private static XElement DavResponse(string href, params object[] props)
        {
            return new XElement(Dav + "response",
                new XElement(Dav + "href", href),
                new XElement(Dav + "propstat",
                    new XElement(Dav + "prop", props),
                    new XElement(Dav + "status", "HTTP/1.1 200 OK")));
        }

        private static IActionResult MultiStatus(IEnumerable<XElement> responses)
        {
            var root = new XElement(Dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "d", Dav),
                new XAttribute(XNamespace.Xmlns + "card", Card),
                new XAttribute(XNamespace.Xmlns + "cs", Cs),
                responses);
            return new ContentResult { Content = root.ToString(), ContentType = "application/xml; charset=utf-8", StatusCode = (int)HttpStatusCode.MultiStatus };
        }
    }
}
