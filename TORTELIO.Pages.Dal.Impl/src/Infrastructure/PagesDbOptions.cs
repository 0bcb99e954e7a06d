namespace TORTELIO.Pages.Dal.Impl.Infrastructure;

/// <summary>
/// Bound to the Pages:Db section; ConnectionString must be set or the connection factory throws.
/// </summary>
public sealed class PagesDbOptions
{
	/// <summary>Npgsql connection string for the dedicated Р7-Страницы PostgreSQL database.</summary>
	public string? ConnectionString { get; set; }

	/// <summary>Applies bundled embedded migrations. Defaults to true; set to false for externally managed schemas.</summary>
	public bool ApplyMigrations { get; set; } = true;
}
