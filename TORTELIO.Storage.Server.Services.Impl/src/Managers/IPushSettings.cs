/*
 * Read-only push settings: a production-only flag, a certificate directory, certificates with
 * passwords, Android app types, and a GCM key and URL.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
	public interface IPushSettings {
		bool IsOnlyProduction { get; }
		string PushCertsDirectoryPath { get;}
		string [] PushAndroidApplicationTypes { get; }
		string GcmAuthorizationKey { get; }
		string GcmUrl { get; }
		string VoIpCertificate { get; }
		string VoIpCertificatePassword { get; }
		string SandboxCertificate { get; }
		string SandboxCertificatePassword { get; }
	}
}
