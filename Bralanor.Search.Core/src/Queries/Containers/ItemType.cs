namespace Bralanor.Search.Core.Queries.Containers { enum ItemType { Word, Condition, Group, Char } }
