using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// One write-ahead log operation: "I" saves a document with its fields, "D" deletes by external
/// id. Published and Timestamp are ticks.
/// </summary>
internal sealed class WalRecord
{
	public string Op { get; set; }
	public string Id { get; set; }
	public long Published { get; set; }
	public long Timestamp { get; set; }
	public List<WalField> Fields { get; set; }
}

internal sealed class WalField
{
	public string Name { get; set; }
	public string Value { get; set; }
}
