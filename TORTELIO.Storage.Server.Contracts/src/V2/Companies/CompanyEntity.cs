/*
 * Flat company record with creator, name, description, optional work-time bounds and creation
 * time, which MappingExtensions folds into CompanyInfo.
 */
namespace TORTELIO.Storage.Server.Contracts.V2.Companies;

using System;

public class CompanyEntity
{
    public long CompanyId { get; set; }

    public long CreatorId { get; set; }

    public string CompanyName { get; set; }

    public string Description { get; set; }

    public TimeSpan? WorkTimeBegin { get; set; }

    public TimeSpan? WorkTimeEnd { get; set; }

    public DateTime Created { get; set; }
}
