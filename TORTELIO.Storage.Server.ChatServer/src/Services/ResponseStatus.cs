/*
 * Handshaking shares 200 with Ok and Success, so those names alias.
 */
namespace TORTELIO.Storage.Server.ChatServer.Services
{
	public enum ResponseStatus
	{
		Unknown = 0,
		Ok = 200,
		InternalServerError = 500,
		Handshaking = 200,
		BadRequest = 400,
		NotFound = 404,
		Success = Ok
	}
}
