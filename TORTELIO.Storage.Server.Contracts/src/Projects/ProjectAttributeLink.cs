/*
 * Connects a project to an attribute, storing the value text and name next to the ValueType that
 * gives the value its type.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectAttributeLink
    {
        public long Id { get; set; }

        public long ProjectId { get; set; }

        public long AttributeId { get; set; }

        public string Values { get; set; }

        public string Name { get; set; }

        public ProjectAttributeValueType ValueType { get; set; }
    }
}
