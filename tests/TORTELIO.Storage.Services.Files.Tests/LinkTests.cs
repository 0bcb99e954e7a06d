using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Services.Files.Tests;

[Collection("files")]
public class LinkTests(FilesHost host)
{
    private static ApiStatusCode Refused(Action action) => Assert.Throws<ApiException>(action).Code;

    private static LinkItem Link(EntityTypes type, long id, LinkLifeTimeType lifeTime, string password = null, DateTime? expiration = null) => new LinkItem
    {
        EntityType = type, EntityId = id, LifeTime = lifeTime, AccessType = AccessType.Read, Password = password, ExpirationDate = expiration, Uid = Guid.NewGuid().ToString("N")
    };

    [Fact]
    public void LinksOpenWhatTheyPointToUntilTheyExpire()
    {
        var links = host.Get<ILinkService>();
        var documents = host.Get<IDocumentService>();
        var directories = host.Get<IDirectoryService>();
        var owner = host.NewUser();
        var stranger = host.NewUser();
        var my = host.Root(owner, DirectoryType.MyDocuments);
        var doc = host.Upload(owner, my.Id, "public.txt", "hello");

        // A day link with a password opens the document for whoever holds it, for reading only;
        // "uid_version" names the same link.
        var model = links.CreateLink(Link(EntityTypes.Document, doc.Id, LinkLifeTimeType.Day, "secret"), owner);
        var link = links.GetLink(model.Uid);
        Assert.Equal((true, StringHelper.GetSha1Hash("secret")), (model.HasPassword.Value, link.Password));
        Assert.True(documents.HasRightDocument(link, doc, AccessType.Read));
        Assert.False(documents.HasRightDocument(link, doc, AccessType.Write));
        Assert.Equal(link.Id, links.GetLink(LinkItem.GetVersion(model.Uid, doc.FileId)).Id);
        var edit = links.GetEditResponse(new GetPayloadRequest { Link = link, EditorType = EditorType.Embedded });
        Assert.Equal((doc.Id, "view"), (edit.Document.Id, ((Dictionary<string, object>)((Dictionary<string, object>)edit.Link.Payload)["editorConfig"])["mode"]));

        // An expired link opens nothing; nobody makes a link to what they cannot read.
        var expired = links.CreateLink(Link(EntityTypes.Document, doc.Id, LinkLifeTimeType.TimeLimit, expiration: DateTime.UtcNow.AddMinutes(-1)), owner);
        Assert.Null(links.GetLink(expired.Uid));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => links.CreateLink(Link(EntityTypes.Document, doc.Id, LinkLifeTimeType.Day), stranger)));

        // A folder link opens the folder and all below it, without a user.
        var folder = directories.AddDirectory(new DocumentDirectoryDto { Name = "Press", ParentId = my.Id, OwnerId = owner.Id, CustomerId = 1, Type = DirectoryType.Personal });
        var kit = directories.AddDirectory(new DocumentDirectoryDto { Name = "Kit", ParentId = folder.Id, OwnerId = owner.Id, CustomerId = 1, Type = DirectoryType.Personal });
        host.Upload(owner, kit.Id, "logo.txt", "logo");
        var folderLink = links.GetLink(links.CreateLink(Link(EntityTypes.Directory, folder.Id, LinkLifeTimeType.Week), owner).Uid);
        Assert.Equal(new[] { "logo.txt" }, directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = kit.Id, AccessByLink = folderLink }).Single().Documents.Select(x => x.Name));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = my.Id, AccessByLink = folderLink })));

        // Only its maker deletes a link.
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => links.Delete(model.Uid, stranger)));
        links.Delete(model.Uid, owner);
        Assert.Null(links.GetLink(model.Uid));

        // A short link: one per address, made and read by who may read its entity.
        var shortLinks = host.Get<IShortLinkService>();
        var shortLink = shortLinks.Save(new ShortLink { EntityId = doc.Id, EntityType = EntityTypes.Document, Url = model.Url }, owner);
        Assert.Equal(8, shortLink.Uid.Length);
        Assert.Equal(shortLink.Uid, shortLinks.Save(new ShortLink { EntityId = doc.Id, EntityType = EntityTypes.Document, Url = model.Url }, owner).Uid);
        Assert.Equal(shortLink.Id, shortLinks.GetBy(doc.Id, EntityTypes.Document, owner).Id);
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => shortLinks.GetBy(doc.Id, EntityTypes.Document, stranger)));
        Assert.Equal(ApiStatusCode.BadRequest, Refused(() => shortLinks.Save(new ShortLink { Url = " " }, owner)));
    }

    [Fact]
    public void TheEditorOfAFileOpensASpreadsheetAsOne()
    {
        var link = Link(EntityTypes.File, 1, LinkLifeTimeType.Day);
        var payload = (Dictionary<string, object>)host.Get<IJwtManager>().GetPayload("plan.xlsx", null, link, null, new LinkDataModel()).Item2;
        Assert.Equal(("cell", "xlsx"), ((string)payload["documentType"], (string)((Dictionary<string, object>)payload["document"])["fileType"]));
    }
}
