namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Who may open a file by its link.
    /// </summary>
    public enum FileAccessModifier
    {
        Private = 0,
        Public = 1,
        OnlyForMe = 2,
        ForRegistered = 3,
        Lushay = 4,
    }
}
