/*
 * Seven file kinds with implicit values 0 to 6 in declaration order.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    /// <summary>File-based import kind.</summary>
    public enum ImportType
    {
        HTML,
        PDF,
        DOCX, DOC, ODT, RTF,
        TXT,
    }
}
