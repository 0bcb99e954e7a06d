namespace TORTELIO.Pages.Service.Options;

/// <summary>
/// Storage root and public route for uploaded files.
/// </summary>
public sealed class FileStorageOptions
{
    public string Root { get; set; } = "/opt/r7-office/java-maker/uploaded-files";
    public string ApiPath { get; set; } = "/v1/files/";
    /// <summary>
    /// 136314880 bytes is 130 MiB (130 × 1048576), which is the same as MaxRequestSize.
    /// </summary>
    public long MaxFileSize { get; set; } = 136314880;
    public long MaxRequestSize { get; set; } = 136314880;

    /// <summary>
    /// Permite upload público pelo cliente. Default false.
    /// </summary>
    public bool AllowClientPublicUpload { get; set; }
}
