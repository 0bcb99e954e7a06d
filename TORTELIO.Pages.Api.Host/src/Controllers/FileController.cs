/*
 * Serves HTTP upload and download of stored files. An upload is accepted from a signed-in user, or
 * from an anonymous caller when the Referer points at a public form that takes anonymous uploads.
 * It is then checked against size limits and a rate limit, and the stream goes to the stored-file
 * service, which returns an id that is sent back as plain text. All three download routes call one
 * shared Download method. That method opens the file record, requires a reader with read
 * permission for non-public files, and streams the physical file with range support and an inline
 * or attachment disposition.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Files;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Options;

namespace TORTELIO.Pages.Api.Host.Controllers
{
  [Route ("v1/files")]
  public sealed class FileController: PagesControllerBase
  {
    private readonly IStoredFileService _files;
    private readonly IRequestAuthenticator _authenticator;
    private readonly IRateLimiter _rateLimiter;
    private readonly IOptions<PagesAppOptions> _options;
    private readonly ILogger<FileController> _logger;
    private readonly IPublicFormService _publicForms;

    public FileController (
      IStoredFileService files,
      IRequestAuthenticator authenticator,
      IRateLimiter rateLimiter,
      IOptions<PagesAppOptions> options,
      ILogger<FileController> logger,
      IPublicFormService publicForms)
    {
      _publicForms = publicForms;
      _files = files;
      _authenticator = authenticator;
      _rateLimiter = rateLimiter;
      _options = options;
      _logger = logger;
    }

    [HttpPost ("upload")]
    [DisableRequestSizeLimit]
    public async Task<IActionResult> Upload (IFormFile? file, CancellationToken cancellationToken)
    {
      // The query string wins, and the form field is read only when the query value is empty. A
      // value that bool.TryParse rejects, such as "yes", leaves isPublic null.
      var form = Request.Query["isPublic"].ToString ();
      if (string.IsNullOrEmpty (form) && Request.HasFormContentType)
        form = Request.Form["isPublic"].ToString ();
      var isPublic = bool.TryParse (form, out var b) ? (bool?)b : null;

      // This check runs before the size and rate checks, so an anonymous request without an
      // accepted form gets 401 even when its body is oversized.
      if (CurrentUserOrNull == null && !await IsAnonymousFormUploadAllowedAsync (cancellationToken).ConfigureAwait (false))
        return StatusCode (StatusCodes.Status401Unauthorized, new ApiErrorResponse ("Authentication required", "ERR401"));
      var filesOptions = _options.Value.Files;
      // The per-file limit is compared against the file length and the request limit against the
      // declared Content-Length. A request without that header skips the second comparison.
      if ((file != null && file.Length > filesOptions.MaxFileSize)
        || (Request.ContentLength is { } len && len > filesOptions.MaxRequestSize))
        return StatusCode (StatusCodes.Status413PayloadTooLarge, new ApiErrorResponse ("File exceeds configured upload limit", "ERR413"));

      // Opt-in по конфигу: клиент может запросить public; иначе — private
      var markPublic = CurrentUserOrNull != null && isPublic is true && filesOptions.AllowClientPublicUpload;
      // A public request is logged and stored private when the caller is anonymous or the options
      // disable client public uploads.
      if (isPublic is true && !markPublic)
        _logger.LogWarning ("FILES.UPLOAD public flag ignored for uid={UserId}", CurrentUserOrNull?.Id);

      // Signed-in users are keyed by numeric id, and anonymous callers by a prefixed client IP, so
      // the two key spaces stay apart.
      var rateLimitKey = CurrentUserOrNull is { } uploadUser
        ? uploadUser.Id.ToString (CultureInfo.InvariantCulture)
        : "anon-upload:" + PublicFormController.ClientIp (HttpContext);

      if (_rateLimiter.IsRateLimited (rateLimitKey))
        return StatusCode (StatusCodes.Status429TooManyRequests, new ApiErrorResponse ("Rate limit exceeded", "ERR888"));

      if (file == null || file.Length == 0)
        return BadRequest (new ApiErrorResponse ("File is empty", "ERR36"));

      try {
        await using var stream = file.OpenReadStream ();
        var publicUploadId = await _files.StoreAsync (
          stream,
          file.Length,
          file.FileName,
          file.ContentType,
          markPublic,
          CurrentUserOrNull?.Id,
          cancellationToken).ConfigureAwait (false);
        return new ContentResult {
          StatusCode = StatusCodes.Status201Created,
          Content = publicUploadId,
          ContentType = "text/plain;charset=UTF-8",
        };
      }
      catch (ArgumentException) {
        // An ArgumentException from StoreAsync gets the same 400 response as an empty file.
        return BadRequest (new ApiErrorResponse ("File is empty", "ERR36"));
      }
      catch (Exception ex) when (ex is not OperationCanceledException) {
        // The filter lets OperationCanceledException propagate instead of becoming a 500.
        _logger.LogError (ex, "Не удалось сохранить загруженный файл");
        return StatusCode (StatusCodes.Status500InternalServerError, new ApiErrorResponse ("Failed to upload file", "ERR37"));
      }
    }

    private async Task<bool> IsAnonymousFormUploadAllowedAsync (CancellationToken cancellationToken)
    {
      // A null token means the Referer held no usable form token, so the form service is never
      // asked.
      var referer = PublicFormReferer.ExtractToken (Request.Headers[HeaderNames.Referer].ToString ());
      return referer != null && await _publicForms.AcceptsAnonymousUploadAsync (referer, cancellationToken).ConfigureAwait (false);
    }

    [HttpGet ("download/{filename}")]
    public Task<IActionResult> DownloadByName (string filename, CancellationToken cancellationToken)
    {
      // Only the text after the last dot is dropped, so "report.v2.pdf" becomes id "report.v2",
      // and a name without a dot is used unchanged.
      var lastDot = filename?.LastIndexOf ('.') ?? -1;
      return Download (lastDot >= 0 ? filename![..lastDot] : filename!, cancellationToken);
    }

    [HttpGet ("{id}")]
    public Task<IActionResult> DownloadById (string id, CancellationToken cancellationToken)
      => Download (id, cancellationToken);

    [HttpGet ("/v1/attachments/{id}")]
    public Task<IActionResult> DownloadAttachment (string id, CancellationToken cancellationToken)
      => Download (id, cancellationToken);

    private async Task<IActionResult> Download (string id, CancellationToken cancellationToken)
    {
      try {
        var file = await _files.OpenAsync (id, cancellationToken).ConfigureAwait (false);
        if (file == null)
          return NotFound (new ApiErrorResponse ("File not found", "ERR39"));

        // Public files skip authentication. For private files, a missing user and a denied read
        // both give 403, not 401.
        if (!file.IsPublic) {
          var uid = await AuthenticatedUserIdAsync (cancellationToken).ConfigureAwait (false);
          if (uid == null || !await _files.CanReadAsync (file, uid.Value, cancellationToken).ConfigureAwait (false))
            return StatusCode (StatusCodes.Status403Forbidden, new ApiErrorResponse ("Access denied", "ERR38"));
        }

        // This check runs after the access check, so a caller without access gets 403 even when no
        // physical file exists.
        if (file.PhysicalPath == null)
          return NotFound (new ApiErrorResponse ("File not found", "ERR39"));

        // A blank or unparsable stored type falls back to application/octet-stream, so the
        // response always carries a valid Content-Type.
        var contentType = string.IsNullOrWhiteSpace (file.ContentType)
          || !MediaTypeHeaderValue.TryParse (file.ContentType, out _) ? "application/octet-stream" : file.ContentType;
        var media = contentType.Trim ().ToLowerInvariant ();
        // Only PDF, audio, video and images other than SVG are shown inline. SVG matches the
        // image/ prefix, so it is excluded explicitly and goes out as an attachment with
        // everything else.
        var inlineDisplay = media == "application/pdf"
          || (media.StartsWith ("image/", StringComparison.Ordinal) && !media.StartsWith ("image/svg+xml", StringComparison.Ordinal))
          || media.StartsWith ("video/", StringComparison.Ordinal)
          || media.StartsWith ("audio/", StringComparison.Ordinal);
        var disposition = new ContentDispositionHeaderValue (inlineDisplay ? "inline" : "attachment");
        disposition.SetHttpFileName (SafeHeaderName (file.FileName));
        Response.Headers[HeaderNames.ContentDisposition] = disposition.ToString ();
        // Range processing lets clients fetch byte ranges, for example when seeking in audio or
        // video.
        return PhysicalFile (file.PhysicalPath, contentType, enableRangeProcessing: true);
      }
      catch (PagesApiException ex) {
        // Service exceptions carry their own HTTP status and error code, which pass through
        // unchanged.
        return StatusCode (ex.Status, new ApiErrorResponse (ex.Message, ex.Code));
      }
      catch (Exception ex) when (ex is not OperationCanceledException) {
        _logger.LogError (ex, "Не удалось отдать файл {FileId}", id);
        return StatusCode (StatusCodes.Status500InternalServerError, new ApiErrorResponse ("Failed to download file", "ERR40"));
      }
    }

    /// <summary>
    /// Uses the controller's current user when present. Otherwise it takes the context token, or
    /// failing that a Bearer header value, and sends it to the authenticator with the request's
    /// device uid. The result is null when there is no token or authentication fails.
    /// </summary>
    private async Task<long?> AuthenticatedUserIdAsync (CancellationToken cancellationToken)
    {
      if (CurrentUserOrNull != null)
        return CurrentUserOrNull.Id;
      var token = HttpContext.GetAuthToken ();
      if (string.IsNullOrWhiteSpace (token)) {
        var authorization = Request.Headers[HeaderNames.Authorization].ToString ();
        if (authorization.StartsWith ("Bearer ", StringComparison.Ordinal))
          token = authorization[7..].Trim ();
      }
      if (string.IsNullOrWhiteSpace (token))
        return null;
      var result = await _authenticator.AuthenticateAsync (new AuthRequest {
        AuthToken = token,
        DeviceUid = PagesAuthenticationMiddleware.ReadDeviceUid (Request),
      }, cancellationToken).ConfigureAwait (false);
      return result.IsSuccess ? result.Principal!.Id : null;
    }

    /// <summary>
    /// Control characters below 32 are dropped, double quotes become single quotes, and the result
    /// is cut to 200 characters. For example, a"b plus a newline plus .txt becomes a'b.txt. A blank
    /// input, or one left blank after filtering, becomes "file".
    /// </summary>
    private static string SafeHeaderName (string? name)
    {
      if (string.IsNullOrWhiteSpace (name))
        return "file";

      var result = new StringBuilder (name.Length);
      foreach (var c in name) {
        if (c < 32)
          continue;
        result.Append (c == '"' ? '\'' : c);
      }

      var value = result.ToString ();
      if (value.Length > 200)
        value = value[..200];
      return string.IsNullOrWhiteSpace (value) ? "file" : value;
    }
  }
}
