// Stand-in for the server's common types and DB services (not the real server): in-process and in
// memory, over the records of one data file (see Server). Only the members the client calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PELDEBEX.ServerCluster.Common
{
  public enum EntityType { User, Company, Contact, Project, Opportunity, Person }

  /// <summary>How an entity stands under its parent. Several names stand for one relation.</summary>
  public enum EntityRelationType
  {
    LinkedTo, SingleEntityShare = LinkedTo, StandaloneSystemItem = LinkedTo, Multiple = LinkedTo,
    In, Company_Contact = In
  }

  /// <summary>The kinds of linked items. An opportunity's links are the same under the name Lead.</summary>
  public enum ItemType { Opportunity, Sales, Task, Email, Calendar, Note, Lead = Opportunity }

  [Flags]
  public enum AccessRight { None = 0, Read = 1, Modify = 2, Remove = 4 }

  public static class Constants
  {
    public static readonly DateTime SqlMinimumDateTime = new DateTime(1753, 1, 1);
  }

  [Serializable]
  public class EntityBase
  {
    public EntityBase(EntityType entityType, Guid id)
    {
      EntityType = entityType;
      Id = id;
    }

    public EntityType EntityType { get; private set; }
    public Guid Id { get; private set; }
  }

  [Serializable]
  public abstract class ObjectBase<T> where T : ObjectBase<T>
  {
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public string Name { get; set; }
    [XmlAttribute] public Guid OwnerId { get; set; }

    public Guid ItemId { get { return Id; } }

    /// <summary>What the server hands out: a copy, as a remote server would.</summary>
    public virtual T Copy() { return (T)MemberwiseClone(); }
  }

  public interface IBaseDB<T> where T : ObjectBase<T>
  {
    /// <summary>The item, or null when the server has none of that id.</summary>
    T Read(Guid id);
  }

  public class Currency
  {
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public string Name { get; set; }
  }

  /// <summary>An item (right) linked to an entity or another item (left).</summary>
  public class ItemRelation
  {
    [XmlAttribute] public EntityType LeftType { get; set; }
    [XmlAttribute] public Guid LeftId { get; set; }
    [XmlAttribute] public ItemType RightType { get; set; }
    [XmlAttribute] public Guid RightId { get; set; }
  }

  public class CurrencyDB
  {
    private readonly ServerData data;

    public CurrencyDB(ServerData data) { this.data = data; }

    public IDictionary<Guid, Currency> LoadAll() { return data.Currencies.ToDictionary(c => c.Id); }
  }

  public class ItemRelationDB
  {
    private readonly Server server;

    public ItemRelationDB(Server server) { this.server = server; }

    private List<ItemRelation> Relations { get { return server.Data.ItemRelations; } }

    public IList<ItemRelation> ListAll(ItemType itemType, Guid itemId)
    {
      return Relations.Where(r => r.RightType == itemType && r.RightId == itemId).ToList();
    }

    public void Delete(EntityType entityType, Guid entityId, ItemType itemType, Guid itemId)
    {
      Relations.RemoveAll(r => r.LeftType == entityType && r.LeftId == entityId && r.RightType == itemType && r.RightId == itemId);
    }

    /// <summary>Links an item to an opportunity; an opportunity that is gone is refused.</summary>
    public void Create(ItemRelation relation)
    {
      if (relation.LeftType == EntityType.Opportunity && server.OpportunityDB.Read(relation.LeftId) == null)
        throw new InvalidOperationException("The opportunity does not exist any more.");
      Delete(relation.LeftType, relation.LeftId, relation.RightType, relation.RightId);
      Relations.Add(relation);
    }
  }
}
