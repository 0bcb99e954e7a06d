/*
 * Public submission input: session id as a string and answers as raw JSON.
 */
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormSubmitRequest
{
    public string SessionId { get; init; }

    public JToken Data { get; init; }
}
