/*
 * Reads every entity record from the server's entity database once, when the cache is built, and
 * answers lookups by type and id, or lists of one type, from memory. User, contact and project
 * records become their own item subclasses, so callers can cast lookups of those types.
 */
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Client.Access.Cache
{
  /// <summary>The users, companies, contacts and projects, read from the server once.</summary>
  public class CommonCache
  {
    private readonly List<EntityItem> m_items;

    public CommonCache(Server server)
    {
      m_items = server.EntityDB.ReadAll().Select(ToItem).ToList();
    }

    /// <summary>The cached item of the entity, or null.</summary>
    public EntityItem GetEntityItem(EntityBase entity)
    {
      return m_items.FirstOrDefault(i => i.EntityType == entity.EntityType && i.Id == entity.Id);
    }

    public IList<EntityItem> Items(EntityType type)
    {
      // Sorted by name on each call into a new list, so callers may change the list they get.
      return m_items.Where(i => i.EntityType == type).OrderBy(i => i.Name).ToList();
    }

    private static EntityItem ToItem(EntityRecord record)
    {
      switch (record.EntityType)
      {
        case EntityType.User: return new UserItem(record);
        case EntityType.Contact: return new ContactItem(record);
        case EntityType.Project: return new ProjectItem(record);
        default: return new EntityItem(record);
      }
    }
  }
}
