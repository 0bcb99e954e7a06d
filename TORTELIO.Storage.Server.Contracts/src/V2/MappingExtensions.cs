/*
 * Converts company and employee view types to and from their flat entity forms. Company nests its
 * descriptive fields in CompanyInfo while CompanyEntity holds them flat, so these mappers fold and
 * unfold that block. Employee carries GeoId and LanguageSkills, which EmployeeEntity lacks, so a
 * round trip through the entity loses both. ToCompany and ToEmployee return null for null input,
 * whereas ToCompanyEntity and ToEmployeeEntity read src directly and throw NullReferenceException
 * on null.
 */
using TORTELIO.Storage.Server.Contracts.V2.Companies;

namespace TORTELIO.Storage.Server.Contracts.V2
{
    public static class MappingExtensions
    {
        /// <summary>
        /// OwnersList is not carried over and CreatorId stays 0; when CompanyInfo is null, Created
        /// becomes the current UTC time and the description and work-time fields become null.
        /// </summary>
        public static CompanyEntity ToCompanyEntity(this Company src)
        {
            return new()
            {
                CompanyId = src.CompanyId,
                CompanyName = src.CompanyName,
                Created = src.CompanyInfo?.Created ?? System.DateTime.UtcNow,
                Description = src.CompanyInfo?.Description,
                WorkTimeBegin = src.CompanyInfo?.WorkTimeBegin,
                WorkTimeEnd = src.CompanyInfo?.WorkTimeEnd
            };
        }

        /// <summary>
        /// Always builds a CompanyInfo, even when every copied field is null or default; OwnersList
        /// stays null and CreatorId is dropped.
        /// </summary>
        public static Company ToCompany(this CompanyEntity src)
        {
            return src is null ? null : new()
            {
                CompanyId = src.CompanyId,
                CompanyName = src.CompanyName,
                CompanyInfo = new()
                {
                    Description = src.Description,
                    WorkTimeBegin = src.WorkTimeBegin,
                    WorkTimeEnd = src.WorkTimeEnd,
                    Created = src.Created
                },
            };
        }

        /// <summary>
        /// GeoId and LanguageSkills have no counterpart in EmployeeEntity and are dropped here.
        /// </summary>
        public static EmployeeEntity ToEmployeeEntity(this Employee src)
        {
            return new() {
                EmployeeId = src.EmployeeId,
                ChatUserId = src.ChatUserId,
                EmployeeName = src.EmployeeName,
                EmployeeStatus = src.EmployeeStatus,
                EmployeeType = src.EmployeeType,
                Vehicle = src.Vehicle,
                Gender = src.Gender,
                Position = src.Position,
                Role = src.Role,
                YearsOfExperience = src.YearsOfExperience
            };
        }

        /// <summary>
        /// LanguageSkills starts as an empty list, not null, and GeoId stays 0 because the entity
        /// holds neither.
        /// </summary>
        public static Employee ToEmployee(this EmployeeEntity src)
        {
            return src is null
                ? null
                : new Employee
                {
                    EmployeeId = src.EmployeeId,
                    EmployeeName = src.EmployeeName,
                    ChatUserId = src.ChatUserId,
                    EmployeeStatus = src.EmployeeStatus,
                    Role = src.Role,
                    Vehicle = src.Vehicle,
                    YearsOfExperience = src.YearsOfExperience,
                    Gender = src.Gender,
                    EmployeeType = src.EmployeeType,
                    Position = src.Position,
                    LanguageSkills = new(),
                };
        }
    }
}
