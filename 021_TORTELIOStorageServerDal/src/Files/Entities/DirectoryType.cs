namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Kind of a directory; stored as its number.
    /// </summary>
    public enum DirectoryType
    {
        None = 0,
        Common = 1,
        MyDocument = 2,
        MyDocuments = 3,
        Personal = 4,
        PersonalRoot = 5,
        Shared = 6,
        SharedRoot = 7,
        Public = 8,
        Favorites = 9,
        Recent = 10,
        Unread = 11,
        Draft = 12,
        Trash = 13,
        GlobalTrash = 14,
        UserBasket = 15,
        Archive = 16,
        Audio = 17,
        Video = 18,
        Photo = 19,
        Project = 20,
        UserProject = 21,
        Template = 22,
        Pattern = 23,
        TemplatesUsers = 24,
        TemplatesCustomers = 25,
        PublishList = 26,
        Import = 27,
        Mailing = 28,
        Contragent = 29,
        CustomerAvatars = 30,
        CustomerDocuments = 31,
        CustomerImages = 32,
        PersonalCallRecords = 33,
        UserForSignDocuments = 34,
        UserGlossary = 35,
        UserMounted = 36,
        UserOutBox = 37,
        UserReportScheme = 38,
        NotDefinet = 39,
    }
}
