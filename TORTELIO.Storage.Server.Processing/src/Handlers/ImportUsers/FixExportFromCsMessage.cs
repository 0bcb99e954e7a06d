/*
 * Message type with a flag to delete the source folder.
 */
namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
    public sealed class FixExportFromCsMessage
    {
	    public bool DeleteSourceFolder { get; set; }
    }
}
