namespace TORTELIO.Storage.Server.Contracts.V2.Companies
{
    using System;
    using System.Collections.Generic;

    public class CompanyInfo
    {
        public string Description { get; set; }

        /// <summary>
        /// Дата создания компании (в настоящее время реализовано через дату начала действия лицензии)
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Таймер работы экспертов.
        /// </summary>
        public TimeSpan? WorkTimeBegin { get; set; }

        /// <summary>
        /// Nullable like WorkTimeBegin, so either end of the work time may be missing.
        /// </summary>
        public TimeSpan? WorkTimeEnd { get; set; }

        /// <summary>
        /// Not mapped to or from CompanyEntity, and ToCompany leaves it null.
        /// </summary>
        public List<ActivityCategory> ActivityCategories { get; set; }
    }
}
