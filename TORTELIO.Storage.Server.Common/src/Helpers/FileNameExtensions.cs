namespace TORTELIO.Storage.Server.Common.Helpers
{
    public static class FileNameExtensions
    {
        /// <summary>
        /// The file name without its last extension: "report.final.docx" gives "report.final";
        /// null stays null.
        /// </summary>
        public static string TrimFileExtension(this string fileName)
        {
            var dot = fileName?.LastIndexOf('.') ?? -1;
            return dot > 0 ? fileName.Substring(0, dot) : fileName;
        }
    }
}
