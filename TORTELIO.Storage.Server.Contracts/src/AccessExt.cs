/*
 * Compares AccessType values: HasRights decides whether held rights meet a required level, and
 * GetRightsCondition gives the matching comparison operator text.
 */
namespace TORTELIO.Storage.Server.Contracts
{
	public static class AccessExt
	{
		/// <summary>
		/// Проверка прав доступа
		/// </summary>
		/// <param name="accessRights">Сравниваемые права</param>
		/// <param name="accessLevel">Права друг относительно друга</param>
		public static bool HasRights (this AccessType accessRights, AccessType accessLevel)
		{
			// Deny and Lock pass for every right except that exact value.
			if (accessLevel == AccessType.Deny || accessLevel == AccessType.Lock)
				return (accessRights != accessLevel);
			// OnlyUpload passes only on an exact match.
			if (accessLevel == AccessType.OnlyUpload)
				return (accessLevel == accessRights);
			// Otherwise any right whose integer value is at least the level's passes.
			return (accessLevel == accessRights) || ((int) accessRights >= (int) accessLevel);
		}

		public static string GetRightsCondition (this AccessType accessLevel)
		{
			if (accessLevel == AccessType.Deny || accessLevel == AccessType.OnlyUpload || accessLevel == AccessType.Lock)
				return "=";
			return ">=";
		}
	}
}
