/*
 * Carries the credentials, API base address and local work folder for a local synchronisation run.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Syncronizations
{
	public sealed class SyncLocalRequest
	{
		public string Password { get; set; }
		public string User { get; set; }
		public string ApiUrl { get; set; }
		public string WorkFolder { get; set; }
	}
}
