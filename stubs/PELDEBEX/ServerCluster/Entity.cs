// Stand-in for the server's entity records and their DB services (not the real server): users,
// companies, contacts and projects, and which contacts stand in which company or project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Entity
{
  public class EntityRecord
  {
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public EntityType EntityType { get; set; }
    [XmlAttribute] public string Name { get; set; }
    /// <summary>The system entity this one stands for; empty when it is not a system item.</summary>
    [XmlAttribute] public Guid SystemId { get; set; }
    /// <summary>For a project: whether its items are shared, so lists under it are not scoped to it.</summary>
    [XmlAttribute] public bool ShareItems { get; set; }
    /// <summary>For a user: the rights held over other users' items.</summary>
    [XmlAttribute] public AccessRight Rights { get; set; }
  }

  public class EntityRelation
  {
    [XmlAttribute] public EntityType LeftType { get; set; }
    [XmlAttribute] public Guid LeftId { get; set; }
    [XmlAttribute] public EntityType RightType { get; set; }
    [XmlAttribute] public Guid RightId { get; set; }
    [XmlAttribute] public EntityRelationType RelationType { get; set; }
  }

  public class EntityDB
  {
    private readonly ServerData data;

    public EntityDB(ServerData data) { this.data = data; }

    public IList<EntityRecord> ReadAll() { return data.Entities.ToList(); }
  }

  public class EntityRelationDB
  {
    private readonly ServerData data;

    public EntityRelationDB(ServerData data) { this.data = data; }

    public IList<Guid> ListAllIds(EntityType leftType, Guid leftId, EntityType rightType, EntityRelationType relationType)
    {
      return data.EntityRelations.Where(r => r.LeftType == leftType && r.LeftId == leftId && r.RightType == rightType && r.RelationType == relationType)
                                 .Select(r => r.RightId).ToList();
    }
  }
}
