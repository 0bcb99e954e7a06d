using System.Text;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;

namespace TORTELIO.Storage.Services.Files.Tests;

[Collection("files")]
public class FileTests(FilesHost host)
{
    [Fact]
    public void FilesAreReadByWhomTheirAccessModifierLets()
    {
        var files = host.Get<IFileService>();
        var owner = host.NewUser();
        var stranger = host.NewUser();
        var file = files.Save(new FileEntity { Name = "scan.pdf", MimeType = "application/pdf", OwnerId = owner.Id, AccessModifier = (int)FileAccessModifier.OnlyForMe },
            new MemoryStream(Encoding.UTF8.GetBytes("%PDF-1.4")));
        Assert.Equal(8, file.Size);

        Assert.Equal("scan.pdf", files.GetFileInfo(new FileRequest { Id = file.Id, User = owner, CheckAccessRights = true }).Name);
        Assert.Null(files.GetFileInfo(new FileRequest { Id = file.Id, User = stranger, CheckAccessRights = true }));
        Assert.Null(files.Get(new FileRequest { Id = file.Id, User = null, CheckAccessRights = true }));

        file.AccessModifier = (int)FileAccessModifier.ForRegistered;
        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("%PDF-1.5")))
        {
            files.Save(file, stream);
        }

        var read = files.Get(new FileRequest { Id = file.Id, User = stranger, CheckAccessRights = true });
        Assert.Equal("%PDF-1.5", new StreamReader(read.Stream).ReadToEnd());
        Assert.Null(files.Get(new FileRequest { Id = file.Id, User = null, CheckAccessRights = true }));

        files.Delete(new List<long> { file.Id });
        Assert.Null(files.Get(file.Id));
    }
}
