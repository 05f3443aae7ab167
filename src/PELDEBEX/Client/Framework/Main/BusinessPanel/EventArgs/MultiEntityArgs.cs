using System.Linq;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs
{
  /// <summary>A request to list the items of entities chosen under a parent entity.</summary>
  public class MultiEntityArgs : System.EventArgs
  {
    public MultiEntityArgs(EntityItem[] entities, EntityItem parentEntity, EntityRelationType parentRelation)
    {
      Entities = entities;
      ParentEntity = parentEntity;
      ParentRelation = parentRelation;
    }

    public EntityItem[] Entities { get; private set; }
    public EntityItem ParentEntity { get; private set; }
    /// <summary>How the entities stand under the parent.</summary>
    public EntityRelationType ParentRelation { get; private set; }
    /// <summary>The type of the (first) entity chosen.</summary>
    public EntityType Type { get { return Entities[0].EntityType; } }

    /// <summary>Whether the same entities, in the same order, are named.</summary>
    public bool EqualsEntities(EntityItem[] entities)
    {
      return Entities.Select(e => e.Entity.EntityType + "/" + e.Id).SequenceEqual(entities.Select(e => e.Entity.EntityType + "/" + e.Id));
    }

    public override bool Equals(object obj)
    {
      var other = obj as MultiEntityArgs;
      return other != null && EqualsEntities(other.Entities) && other.ParentRelation == ParentRelation &&
             other.ParentEntity.EntityType == ParentEntity.EntityType && other.ParentEntity.Id == ParentEntity.Id;
    }

    public override int GetHashCode()
    {
      return Entities.Length == 0 ? 0 : Entities[0].Id.GetHashCode();
    }
  }
}
