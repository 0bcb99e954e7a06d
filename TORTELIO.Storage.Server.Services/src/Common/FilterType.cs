/*
 * Filter kinds with implicit values from None 0 through ListItems 19, in declaration order. The
 * second block adds only alternative names for these values.
 */
namespace TORTELIO.Storage.Server.Services.Common
{
    public enum FilterType
    {
        #region Customer

        None,

        RoleFilter,

        UserStatusFilter,

        CustomerFilter,

        #endregion Customer

        #region User

        PositionFilter,

        SupervisorFilter,

        RoleTypeFilter,

        UserTypeFilter,

        GenderFilter,

        EmailStatusFilter,

        AddressFilter,

        BirthDateFilter,

        DateOfCreateFilter,

        LastVisitDateFilter,

        QuotaFilter,

        #endregion User

        UsingQuotaSizeFilter,

        UsersFilter,

        ActionTypesFilter,
        /// <summary>
        /// DateRange is 18 and ListItems 19; inserting a member above them shifts every later
        /// number.
        /// </summary>
        DateRange,
        ListItems,
        /// <summary>
        /// Each name from here on reuses an existing value, so Role equals RoleFilter. Enum parsing
        /// accepts either name, while ToString picks only one of them.
        /// </summary>
        Role = RoleFilter,
        Status = UserStatusFilter,
        UserStatus = UserStatusFilter,
        Customer = CustomerFilter,
        Position = PositionFilter,
        Supervisor = SupervisorFilter,
        RoleType = RoleTypeFilter,
        UserType = UserTypeFilter,
        LocalUserType = UserTypeFilter,
        Gender = GenderFilter,
        Email = EmailStatusFilter,
        EmailActivation = EmailStatusFilter,
        Address = AddressFilter,
        Birthdate = BirthDateFilter,
        DateOfCreate = DateOfCreateFilter,
        LastVisitDate = LastVisitDateFilter,
        Quota = QuotaFilter,
        UsingQuotaSize = UsingQuotaSizeFilter,
        ListUsers = UsersFilter,
        AuthActionType = ActionTypesFilter
    }
}
