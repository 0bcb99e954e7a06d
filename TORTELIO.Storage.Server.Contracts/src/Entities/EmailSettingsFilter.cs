using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Mail filter rule; IsAny and IsAllTrue together decide how the Conditions are combined.
    /// </summary>
    public sealed class EmailSettingsFilter
    {
        public long FolderId { get; set; }


        /// <summary>   
        /// Свойство устанавливает выполняется ли "Any", т.е. выполняется ли хотя бы одно правило
        /// или "All", т.е. должны выполняться все правила
        /// </summary>
        public bool IsAny { get; set; }


        /// <summary>   
        /// Свойство устанавливает где должны выполняться все правила (TRUE) или
        /// все правила должны не выполняться (FALSE)
        /// </summary>
        public bool IsAllTrue { get; set; }


        public List<EmailSettingsFilterCondition> Conditions { get; set; }


        public EmailSettingsFilterAction Action { get; set; }
    }
}
