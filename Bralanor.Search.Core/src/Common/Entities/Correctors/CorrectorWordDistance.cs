/*
 * Mutable holder pairing a From word and a To word with the Distance between them.
 */
namespace Bralanor.Search.Core.Common.Entities.Correctors
{
    /// <summary>
    /// Corrective word distance
    /// </summary>
    public sealed class CorrectorWordDistance {
        public double Distance { get; set; }
        public  string From { get; set; }
        public string To { get; set; }
    }
}
