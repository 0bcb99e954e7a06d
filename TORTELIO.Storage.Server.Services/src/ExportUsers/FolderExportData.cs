/*
 * Node of an in-memory folder tree for export, where each node links to its children and to its
 * parent object. MapFolder builds a bare node from an export database row, AddChild links a child
 * in both directions and passes down CreateBy, ClearChildren takes a subtree apart, and CloneLite
 * copies one node without its children.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public sealed class FolderExportData
    {
        /// <summary>
        /// Starts with an empty Children list, so AddChild and ClearChildren work on a fresh node,
        /// including one built by MapFolder.
        /// </summary>
        public FolderExportData()
        {
            Children = new List<FolderExportData>();
        }

        public long Id { get; set; }

        public long ParentId { get; set; }

        public string Title { get; set; }

        public int FolderType { get; set; }

        public bool IsFavorite { get; set; }

        public List<FolderExportData> Children { get; set; }

        public FolderExportData Parent { get; set; }

        /// <summary>
        /// Folder is a public field, not a property; MapFolder leaves it null and CloneLite copies
        /// the same reference.
        /// </summary>
        public DocumentDirectory Folder;

        /// <summary>
        /// Добавляет дочернюю папку
        /// </summary>
        /// <param name="child"></param>
        public void AddChild(FolderExportData child)
        {
            // The child's CreateBy is overwritten with this node's value, so a subtree built
            // through AddChild carries its root's value; the child's ParentId is left unchanged.
            child.CreateBy = CreateBy;
            Children.Add(child);
            // Setting Parent completes the two-way link; the child is not removed from the
            // Children of any parent it had before.
            child.Parent = this;
        }

        /// <summary>
        /// Рекурсивно очищает дочерние папки и сбрасывает ссылку на родителя.
        /// </summary>
        public void ClearChildren()
        {
            foreach (var child in Children)
            {
                // Recursion is depth-first, so every descendant loses its children and parent link
                // before this list is emptied, with one call level per tree level.
                child.ClearChildren();
            }

            Children.Clear();
            // Only this node's Parent is cleared; this node stays in its parent's Children list.
            Parent = null;
        }

        public string CreateBy { get; set; }

        /// <summary>
        /// Клонирует папку без дочерних папок.
        /// </summary>
        /// <returns>Клонированный FolderExportData</returns>
        public FolderExportData CloneLite()
        {
            // Children is a new empty list, but Parent and Folder are the same references as in
            // the source, so the clone points at a parent whose Children does not include it.
            return new FolderExportData
            {
                Id = Id,
                ParentId = ParentId,
                Title = Title,
                FolderType = FolderType,
                IsFavorite = IsFavorite,
                Folder = Folder,
                Children = new List<FolderExportData>(),
                Parent = Parent,
                CreateBy = CreateBy
            };
        }

        public override string ToString()
        {
            return $"{Id};{Title}";
        }

        /// <summary>
        /// Маппит папку
        /// </summary>
        /// <param name="folder">папка из базы экспорта</param>
        /// <returns>папка для экспорта</returns>
        public static FolderExportData MapFolder(ExportFolderInfo folder)
        {
            // Children comes from the constructor as an empty list, and Parent and Folder stay
            // null.
            return new FolderExportData
            {
                Id = folder.Id,
                CreateBy = folder.CreateBy,
                ParentId = folder.ParentId,
                Title = folder.Title,
                FolderType = folder.FolderType,
                IsFavorite = folder.IsFavorite
            };
        }
    }
}
