/*
 * A form's public token paired with its public URL.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class PublicFormLink
{
    public string PublicToken { get; init; }

    public string PublicUrl { get; init; }
}
