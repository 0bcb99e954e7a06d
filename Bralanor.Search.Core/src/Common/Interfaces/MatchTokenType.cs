/*
 * Kinds a matched token can be, from words and symbols to dates, phones, emails, URLs, intervals
 * and whitespace.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    public enum MatchTokenType
    {
        Word,
        Symbol,
        Date,
        Time,
        TimeInterval,
        Address,
        Place,
        Abr,
        Fio,
        Number,
        Phone,
        Object,
        Other,
        Email,
        Url,
        ShortWord,
        ForeignWord,
        NumberEnumeration,
        Interval,
        Whitespace
    }
}
