namespace TORTELIO.Storage.Server.Dal.Impl.Projects {
    /// <summary>
    /// Has no members.
    /// </summary>
    public sealed class ProjectAttachmentRepository {
    }
}
