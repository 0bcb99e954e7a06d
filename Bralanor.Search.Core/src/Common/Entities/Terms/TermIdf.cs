namespace Bralanor.Search.Core.Common.Entities.Terms
{
    /// <summary>
    /// Term Inversive Document Frequency
    /// </summary>
    public class TermIdf
    {
        /// <summary>
        /// Term identifier
        /// </summary>
        public long TermId { get; set; }

        /// <summary>
        /// Number of occurrence in posts
        /// </summary>
        public long PostsCount { get; set; }

        /// <summary>
        /// Idf
        /// </summary>
        public double Idf { get; set; }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Idf is formatted with the current culture, so the decimal separator can differ
            // between machines.
            return $"TermID: {TermId}, PostsCount: {PostsCount}, Idf: {Idf}";
        }
    }
}
