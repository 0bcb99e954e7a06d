/*
 * Registration modes stored as int: Preregistration is 0, Autoregistration is 1.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
	public enum AuthVersion : int
	{
		Preregistration = 0,
		Autoregistration = 1
	}
}
