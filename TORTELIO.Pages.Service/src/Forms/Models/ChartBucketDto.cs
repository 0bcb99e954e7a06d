/*
 * One chart bucket: a key and how many answers fell into it.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class ChartBucketDto
{
    public string Key { get; init; }

    public int Count { get; init; }
}
