/*
 * Serves the read side of form submissions: raw JSON rows, a results table, and per-step answer
 * summaries. It can also delete one submission. Each read first loads the form and requires VIEW
 * access through RequireReadableActiveFormAsync, while deletion requires FULL access.
 * BuildResultsAsync is the shared core. It walks submissions newest first and parses each through
 * FormResultsSchema. It then attaches submitter details, drops rows with no answered value, lets
 * FormResultsFiles enrich the rows, and derives columns from the current schema plus, optionally,
 * ids seen only in older submissions. The overview and step endpoints reuse that result and only
 * count, preview or bucket its row data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Files;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Json;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Impl.Forms;

public sealed class FormResultsService : IFormResultsService
{
    /// <summary>
    /// Top-level keys that ToRawRow never reports as deleted controls, even when they are missing
    /// from the active control ids.
    /// </summary>
    private static readonly HashSet<string> RawReservedFields = new(StringComparer.Ordinal)
    {
        "id", "formId", "submittedAt", "meta", "_schemaHash", "_schemaSnapshot"
    };

    /// <summary>
    /// Trimmed control types shown as individual answer cards. Lookups are ordinal and
    /// case-sensitive, so "Text" does not match "text".
    /// </summary>
    private static readonly HashSet<string> TextCardTypes = new(StringComparer.Ordinal)
    {
        "text", "longText", "email", "phone", "location", "upload", "slider", "number", "date"
    };

    /// <summary>
    /// Trimmed control types whose answers are aggregated into counted buckets instead of cards.
    /// </summary>
    private static readonly HashSet<string> ChartTypes = new(StringComparer.Ordinal)
    {
        "yesNo", "choice", "options", "dropdown"
    };

    private readonly IFormRepository _forms;
    private readonly IFormDataRepository _data;
    private readonly IUserRepository _users;
    private readonly IFileMetadataRepository _files;
    private readonly IFormAccessService _access;
    private readonly IPagesUnitOfWork _unitOfWork;
    /// <summary>
    /// Fallback column type for blank types and for deleted ids without snapshot metadata. Edge
    /// columns of this type may be hidden by BuildColumns.
    /// </summary>
    private const string DefaultType = "text";
    private const string NotFound = "Form not found";

    public FormResultsService(
        IFormRepository forms,
        IFormDataRepository data,
        IUserRepository users,
        IFileMetadataRepository files,
        IFormAccessService access,
        IPagesUnitOfWork unitOfWork)
    {
        _forms = forms;
        _data = data;
        _users = users;
        _files = files;
        _access = access;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Returns each stored submission as its parsed JSON plus service fields. Any key that is
    /// neither reserved nor an active control is listed in meta.deletedControlIds.
    /// </summary>
    public async Task<IReadOnlyList<JObject>> GetRawDataAsync(Guid formId, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await RequireReadableActiveFormAsync(formId, actorId, cancellationToken).ConfigureAwait(false);
        // UiConfig is preferred. EditorConfig is consulted only when UiConfig yields no active ids
        // at all, for example when it has no steps array.
        var activeIds = ActiveControlIds(form.UiConfig);
        if (activeIds.Count == 0)
            activeIds = ActiveControlIds(form.EditorConfig);

        var submissions = await _data.GetByFormAsync(formId, cancellationToken).ConfigureAwait(false);
        // An empty submission list is reported as 404, unlike GetResultsAsync, which returns an
        // empty row list in that case.
        if (submissions.Count == 0)
            throw new ApiOperationException(404, "Form data not found", "ERR404");

        return submissions.Select(s => ToRawRow(s, activeIds)).ToList();
    }

    public async Task<FormResultsDto> GetResultsAsync(Guid formId, bool includeDeleted, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await RequireReadableActiveFormAsync(formId, actorId, cancellationToken).ConfigureAwait(false);
        return await BuildResultsAsync(form, includeDeleted, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteSubmissionAsync(Guid formId, Guid submissionId, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false);
        if (form is null || FormMapper.IsDeleted(form))
            throw new ApiOperationException(404, NotFound, "ERR404");

        // Passes true as the third argument, where the read path passes false, and then demands
        // FULL rather than VIEW access.
        var access = await _access.GetEffectiveAccessAsync(form, actorId, true, cancellationToken).ConfigureAwait(false);
        if (!FormAccessService.Allows(access, FormAccess.FULL))
            throw new ApiOperationException(403, "Access denied", "ERR403");

        // The lookup is scoped to formId, so a submission id belonging to another form is reported
        // as not found.
        var submission = await _data.GetAsync(submissionId, formId, cancellationToken).ConfigureAwait(false);
        if (submission is null)
            throw new ApiOperationException(404, "Submission not found", "ERR404");

        // The delete and the submit-count decrement share one transaction and are committed
        // together, so the stored count follows the rows.
        await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        await _data.DeleteAsync(submissionId, cancellationToken).ConfigureAwait(false);
        await _forms.DecrementSubmitCountAsync(formId, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// TotalSubmissions is the number of rows left after BuildResultsAsync drops submissions with
    /// no answered value. It can be lower than the number stored.
    /// </summary>
    public async Task<AnswersOverviewDto> GetAnswersOverviewAsync(Guid formId, bool includeDeleted, long actorId, CancellationToken cancellationToken = default)
    {
        var results = await LoadForAnswersAsync(formId, includeDeleted, actorId, cancellationToken).ConfigureAwait(false);
        var rows = results.Rows;
        return new AnswersOverviewDto
        {
            FormId = formId.ToString(),
            IncludeDeleted = includeDeleted,
            TotalSubmissions = rows.Count,
            Steps = results.Columns.Select(c => new StepOverviewDto
            {
                StepId = c.StepId,
                Title = c.Title,
                Type = c.Type,
                Deleted = c.Deleted,
                Order = c.Order,
                BlockType = BlockType(c.Type),
                TotalSubmissions = rows.Count,
                AnsweredCount = CountAnswered(rows, c.StepId)
            }).ToList()
        };
    }

    public async Task<StepAnswersDto> GetStepAnswersAsync(Guid formId, string stepId, bool includeDeleted, long actorId, CancellationToken cancellationToken = default)
    {
        var results = await LoadForAnswersAsync(formId, includeDeleted, actorId, cancellationToken).ConfigureAwait(false);
        // The step must match a built column exactly. A step that exists only in older submissions
        // is therefore found only when includeDeleted is true, and even then only if some row
        // answered it.
        var column = results.Columns.FirstOrDefault(c => c.StepId == stepId)
            ?? throw new ApiOperationException(404, $"Step not found in results columns: {stepId}", "ERR404");
        var rows = results.Rows;
        var type = BlockType(column.Type);
        return new StepAnswersDto
        {
            FormId = formId.ToString(),
            StepId = stepId,
            Title = column.Title,
            Type = column.Type,
            Deleted = column.Deleted,
            BlockType = type,
            TotalSubmissions = rows.Count,
            AnsweredCount = CountAnswered(rows, stepId),
            Cards = type == AnswerBlockType.TEXT_CARDS ? TextCards(rows, stepId) : [],
            Buckets = type == AnswerBlockType.CHART ? Buckets(rows, stepId) : []
        };
    }

    private async Task<FormResultsDto> LoadForAnswersAsync(Guid formId, bool includeDeleted, long actorId, CancellationToken cancellationToken)
    {
        var form = await RequireReadableActiveFormAsync(formId, actorId, cancellationToken).ConfigureAwait(false);
        return await BuildResultsAsync(form, includeDeleted, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared guard for all read endpoints. It reports a missing or soft-deleted form as 404 before
    /// checking access, then reports 403 without VIEW.
    /// </summary>
    private async Task<FormEntity> RequireReadableActiveFormAsync(Guid formId, long actorId, CancellationToken cancellationToken)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false);
        if (form is null || FormMapper.IsDeleted(form))
            throw new ApiOperationException(404, NotFound, "ERR404");

        var access = await _access.GetEffectiveAccessAsync(form, actorId, false, cancellationToken).ConfigureAwait(false);
        if (!FormAccessService.Allows(access, FormAccess.VIEW))
            throw new ApiOperationException(403, "Access denied", "ERR403");

        return form;
    }

    private async Task<FormResultsDto> BuildResultsAsync(FormEntity form, bool includeDeleted, CancellationToken cancellationToken)
    {
        // current is the form's present control list. Its id order, not Position, decides key
        // order in the filtered row data.
        var current = FormResultsSchema.LoadCurrent(form);
        var currentIds = current.Select(m => m.Id).ToList();
        var currentSet = currentIds.ToHashSet(StringComparer.Ordinal);
        var submissions = await _data.GetByFormNewestFirstAsync(form.Id, cancellationToken).ConfigureAwait(false);
        var users = await LoadUsersAsync(submissions, cancellationToken).ConfigureAwait(false);
        var seen = new List<string>();
        var seenSet = new HashSet<string>(StringComparer.Ordinal);
        var snapshotMeta = new Dictionary<string, FormResultsSchema.ControlMeta>(StringComparer.Ordinal);
        // Keeps ids in first-seen order while the set blocks duplicates. Because submissions
        // arrive newest first, ids from recent submissions come first in seen.
        void addSeen(string id)
        {
            if (seenSet.Add(id))
                seen.Add(id);
        }

        var rows = new List<FormSubmissionRowDto>(submissions.Count);
        foreach (var s in submissions)
        {
            // snapshotMeta is passed in before this submission's own snapshot is merged below.
            // Parsing therefore sees only metadata gathered from newer submissions.
            var parsed = FormResultsSchema.ParseSubmission(s.Data, addSeen, snapshotMeta);
            if (parsed.Snapshot is not null && parsed.Snapshot.Type != JTokenType.Null)
            {
                // TryAdd keeps the first entry per id. Since iteration is newest first, the most
                // recent snapshot's title, type and position win.
                foreach (var (id, meta) in FormResultsSchema.ParseSnapshot(parsed.Snapshot))
                    snapshotMeta.TryAdd(id, meta);
            }

            // Without includeDeleted, answers are cut to current ids that hold a value. With it,
            // every parsed answer is kept, including empty ones.
            IDictionary<string, JToken> data = includeDeleted ? parsed.Answers : OnlyCurrentWithValues(parsed.Answers, currentIds);
            // A submission with no answered value in its kept data produces no row at all. It is
            // absent from every count built from rows.
            if (!data.Any(pair => FormResultsSchema.HasAnyValue(pair.Value)))
                continue;

            rows.Add(new FormSubmissionRowDto
            {
                SubmitId = s.Id.ToString(),
                SubmittedAt = UtcIso(s.SubmittedAt),
                SubmittedBy = s.UserId is not null && users.TryGetValue(s.UserId.Value, out var u) ? u : null,
                Data = data
            });
        }

        // Enrichment runs before nonEmpty is computed, so columns reflect row data as
        // FormResultsFiles leaves it.
        await new FormResultsFiles(_files).EnrichAsync(rows, cancellationToken).ConfigureAwait(false);

        // Collects every step id that holds a value in at least one kept row. This set drives
        // column hiding and deleted-column selection.
        var nonEmpty = rows
            .Where(r => r.Data is not null)
            .SelectMany(r => r.Data!.Where(p => FormResultsSchema.HasAnyValue(p.Value)).Select(p => p.Key))
            .ToHashSet(StringComparer.Ordinal);

        var columns = BuildColumns(current, currentSet, includeDeleted, seen, snapshotMeta, nonEmpty);
        return new FormResultsDto { Columns = columns, Rows = rows };
    }

    private static List<FormResultsColumnDto> BuildColumns(
        IReadOnlyList<FormResultsSchema.ControlMeta> current,
        HashSet<string> currentIds,
        bool includeDeleted,
        List<string> seen,
        Dictionary<string, FormResultsSchema.ControlMeta> snapshotMeta,
        HashSet<string> nonEmpty)
    {
        var columns = new List<FormResultsColumnDto>();
        // Columns follow control Position. The running order counter numbers only the columns
        // actually emitted, with no gaps.
        var ordered = current.OrderBy(m => m.Position).ToList();
        var order = 0;

        for (var i = 0; i < ordered.Count; i++)
        {
            var meta = ordered[i];
            // Only the first and last controls by position can be hidden, and only when their type
            // equals "text" ignoring case and no row answered them. For example, with positions [A
            // text, B choice, C text] and only B answered, the columns are just B with order 0.
            var edge = i == 0 || i == ordered.Count - 1;
            if (edge && string.Equals(meta.Type, DefaultType, StringComparison.OrdinalIgnoreCase)
                && !nonEmpty.Contains(meta.Id))
                continue;

            columns.Add(ToColumn(meta, false, order++));
        }

        if (!includeDeleted)
            return columns;

        // Deleted columns are ids seen in submissions but absent from the current schema, kept
        // only when some row answered them. Without snapshot metadata they get position
        // int.MaxValue and sort last. Ties are broken by normalized title, which puts untitled
        // ones first.
        var deletedIds = seen
            .Where(id => !currentIds.Contains(id) && nonEmpty.Contains(id))
            .Select(id => snapshotMeta.TryGetValue(id, out var m) ? m
                : new FormResultsSchema.ControlMeta(id, null, DefaultType, int.MaxValue))
            .OrderBy(m => m.Position)
            .ThenBy(m => NormalizeTitle(m.Title), StringComparer.Ordinal)
            .ToList();

        // Deleted columns continue the numbering after the current ones and are flagged Deleted.
        columns.AddRange(deletedIds.Select(meta => ToColumn(meta, true, order++)));
        return columns;
    }

    private static FormResultsColumnDto ToColumn(FormResultsSchema.ControlMeta meta, bool deleted, int order)
    {
        // Blank titles become null and blank types become "text", so callers never see
        // whitespace-only values.
        return new FormResultsColumnDto
        {
            StepId = meta.Id,
            Title = string.IsNullOrWhiteSpace(meta.Title) ? null : meta.Title,
            Type = string.IsNullOrWhiteSpace(meta.Type) ? DefaultType : meta.Type,
            Deleted = deleted,
            Order = order
        };
    }

    private static IDictionary<string, JToken> OnlyCurrentWithValues(IDictionary<string, JToken> answers, List<string> currentIds)
    {
        // Returns a JObject, which serves as the dictionary. Keys are inserted in currentIds
        // order, whatever their order in the stored answers.
        var result = new JObject();
        foreach (var id in currentIds)
        {
            if (answers.TryGetValue(id, out var value) && FormResultsSchema.HasAnyValue(value))
                result[id] = value;
        }

        return result;
    }

    private async Task<Dictionary<long, FormSubmittedByDto>> LoadUsersAsync(
        IReadOnlyList<FormDataEntity> submissions,
        CancellationToken cancellationToken)
    {
        // Users are fetched once for the distinct submitter ids. With none, the repository is not
        // called.
        var ids = submissions.Where(s => s.UserId is not null).Select(s => s.UserId!.Value).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<long, FormSubmittedByDto>();

        var users = await _users.GetByIdsAsync(ids, cancellationToken).ConfigureAwait(false);
        return users.ToDictionary(
            u => u.Id,
            u => new FormSubmittedByDto
            {
                Id = u.Id,
                Name = u.Name,
                Email = u.Email,
                AvatarUrl = u.ProfilePictureUrl
            });
    }

    private static JObject ToRawRow(FormDataEntity submission, HashSet<string> activeIds)
    {
        JObject raw;
        try
        {
            // Data that does not parse, or parses to a non-object, yields an empty object, so the
            // row still carries id, formId, submittedAt and meta.
            raw = PagesJson.Parse(SafeJson(submission.Data)) as JObject ?? [];
        }
        catch (JsonException)
        {
            raw = [];
        }

        // Every remaining non-reserved key is listed, whether or not it holds a value.
        var deletedControlIds = raw.Properties()
            .Select(p => p.Name)
            .Where(key => !RawReservedFields.Contains(key) && !activeIds.Contains(key))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var item = (JObject)raw.DeepClone();
        // These three fields overwrite any same-named keys the stored data contained.
        item["id"] = submission.Id.ToString();
        item["formId"] = submission.FormId.ToString();
        // The stored time is always treated as local time, whatever its Kind. It is converted to
        // UTC and written with a literal +00:00 offset rather than the Z that UtcIso uses.
        item["submittedAt"] = DateTime.SpecifyKind(submission.SubmittedAt, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'", CultureInfo.InvariantCulture);

        var meta = new JObject();
        // Existing meta properties are copied, but deletedControlIds is then always replaced by
        // the freshly computed list.
        if (item["meta"] is JObject old)
        {
            foreach (var p in old.Properties())
                meta[p.Name] = p.Value;
        }

        meta["deletedControlIds"] = new JArray(deletedControlIds);
        item["meta"] = meta;
        return item;
    }

    private static HashSet<string> ActiveControlIds(string? config)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // An unparsable config is turned into null by SafeJson. A config without a steps array
        // yields an empty set, which makes GetRawDataAsync try EditorConfig.
        if (PagesJson.Parse(SafeJson(config))?["steps"] is not JArray steps)
            return ids;

        foreach (var step in steps.OfType<JObject>())
        {
            // Controls under a deleted step are skipped even if the controls themselves are not
            // marked deleted.
            if (FormResultsSchema.IsDeleted(step))
                continue;
            if (step["controls"] is not JArray controls)
                continue;

            foreach (var control in controls.OfType<JObject>())
            {
                var id = control["id"];
                // Controls with a missing or JSON-null id are ignored. Other ids are converted to
                // text through FormResultsSchema.Text.
                if (FormResultsSchema.IsDeleted(control) || id is null || id.Type == JTokenType.Null)
                    continue;
                ids.Add(FormResultsSchema.Text(id));
            }
        }

        return ids;
    }

    /// <summary>
    /// Returns the input unchanged when PagesJson can parse it to a non-null token. It returns null
    /// when parsing throws a JsonException or yields nothing.
    /// </summary>
    private static string? SafeJson(string? json)
    {
        try
        {
            return PagesJson.Parse(json) is null ? null : json;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static AnswerBlockType BlockType(string? type)
    {
        // The type is trimmed first, so " choice " is treated as a chart while "Choice" falls
        // through to text cards. Null and unknown types also become text cards.
        var t = type?.Trim();
        if (t is null || TextCardTypes.Contains(t)) return AnswerBlockType.TEXT_CARDS;
        if (ChartTypes.Contains(t)) return AnswerBlockType.CHART;
        return AnswerBlockType.TEXT_CARDS;
    }

    private static int CountAnswered(IReadOnlyList<FormSubmissionRowDto> rows, string stepId)
    {
        // A row counts only when the step key is present and FormResultsSchema.HasAnyValue accepts
        // its value.
        return rows.Count(r => r.Data is not null && r.Data.TryGetValue(stepId, out var value) && FormResultsSchema.HasAnyValue(value));
    }

    private static IReadOnlyList<StepAnswerCardDto> TextCards(IReadOnlyList<FormSubmissionRowDto> rows, string stepId)
    {
        var cards = new List<StepAnswerCardDto>();
        foreach (var row in rows)
        {
            if (row.Data is null || !row.Data.TryGetValue(stepId, out var value) || !FormResultsSchema.HasAnyValue(value))
                continue;
            // One card per answered row, in row order, so newest submissions come first.
            cards.Add(new StepAnswerCardDto
            {
                ValuePreview = Preview(value),
                ValueRaw = value,
                Meta = new SubmissionMetaDto
                {
                    SubmitId = row.SubmitId,
                    SubmittedAt = row.SubmittedAt,
                    User = new SubmissionUserDto
                    {
                        DisplayName = row.SubmittedBy is null ? "Не авторизован" : row.SubmittedBy.Name
                    }
                }
            });
        }
        return cards;
    }

    private static IReadOnlyList<ChartBucketDto> Buckets(IReadOnlyList<FormSubmissionRowDto> rows, string stepId)
    {
        var keys = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Counts one key and records it on first sighting, so buckets keep first-seen order
        // instead of a sorted or count order.
        void add(string key)
        {
            if (counts.TryGetValue(key, out var count))
            {
                counts[key] = count + 1;
                return;
            }

            counts[key] = 1;
            keys.Add(key);
        }

        foreach (var row in rows)
        {
            if (row.Data is null || !row.Data.TryGetValue(stepId, out var value) || !FormResultsSchema.HasAnyValue(value))
                continue;
            // Array answers contribute one count per element. Rows answering ["a","b"] and "a"
            // therefore yield buckets a:2 then b:1, and a total above the row count.
            if (value is JArray arr)
                foreach (var item in arr)
                    add(FormResultsSchema.JavaString(item));
            else
                add(FormResultsSchema.JavaString(value));
        }

        return keys.Select(k => new ChartBucketDto { Key = k, Count = counts[k] }).ToList();
    }

    private static string Preview(JToken value)
    {
        // Non-string values are previewed through JavaString without truncation.
        if (value.Type != JTokenType.String)
            return FormResultsSchema.JavaString(value);

        var text = value.Value<string>().Trim();
        // Trimmed strings longer than 120 characters are cut and get "..." appended. A
        // 130-character answer therefore previews as 123 characters.
        return text.Length <= 120 ? text : text[..120] + "...";
    }

    private static string UtcIso(DateTime value)
    {
        // Values already marked UTC are kept as they are. Any other Kind is assumed local and
        // converted before formatting with a Z suffix.
        var utc = value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    private static string NormalizeTitle(string? value)
    {
        if (value is null)
            return string.Empty;
        // Collapses whitespace runs to one space and lowercases invariantly. "  My   Title "
        // therefore sorts as "my title", and null sorts as empty.
        return Regex.Replace(value.Trim(), "\\s+", " ").ToLower(CultureInfo.InvariantCulture);
    }

}
