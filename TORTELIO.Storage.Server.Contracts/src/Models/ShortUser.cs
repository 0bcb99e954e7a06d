/*
 * Carries only a user's id, customer id and optional contact id.
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
	public sealed class ShortUser
	{
		public long Id { get; set; }

		public int CustomerId { get; set; }

		public long? ContactId { get; set; }
	}
}
