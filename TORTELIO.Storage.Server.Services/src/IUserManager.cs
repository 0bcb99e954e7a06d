namespace TORTELIO.Storage.Server.Services
{
    /// <summary>
    /// User manager interface.
    /// </summary>
    public interface IUserManager
    {
        /// <summary>
        /// Add new user.
        /// </summary>
        /// <param name="options"> Options for add new user.</param>
        /// <returns> <see cref="true"/> or <see cref="false"/></returns>
        bool Create(UserCreateOptions options);

        /// <summary>
        /// Update user.
        /// </summary>
        /// <param name="options"> Options for update user.</param>
        /// <returns> <see cref="true"/> or <see cref="false"/></returns>
        bool Update(UserUpdateOptions options);
    }
}
