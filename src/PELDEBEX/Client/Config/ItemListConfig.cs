using System.Collections.Generic;
using System.Runtime.Serialization;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Config
{
  /// <summary>Which items of an entity a list shows: at any level, or only the login user's own.</summary>
  public enum EntityLevel { AnyLevel, AnyLevelOrNonSys, Self, AllUsers }

  /// <summary>The settings of one list: its level per entity type, and whether it shows the preview.</summary>
  [DataContract]
  public class ItemListConfig
  {
    public ItemListConfig(EntityLevel defaultLevel)
    {
      DefaultLevel = defaultLevel;
      Levels = new Dictionary<EntityType, EntityLevel>();
    }

    [DataMember] public EntityLevel DefaultLevel { get; set; }
    [DataMember] public Dictionary<EntityType, EntityLevel> Levels { get; set; }
    [DataMember] public bool ShowPreview { get; set; }

    public EntityLevel GetEntityLevel(EntityType type)
    {
      EntityLevel level;
      return Levels.TryGetValue(type, out level) ? level : DefaultLevel;
    }

    public void SetEntityLevel(EntityType type, EntityLevel level)
    {
      Levels[type] = level;
    }
  }
}
