/*
 * Holds a tokenized document waiting to be written to a segment; Length is the term count summed
 * over its fields.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments;

internal sealed class BufferedDocument
{
	public string ExternalId;
	public long Published;
	public long Timestamp;
	public int Length;
	public readonly List<BufferedField> Fields = new List<BufferedField>();
}

internal sealed class BufferedField
{
	public int FieldId;
	public long[] TermIds;
}
