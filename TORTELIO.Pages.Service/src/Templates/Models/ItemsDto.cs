/*
 * Generic wrapper that puts any list under an Items property.
 */
using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class ItemsDto<T>
{
    public IReadOnlyList<T> Items { get; init; }
}
