/*
 * Declares calls to the external Ks24 service, each made with caller credentials: fetching users
 * by id, searching users, reading a file or a profile, and sharing files with users.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Solnolix;

public interface IKs24Client
{
	Task<IReadOnlyList<UserDto>> GetUsersAsync (Ks24Credentials credentials, IReadOnlyCollection<long> ids,
		CancellationToken cancellationToken);

	/// <summary>
	/// The size parameter bounds how many users the search returns.
	/// </summary>
	Task<IReadOnlyList<UserDto>> SearchUsersAsync (Ks24Credentials credentials, string query, int size, CancellationToken cancellationToken);

	Task<AttachmentDto> GetFileAsync (Ks24Credentials credentials, long fileId, CancellationToken cancellationToken);

	Task<UserProfileDto> GetProfileAsync (Ks24Credentials credentials, long userId, CancellationToken cancellationToken);

	/// <summary>
	/// This takes both collections in one call, sharing every listed file with every listed user.
	/// </summary>
	Task ShareFilesAsync (Ks24Credentials credentials, IReadOnlyCollection<long> fileIds, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken);
}
