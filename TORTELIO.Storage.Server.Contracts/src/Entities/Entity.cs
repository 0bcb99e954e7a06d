using System;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Entities.Email;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Each day is one bit, e.g. Monday | Friday = 17.
    /// </summary>
    [Flags]
    public enum DaysOfWeek
    {
        Monday = 1,
        Tuesday= 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64,
        /// <summary>
        /// Weekends = 96 and WorkingDays = 31, so the two together give 127, every day.
        /// </summary>
        Weekends = 32 + 64,
        WorkingDays = 1 + 2 + 4 + 8 + 16,
    }

    /// <summary>
    /// Deleted is -1, and values 1 to 4 are processing stages.
    /// </summary>
    public enum DocumentStatus
    {
        Deleted    = -1,
        Default    =  0,
        NeedConvert = 1,
        Converted =   2,
        CreatePreview = 3,
        Processed =   4,
    }

    /// <summary>
    /// Common is 0, the default for an unset value.
    /// </summary>
    public enum DocumentType
    {
        Common  = 0x00,
        Locked  = 0x01,
    }

    /// <summary>
    /// Values 7 to 9 are unused, and 10 and up are system or display variants.
    /// </summary>
    public enum LinkLifeTimeType
    {
        SingleCall = 0,
        FiveMinutes = 1,
        OneHour = 2,
        Day = 3,
        Week = 4,
        Month = 5,
        Year = 6,
        Unlimited = 10,

        /// <summary>
        /// Создаётся системой, чтобы не показывать срок действия(показывать как "без ограничений") 
        /// </summary>
        Internal = 11, 

        /// <summary>
        /// Создаётся системой. Время действия ссылки ограничено, но ссылкой можно пользоваться бесчисленное число раз
        /// </summary>
        SingleUnlimited = 12,

        /// <summary>
        /// Время действия ссылки ограничено, и показывается оставшаяся продолжительность жизни
        /// </summary>
        TimeLimit = 13,

        /// <summary>
        /// Неограниченно, но не показывается в списке "Ссылки доступа"
        /// </summary>
        HideUnlimited = 14,

        None = 19,
        External = 20,
        Public = 21,
        Auto = 22,
        AutoAccess = 23,
        Guid = 24,
        OnlyForMe = 25,
        NoLimit = Unlimited,
        Permanent = Unlimited,
        OneDay = Day,
        Hour24 = Day,
        Temporary = TimeLimit
    }

    public enum LinkType
    {
        /// <summary>
        /// Unknown is 1, not 0, so an unset value of 0 matches no member.
        /// </summary>
        Unknown =   0x01,
        Document = 2,
        OfflineDocument = 3,
        File = 4,
        /// <summary>
        /// Values 4 and 8 are powers of two, while 2 and 3 are not, so this type is not safe to
        /// treat as flags.
        /// </summary>
        Directory = 8,
    }

    public enum GroupType
    {
        Position = 1, 
        Department = 2
    }

    /// <summary>
    /// Common shape of stored entities: id, root id, editable name and entity type.
    /// </summary>
    public interface IBaseEntity
    {
        long Id {get;}
        long RootId {get;}
        string Name {get;set;}
        EntityTypes EntityType {get;}
    }

}
