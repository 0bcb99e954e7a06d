/*
 * Enumerates the lifetime kinds stored in a link's LifeTime, with some names given as aliases of
 * others.
 */
namespace TORTELIO.Storage.Server.Dal.Files
{
    public enum LinkLifeTimeType
    {
        SingleCall = 0,
        FiveMinutes = 1,
        OneHour = 2,
        Day = 3,
        Week = 4,
        Month = 5,
        Year = 6,
        /// <summary>
        /// The values skip 7 through 9, so they are not a continuous range.
        /// </summary>
        Unlimited = 10,
        Internal = 11,
        SingleUnlimited = 12,
        TimeLimit = 13,
        HideUnlimited = 14,
        PassOrDate = 15,
        Pass = 16,
        Date = 17,
        Private = 18,

        None = 19,
        External = 20,
        Public = 21,
        /// <summary>
        /// The last four names reuse existing values, so NoLimit equals Unlimited (10) and
        /// Temporary equals TimeLimit (13); converting such a number back to text may yield either
        /// name.
        /// </summary>
        NoLimit = Unlimited,
        Permanent = Unlimited,
        OneDay = Day,
        Temporary = TimeLimit
    }
}
