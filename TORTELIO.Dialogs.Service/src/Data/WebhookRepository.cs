/*
 * Reads and writes the DialogWebhooks table through Dapper over Npgsql. Every method gets its own
 * connection through OpenAsync and disposes it before returning, so no state is shared between
 * calls except the provider. All queries select the same column list, which Dapper maps by name
 * onto WebhookRow properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Service.Data;

/// <summary>Dialog webhook rows (DialogWebhooks).</summary>
public sealed class WebhookRepository : IWebhookRepository
{
	readonly IConnectionProvider _connectionProvider;

	/// <summary>
	/// Every SELECT and the INSERT's RETURNING use this list. A column added here must also exist
	/// as a WebhookRow property for Dapper to fill it. Id and CreatedAt are absent from the INSERT,
	/// so the database supplies them and RETURNING hands them back.
	/// </summary>
	const string Columns = "\"Id\", \"ChatId\", \"Name\", \"Token\", \"CreatedBy\", \"CreatedAt\", \"Command\", \"OutgoingUrl\"";

	public WebhookRepository (IConnectionProvider connectionProvider)
	{
		_connectionProvider = connectionProvider ?? throw new ArgumentNullException (nameof (connectionProvider));
	}

	public async Task<WebhookRow> InsertAsync (WebhookRow webhook, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (webhook);
		// Because of await using, the connection is disposed when this method ends, even if the
		// query throws.
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// QuerySingleAsync throws unless exactly one row comes back, and INSERT … RETURNING yields
		// exactly one. The webhook object supplies @ChatId, @Name and the other parameters by
		// property name.
		return await connection.QuerySingleAsync<WebhookRow> (new CommandDefinition (
			"INSERT INTO public.\"DialogWebhooks\" (\"ChatId\", \"Name\", \"Token\", \"CreatedBy\", \"Command\", \"OutgoingUrl\")\n" +
			"\t\t\t\tVALUES (@ChatId, @Name, @Token, @CreatedBy, @Command, @OutgoingUrl) RETURNING " + Columns, webhook,
			cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	public async Task<IReadOnlyList<WebhookRow>> GetByChatAsync (long chatId, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Rows are ordered by Id, so callers see webhooks in insertion-id order.
		var rows = await connection.QueryAsync<WebhookRow> (new CommandDefinition (
			"SELECT " + Columns + " FROM public.\"DialogWebhooks\" WHERE \"ChatId\" = @ChatId ORDER BY \"Id\"",
			new { ChatId = chatId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		// ToList materialises the rows before the connection is disposed. A chat with no webhooks
		// gives an empty list, not null.
		return rows.ToList ();
	}

	public async Task<WebhookRow> GetAsync (long id, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// QuerySingleOrDefaultAsync returns null when no row has this Id.
		return await connection.QuerySingleOrDefaultAsync<WebhookRow> (new CommandDefinition (
			"SELECT " + Columns + " FROM public.\"DialogWebhooks\" WHERE \"Id\" = @Id", new { Id = id },
			cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	public async Task<WebhookRow> FindByTokenAsync (string token, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// With Dapper this returns null for an unknown token and throws if more than one row
		// carries the same token.
		return await connection.QuerySingleOrDefaultAsync<WebhookRow> (new CommandDefinition (
			"SELECT " + Columns + " FROM public.\"DialogWebhooks\" WHERE \"Token\" = @Token", new { Token = token },
			cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	public async Task<WebhookRow> FindByCommandAsync (long chatId, string command, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Only rows with an OutgoingUrl count. When several webhooks in a chat share a command,
		// ORDER BY Id LIMIT 1 picks the lowest Id, so SingleOrDefault never sees two rows. For
		// example, ids 7 and 12 with the same command give row 7.
		return await connection.QuerySingleOrDefaultAsync<WebhookRow> (new CommandDefinition (
			"SELECT " + Columns + " FROM public.\"DialogWebhooks\"\n\t\t\t\tWHERE \"ChatId\" = @ChatId AND \"Command\" = @Command AND \"OutgoingUrl\" IS NOT NULL\n\t\t\t\tORDER BY \"Id\" LIMIT 1",
			new { ChatId = chatId, Command = command }, cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	public async Task DeleteAsync (long id, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// The affected-row count from ExecuteAsync is discarded, so deleting an unknown id
		// completes without error.
		await connection.ExecuteAsync (new CommandDefinition (
			"DELETE FROM public.\"DialogWebhooks\" WHERE \"Id\" = @Id", new { Id = id }, cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	/// <summary>
	/// The connection comes from the provider under the named storage connection constant. Every
	/// query in this class uses it.
	/// </summary>
	Task<NpgsqlConnection> OpenAsync (CancellationToken cancellationToken) =>
		_connectionProvider.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, cancellationToken);
}
