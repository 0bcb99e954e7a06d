/*
 * Exposes a fixed list of short Russian prefixes and particles through an instance field.
 */
namespace Bralanor.Search.Core.Common.Entities.Correctors
{
    class RuNegWordLists
    {

        public readonly string[] NegWords = new string[] {
            "не", "без", "бес", "в", "ни", "ото", "от", "об", "под", "про", "с", "из", "над", "при", "пре", "у"};
    }
}
