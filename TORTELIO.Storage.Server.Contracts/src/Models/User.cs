/*
 * User record with roles, contact and request context. IsAdmin and IsSuperAdmin work out rights
 * from the role types in Roles, and HasAvatar is derived from PhotoId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Contracts.Models
{
	public sealed class User
	{
		public long Id { get; set; }

		public int CustomerId { get; set; }

		public long? ContactId { get; set; }

		public string Login { get; set; }

		public string PasswordHash { get; set; }

		public string Name { get; set; }

		public string Email { get; set; }

		public TORTELIO.Storage.Server.Contracts.Chat.V2.Users.UserType Type { get; set; }

		public string Jid { get; set; }

		public UserStatus Status { get; set; }

		public List<Role> Roles { get; set; }

		public Contact Contact { get; set; }

		public DateTime DateOfCreate { get; set; }

		public DateTime Modified { get; set; }

		/// <summary>
		/// Проверка пользователя на права администратора
		/// </summary>
		/// <param name="customerId">Идентификатор клиента</param>
		/// <returns><c>true</c> - если администратор, иначе - <c>false</c>.</returns>
		public bool IsAdmin(int? customerId = null)
		{
			// If a customerId is passed and differs from the user's own CustomerId, the result is
			// false whatever the roles are. For example, CustomerId 5 asked with 7 gives false.
			// Passing null skips this check.
			if (customerId.HasValue && customerId != this.CustomerId)
				return false;

			// Roles must first pass FastAny; after that, any role of type Admin or SuperUser gives
			// true.
			if (Roles.FastAny() && Roles.Any(x => x.Type == RoleType.Admin || x.Type == RoleType.SuperUser))
				return true;

			return false;
		}

		public Gender Gender { get; set; }

		public long? PhotoId { get; set; }

		public bool HasAvatar
		{
			// True whenever PhotoId is set; no photo lookup is done.
			get { return PhotoId != null; }
		}
		public string Culture { get; set; }

		public bool IsSuperAdmin()
		{
            // Unlike IsAdmin, only SuperUser counts and there is no customer check, so a user with
            // only the Admin role gets false here.
            if (Roles.FastAny() && Roles.Any(x => x.Type == RoleType.SuperUser))
				return true;
			return false;
		}

		public ApiContext ApiContext { get; set; }
	}
}
