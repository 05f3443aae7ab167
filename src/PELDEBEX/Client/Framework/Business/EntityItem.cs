using System;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Client.Framework.Business
{
  /// <summary>A user, company, contact or project as the client keeps it.</summary>
  public class EntityItem
  {
    public EntityItem(EntityRecord record)
    {
      Id = record.Id;
      EntityType = record.EntityType;
      Name = record.Name;
      SystemId = record.SystemId;
    }

    public Guid Id { get; private set; }
    public EntityType EntityType { get; private set; }
    public string Name { get; private set; }
    /// <summary>The system entity this one stands for, when it is a system item.</summary>
    public Guid SystemId { get; private set; }
    public bool IfSystem { get { return SystemId != Guid.Empty; } }
    public EntityBase Entity { get { return new EntityBase(EntityType, Id); } }
  }
}
