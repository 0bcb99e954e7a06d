/*
 * Turns stored form configuration, schema snapshots and submission JSON into answer objects and
 * per-step column metadata for results and export. LoadCurrent and ParseSnapshot build ControlMeta
 * entries from a "steps" array, one entry per step id. ParseSubmission accepts an answers array,
 * an object holding data or answers, or a flat object, each possibly encoded once more as a JSON
 * string. Callers pass a seen callback that receives every answer key, and a snapshotMeta
 * dictionary that array-shaped submissions fill. Text and JavaString render JSON values as
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Json;
using TORTELIO.Pages.Service.Impl.Common;

namespace TORTELIO.Pages.Service.Impl.Forms;

/// <summary>
/// Shared parsing rules for form results/export.
/// </summary>
internal static class FormResultsSchema
{
    private const string DefaultType = "text";

    /// <summary>
    /// These are top-level envelope keys that FlatAnswers never copies as answers.
    /// </summary>
    private static readonly HashSet<string> ReservedKeys = new(StringComparer.Ordinal)
    {
        "id", "formId", "submittedAt", "meta", "_schemaHash", "_schemaSnapshot", "data", "answers"
    };

    /// <summary>
    /// Describes one column. Config and snapshot positions are the step index times 1000, while
    /// array-shaped submissions number their entries from 0.
    /// </summary>
    internal sealed class ControlMeta
    {
        public ControlMeta(string id, string title, string type, int position)
        {
            Id = id;
            Title = title;
            Type = type;
            Position = position;
        }

        public string Id { get; }

        public string Title { get; }

        public string Type { get; }

        public int Position { get; }
    }

    internal sealed class ParsedSubmission
    {
        public ParsedSubmission(JObject answers, JToken? snapshot)
        {
            Answers = answers;
            Snapshot = snapshot;
        }

        public JObject Answers { get; }

        public JToken? Snapshot { get; }
    }

    public static IReadOnlyList<ControlMeta> LoadCurrent(FormEntity form)
    {
        // UiConfig wins whenever it yields at least one step; EditorConfig is read only as a
        // fallback.
        var fromUi = ParseConfig(form.UiConfig);
        if (fromUi.Count > 0) return fromUi;
        return ParseConfig(form.EditorConfig);
    }

    /// <summary>
    /// Yields lazily, so the snapshot is read only when the result is enumerated.
    /// </summary>
    public static IEnumerable<(string Id, ControlMeta Meta)> ParseSnapshot(JToken? snapshot)
    {
        // A duplicate step id keeps its first occurrence. Unlike ParseConfig, deleted steps are
        // not skipped here.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (Get(snapshot, "steps") is not JArray steps) yield break;
        var index = 0;
        foreach (var step in steps)
        {
            var stepId = Text(Get(step, "id"));
            if (stepId is not null && seen.Add(stepId)) yield return (stepId, SnapshotMeta(step, stepId, index));
            // The index also advances for steps without an id, so positions keep the original step
            // order with gaps.
            index++;
        }
    }

    public static ParsedSubmission ParseSubmission(
        string data,
        Action<string> seen,
        Dictionary<string, ControlMeta> snapshotMeta)
    {
        // Blank or unparsable data gives an empty answer set with no snapshot rather than an
        // error.
        var parsed = TryParse(data);
        if (parsed is null) return new ParsedSubmission(new JObject(), null);
        // A payload stored as a JSON string that itself holds JSON is unwrapped by one level.
        parsed = UnwrapTextual(parsed);

        // A bare array carries no snapshot.
        if (parsed is JArray array) return new ParsedSubmission(ArrayAnswers(array, seen, snapshotMeta), null);
        if (parsed is JObject root) return ObjectFormat(root, seen, snapshotMeta);
        return new ParsedSubmission(new JObject(), null);
    }

    /// <summary>
    /// Either flag counts; non-objects are never deleted.
    /// </summary>
    public static bool IsDeleted(JToken? node)
        => node is JObject && (AsBoolean(Get(node, "isDeleted")) || AsBoolean(Get(node, "deleted")));

    /// <summary>
    /// Whitespace-only strings and empty arrays or objects count as unanswered, while false and 0
    /// count as answers.
    /// </summary>
    public static bool HasAnyValue(JToken? value)
        => value switch
        {
            null => false,
            JValue { Type: JTokenType.Null } => false,
            JValue { Type: JTokenType.String } v => !string.IsNullOrWhiteSpace(v.Value<string>()),
            JArray a => a.Count > 0,
            JObject o => o.Count > 0,
            _ => true
        };

    /// <summary>
    /// Missing nodes and JSON null give null, arrays and objects give an empty string, and booleans
    /// are lowercase.
    /// </summary>
    public static string? Text(JToken? node)
        => node?.Type switch
        {
            JTokenType.Null => null,
            JTokenType.String => node.Value<string>(),
            JTokenType.Integer => node.ToString(Newtonsoft.Json.Formatting.None),
            JTokenType.Float => JacksonCompatibleWriter.FormatJavaDouble(node.Value<double>()),
            JTokenType.Boolean => node.Value<bool>() ? "true" : "false",
            _ when node is JContainer => string.Empty,
            _ => node?.ToString()
        };

    /// <summary>Formats values similarly to Jackson's default toString for export JSON fields.</summary>
    public static string JavaString(JToken? value)
        => value switch
        {
            null => "null",
            JValue { Type: JTokenType.Null } => "null",
            JArray array => "[" + string.Join(", ", array.Select(JavaString)) + "]",
            JObject obj => "{" + string.Join(", ", obj.Properties().Select(p => p.Name + "=" + JavaString(p.Value))) + "}",
            _ => Text(value)
        };

    private static List<ControlMeta> ParseConfig(string? json)
    {
        var result = new List<ControlMeta>();
        // A missing, invalid or step-less config yields an empty list, which makes LoadCurrent
        // fall back.
        if (Get(TryParse(json), "steps") is not JArray steps) return result;
        var positions = new Dictionary<string, int>(StringComparer.Ordinal);
        var index = 0;
        foreach (var step in steps)
        {
            var id = Text(Get(step, "id"));
            // Deleted and id-less steps still consume an index, so each position stays tied to the
            // step's place in the array.
            if (IsDeleted(step) || id is null) { index++; continue; }
            var first = FirstAliveControl(Get(step, "controls"));
            // The title comes from the step and its props only. The type prefers the first live
            // control's controlType key.
            var meta = new ControlMeta(id, PickStepTitle(step), PickType(step, first, controlTypeFirst: true), index * 1000);
            // A repeated id replaces the earlier metadata but keeps the slot of its first
            // occurrence. For steps a, b, a the list is a at 2000, then b at 1000.
            if (positions.TryGetValue(id, out var existingIndex)) result[existingIndex] = meta;
            else { positions[id] = result.Count; result.Add(meta); }
            index++;
        }
        return result;
    }

    private static ControlMeta SnapshotMeta(JToken step, string stepId, int index)
    {
        var first = FirstAliveControl(Get(step, "controls"));
        var props = Get(step, "props");
        // Snapshot titles prefer the first live control's fields, then the step, then its props,
        // skipping blanks.
        var title = FirstNonEmpty(
            Text(Get(first, "title")), Text(Get(first, "label")), Text(Get(first, "name")), Text(Get(first, "text")),
            Text(Get(step, "title")), Text(Get(step, "label")), Text(Get(step, "name")), Text(Get(step, "text")),
            Text(Get(props, "title")), Text(Get(props, "label")), Text(Get(props, "name")), Text(Get(props, "text")));
        return new ControlMeta(stepId, title, PickType(step, first, controlTypeFirst: false), index * 1000);
    }

    private static string? PickStepTitle(JToken? step)
    {
        var props = Get(step, "props");
        return FirstNonEmpty(
            Text(Get(step, "title")), Text(Get(step, "label")), Text(Get(step, "name")), Text(Get(step, "text")),
            Text(Get(props, "title")), Text(Get(props, "label")), Text(Get(props, "name")), Text(Get(props, "text")));
    }

    /// <summary>
    /// controlTypeFirst chooses which control key is tried first. The step's props type and then
    /// "text" follow, so the result is never null.
    /// </summary>
    private static string PickType(JToken? step, JToken? control, bool controlTypeFirst)
    {
        var props = Get(step, "props");
        var primary = Text(Get(control, controlTypeFirst ? "controlType" : "type"));
        var secondary = Text(Get(control, controlTypeFirst ? "type" : "controlType"));
        return FirstNonEmpty(primary, secondary, Text(Get(props, "type")), DefaultType)!;
    }

    /// <summary>
    /// Returns null when controls is not an array or every control is flagged deleted.
    /// </summary>
    private static JToken? FirstAliveControl(JToken? controls) =>
        controls is JArray array ? array.FirstOrDefault(c => !IsDeleted(c)) : null;

    private static ParsedSubmission ObjectFormat(
        JObject root,
        Action<string> seen,
        Dictionary<string, ControlMeta> snapshotMeta)
    {
        var snapshot = root["_schemaSnapshot"];
        // data is tried before answers, and each may itself be a JSON string. If neither is an
        // array or object, the root's own non-reserved keys become the answers. The snapshot comes
        // from the root in every case.
        var data = Container(UnwrapTextual(root["data"]), snapshot, seen, snapshotMeta);
        if (data is not null) return data;
        var answers = Container(UnwrapTextual(root["answers"]), snapshot, seen, snapshotMeta);
        if (answers is not null) return answers;
        return new ParsedSubmission(FlatAnswers(root, seen), snapshot);
    }

    private static ParsedSubmission? Container(
        JToken? node,
        JToken? snapshot,
        Action<string> seen,
        Dictionary<string, ControlMeta> snapshotMeta)
        => node switch
        {
            JArray array => new ParsedSubmission(ArrayAnswers(array, seen, snapshotMeta), snapshot),
            JObject obj => new ParsedSubmission(FlatAnswers(obj, seen), snapshot),
            _ => null
        };

    private static JObject ArrayAnswers(JArray array, Action<string> seen, Dictionary<string, ControlMeta> snapshotMeta)
    {
        var result = new JObject();
        var position = 0;
        foreach (var entry in array)
        {
            var id = Text(Get(entry, "id"));
            // Entries without an id are skipped and do not advance position.
            if (id is null) continue;
            var title = FirstNonEmpty(Text(Get(entry, "title")), Text(Get(entry, "label")), Text(Get(entry, "name")), Text(Get(entry, "text")));
            var type = FirstNonEmpty(Text(Get(entry, "type")), Text(Get(entry, "controlType")), DefaultType);
            // Missing values become JSON null. A repeated id overwrites the earlier value, but
            // seen is called for each occurrence and TryAdd keeps the first metadata, including
            // metadata already present from earlier calls.
            result[id] = Get(entry, "value")?.DeepClone() ?? JValue.CreateNull();
            seen(id);
            snapshotMeta.TryAdd(id, new ControlMeta(id, title!, type!, position++));
        }
        return result;
    }

    private static JObject FlatAnswers(JObject map, Action<string> seen)
    {
        var result = new JObject();
        foreach (var prop in map.Properties())
        {
            if (ReservedKeys.Contains(prop.Name)) continue;
            // Values are cloned, so the result shares no tokens with the parsed input.
            result[prop.Name] = prop.Value.DeepClone();
            seen(prop.Name);
        }
        return result;
    }

    /// <summary>
    /// Only non-blank strings are parsed. If parsing fails, the original string token is returned,
    /// so plain text answers survive.
    /// </summary>
    private static JToken? UnwrapTextual(JToken? node) =>
        node is { Type: JTokenType.String } && !string.IsNullOrWhiteSpace(node.Value<string>())
            ? TryParse(node.Value<string>()!) ?? node
            : node;

    private static JToken? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only JsonException is caught; other exceptions from PagesJson.Parse propagate.
        try { return PagesJson.Parse(json); } catch (Newtonsoft.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Returns null for non-objects, so lookup chains through missing or array nodes stay
    /// null-safe.
    /// </summary>
    private static JToken? Get(JToken? node, string name) => node is JObject obj ? obj[name] : null;

    /// <summary>
    /// A string must equal "true" exactly after trimming, with case counting; any nonzero integer
    /// is true.
    /// </summary>
    private static bool AsBoolean(JToken? node) => node?.Type switch
    {
        JTokenType.Boolean => node.Value<bool>(),
        JTokenType.String => string.Equals(node.Value<string>()!.Trim(), "true", StringComparison.Ordinal),
        JTokenType.Integer => node.Value<long>() != 0,
        _ => false
    };

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed, or null when every value
    /// is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
