using System;
using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Pages.Models;

/// <summary>
/// Resposta de <c>GET /p/{referenceOrId}</c>. Contém o documento e a árvore
/// navegável em uma única resposta; <see cref="Tree"/> pode ser nulo.
/// </summary>
public sealed class PublicPageDto
{
    public PageDetailsDto Document { get; init; }
    public PublicPageTreeDto Tree { get; set; }
    /// <summary>
    /// This is a non-nullable Guid, so when there is no parent it serializes as the empty Guid.
    /// </summary>
    public Guid RootParentId { get; set; }
    public string Lang { get; set; }
}

/// <summary>
/// Nó da árvore pública de páginas, com os campos estruturais usados na navegação lateral.
/// </summary>
public sealed class PublicPageTreeDto
{
    public string Title { get; init; }
    public string Id { get; init; }
    public string Icon { get; init; }
    public int Order { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
    /// <summary>
    /// The node is recursive; leaf nodes may have a null or an empty Children list.
    /// </summary>
    public IReadOnlyList<PublicPageTreeDto> Children { get; init; }
}
