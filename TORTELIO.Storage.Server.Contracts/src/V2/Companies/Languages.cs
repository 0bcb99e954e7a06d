namespace TORTELIO.Storage.Server.Contracts.V2.Companies
{
    public class Language
    {
        /// <summary>
        /// Ид записи
        /// </summary>
        public int LanguageCode { get; set; }

        /// <summary>
        /// Наименование языка
        /// </summary>
        public string LanguageName { get; set; }
    }

    /// <summary>
    /// Links an expert to a Language with a SkillLevel. The skill scale is not bounded here, and
    /// Language may be null.
    /// </summary>
    public class LanguageSkill
    {
        /// <summary>
        /// Ид эксперта
        /// </summary>
        public long EmployeeId { get; set; }

        /// <summary>
        /// Язык
        /// </summary>
        public Language Language { get; set; }

        /// <summary>
        /// Уровень навыка
        /// </summary>
        public int SkillLevel { get; set; }
    }
}
