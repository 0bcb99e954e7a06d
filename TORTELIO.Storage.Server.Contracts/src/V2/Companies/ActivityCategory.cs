/*
 * Links an activity id to a category and subcategory pair with a name.
 */
namespace TORTELIO.Storage.Server.Contracts.V2.Companies;

public class ActivityCategory
{
    public long ActivityId { get; set; }

    public int CategoryId { get; set; }

    public int SubCategoryId { get; set; }

    public string Name { get; set; }
}
