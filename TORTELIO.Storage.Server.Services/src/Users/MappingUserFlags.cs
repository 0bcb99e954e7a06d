using System;

namespace TORTELIO.Storage.Server.Services.Users
{
    /// <summary>
    /// What a user mapping holds: FullInfo gives the full view instead of the short one,
    /// RoleFullness the view the document server gets.
    /// </summary>
    [Flags]
    public enum MappingUserFlags
    {
        FullInfo = 2,
        RoleFullness = 4,
        Item2 = FullInfo,
        Item4 = RoleFullness
    }
}
