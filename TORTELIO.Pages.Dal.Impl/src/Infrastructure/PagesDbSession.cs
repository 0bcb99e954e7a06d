/*
 * Shared state of one unit of work: its connection and transaction, the nesting depth, and whether
 * it ended or was rolled back.
 */
using Microsoft.Extensions.Options;

namespace TORTELIO.Pages.Dal.Impl.Infrastructure;

internal sealed class PagesDbSession
{
	public Npgsql.NpgsqlConnection Connection { get; init; } = default!;
	public Npgsql.NpgsqlTransaction Transaction { get; init; } = default!;
	public int Depth { get; set; }
	public bool Completed { get; set; }
	public bool RolledBack { get; set; }
}
