namespace TORTELIO.Storage.Server.Contracts
{
    public enum EntityTypes
    {
        Unknown,

        File,

        Document,

        Directory,

        Customer,

        User,

        Favorite,

        Event,

        Call,

        Visitor,

        Reception,

        Birthday,

        Meeting,

        Calendar = 14,

        Contact,

        Application,

        UserGroup,

        ClientApplication,

        OfflineDocument = 30,

        EmailFolder,

        EmailMessage,

        EmailAttachment,

        Role,

        EventParticipant,

        AddressBook,

        ChangeEvent,

        Project,

        ProjectTask,

        ProjectTaskActivity,

        Sprint,

        Auth,

        CalDavCalendar,
        CalDavEvent,
        DocumentVersion,
        FileStorage_Contact,
        FileStorage_Mailbox,
        FolderTree_Document,
        Ldap,
        LinkAuthorization,
        ProjectTree,
        ToDo,
        /// <summary>
        /// Members from here on are aliases of earlier values. Inserting a member inside an
        /// implicitly numbered run shifts every implicit value after it.
        /// </summary>
        Folder = Directory,
        Events = Event,
        Emails = EmailMessage,
        Attachment = EmailAttachment,
        Offline = OfflineDocument,
        Visit = Visitor,
        ContactPerson = Contact
    }
}
