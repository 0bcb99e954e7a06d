/*
 * Access levels stored as signed integers. Granting levels use zero or positive values, with Read
 * at 0, while restrictions such as Deny, LockCopy and OnlyUpload use negative ones. Every nonzero
 * value among the first members is a power of two or the negation of one.
 */
namespace TORTELIO.Storage.Server.Contracts
{
    public enum AccessType
    {
        LockCopy = -0x004000,

        LockPrint = -0x002000,

        Deny = -0x001000,

        OnlyUpload = -0x000400,

        FreeBusy = -0x000040,

        Read = 0x000000,

        Comment = 0x000001,

        Review = 0x000002,

        Write = 0x000004,

        Delete = 0x000008,

        FullInternal = 0x000100,

        Full = 0x000200,

        /// <summary>
        /// Lock is 0x1000 and Deny is its negation, -0x1000.
        /// </summary>
        Lock = 0x001000,

        /// <summary>
        /// Lowest of all: asking for None asks for no right.
        /// </summary>
        None = -0x008000,

        Copy = -0x000800,

        FormFillingOnly = -0x000200,

        Append = 0x000010,

        Rule = 0x000020,

        Search = 0x000080,

        Admin = 0x000400,

        AdminChangeUser = 0x000800,

        /// <summary>
        /// Members from here on are aliases that share a number with an earlier member, so
        /// Enum.ToString on such a value may return any of the names that share it.
        /// </summary>
        NoCopy = LockCopy,

        NotPrintable = LockPrint,

        Reader = Read,

        ReadOnly = Read,

        View = Read,

        Reviewer = Review,

        Editor = Write,

        Edit = Write,

        ReadWrite = Write,

        Update = Write,

        Value4 = Write,

        DeleteRecords = Delete,

        Owner = Full,

        FullAccess = Full,

        Fullness = Full,

        Administration = Admin
    }
}
