/*
 * Every member has an explicit number from 0 to 21. Reordering or inserting members therefore
 * leaves existing numeric values unchanged, and a new member needs its own unused number.
 */
namespace TORTELIO.Storage.Server.Dal.Profile.Entities
{
    /// <summary>
    /// Column the profile user list is sorted by.
    /// </summary>
    public enum ProfileSortField
    {
        Login = 0,
        Email = 1,
        PhoneNumber = 2,
        DateOfBirth = 3,
        DateOfCreate = 4,
        LastVisitDate = 5,
        CustomerName = 6,
        QuotaName = 7,
        QuotaSize = 8,
        UsingQuotaSize = 9,
        Type = 10,
        UserStatus = 11,
        UserLogin = 12,
        UserFullName = 13,
        ContactFullName = 14,
        ContactEmail = 15,
        ContactPhoneNumber = 16,
        ContactBirtdate = 17,
        ContactRole = 18,
        Customer = 19,
        Status = 20,
        QuotaSizeUsing = 21,
    }
}
