/*
 * Copies form entities into DTOs, turning a nullable order, public flag and submit count into 0,
 * false and 0. It also decides whether a form counts as deleted and creates random public tokens.
 */
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Impl.Forms;

internal static class FormMapper
{
  public static FormDto ToDto(FormEntity form)
  {
    ArgumentNullException.ThrowIfNull(form);

    return new FormDto
    {
      Id = form.Id,
      UserId = form.UserId,
      Name = form.Name,
      EditorConfig = form.EditorConfig,
      UiConfig = form.UiConfig,
      Order = form.Order ?? 0,
      Icon = form.Icon,
      ParentId = form.ParentId,
      WorkspaceId = form.WorkspaceId,
      CreatedAt = form.CreatedAt,
      UpdatedAt = form.UpdatedAt,
      PublishedAt = form.PublishedAt,
      IsDeleted = form.IsDeleted,
      DeletedAt = form.DeletedAt,
      IsPublic = form.IsPublic ?? false,
      SubmitCount = form.SubmitCount ?? 0,
      TimeLimitEnabled = form.TimeLimitEnabled,
      TimeLimitSeconds = form.TimeLimitSeconds,
      PublicLang = form.PublicLang,
      AuthRequired = form.AuthRequired,
      SingleSubmissionOnly = form.SingleSubmissionOnly
    };
  }

  /// <summary>
  /// A form counts as deleted if it has a deletion timestamp or its deleted flag is set.
  /// </summary>
  public static bool IsDeleted(FormEntity form) => form.DeletedAt.HasValue || form.IsDeleted;

  /// <summary>
  /// The "N" format gives 32 hex digits without hyphens.
  /// </summary>
  public static string NewPublicToken() => Guid.NewGuid().ToString("N");
}
