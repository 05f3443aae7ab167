// Stand-in for the server's opportunity types and DB services (not the real server): in-process
// and in memory; reads really filter, and deletes and updates change the records.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Opportunity
{
  /// <summary>
  /// Opportunity records, their stages and types, and the DB services over the in-memory ServerData
  /// lists. Reads skip records marked Removed and return copies whose LinkedTo is rebuilt from the
  /// item relations that name the opportunity on their right side, so callers never hold the stored
  /// objects. Save stores a copy stamped with the current UTC time and replaces any record of the
  /// same id. MarkAsRemoved keeps the record but hides it from reads, while Delete drops it from
  /// the list.
  /// </summary>
  public enum OpportunityPropertyType { Opportunity, Type }

  public enum OpportunityClassification { Opportunity, Lead }

  /// <summary>A stage (PropertyType Opportunity) or a type of opportunity.</summary>
  public class OpportunityProperty
  {
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public string Name { get; set; }
    [XmlAttribute] public OpportunityPropertyType PropertyType { get; set; }
    [XmlAttribute] public bool IsCompletedWon { get; set; }
    [XmlAttribute] public bool IsCompletedLost { get; set; }
  }

  [Serializable]
  public class Opportunity : ObjectBase<Opportunity>
  {
    public Opportunity()
    {
      AssignedTo = new List<Guid>();
      LinkedTo = new List<EntityBase>();
    }

    [XmlAttribute] public DateTime CreatedOn { get; set; }
    [XmlAttribute] public DateTime ExpiryDate { get; set; }
    [XmlAttribute] public DateTime Timestamp { get; set; }
    [XmlAttribute] public Guid CurrencyId { get; set; }
    [XmlAttribute] public float SaleAmount { get; set; }
    [XmlAttribute] public Guid StageId { get; set; }
    [XmlAttribute] public Guid TypeId { get; set; }
    [XmlAttribute] public OpportunityClassification Classification { get; set; }
    [XmlAttribute] public bool Removed { get; set; }
    [XmlElement("Assignee")] public List<Guid> AssignedTo { get; set; }
    /// <summary>The entities the opportunity is linked to, filled from the relations on each read.</summary>
    [XmlIgnore] public List<EntityBase> LinkedTo { get; set; }

    public override Opportunity Copy()
    {
      Opportunity copy = base.Copy();
      copy.AssignedTo = new List<Guid>(AssignedTo);
      copy.LinkedTo = new List<EntityBase>(LinkedTo);
      return copy;
    }
  }

  public class OpportunityPropertyDB
  {
    private readonly ServerData data;

    public OpportunityPropertyDB(ServerData data) { this.data = data; }

    public IDictionary<Guid, OpportunityProperty> LoadAll() { return data.Properties.ToDictionary(p => p.Id); }
  }

  public class OpportunityDB : IBaseDB<Opportunity>
  {
    private readonly ServerData data;

    public OpportunityDB(ServerData data) { this.data = data; }

    /// <summary>
    /// The opportunities linked to entity (and to parent, when one is given), changed at or after
    /// fromTimestamp. An empty id list filters nothing.
    /// </summary>
    public IList<Opportunity> ReadAll(Guid? ownerId, IList<Guid> typeIds, IList<Guid> stageIds, IList<Guid> ids,
                                      EntityBase entity, EntityBase parent, DateTime fromTimestamp)
    {
      return data.Opportunities.Where(o => !o.Removed && (ownerId == null || o.OwnerId == ownerId) &&
                                           (typeIds.Count == 0 || typeIds.Contains(o.TypeId)) &&
                                           (stageIds.Count == 0 || stageIds.Contains(o.StageId)) &&
                                           (ids.Count == 0 || ids.Contains(o.Id)) &&
                                           o.Timestamp >= fromTimestamp && IsLinked(o, entity) &&
                                           (parent == null || IsLinked(o, parent)))
                               .Select(Copy).ToList();
    }

    public Opportunity Read(Guid id)
    {
      return data.Opportunities.Where(o => o.Id == id && !o.Removed).Select(Copy).FirstOrDefault();
    }

    /// <summary>Creates the opportunity, or replaces the one of the same id.</summary>
    public void Save(Opportunity opportunity)
    {
      Opportunity saved = opportunity.Copy();
      saved.Timestamp = DateTime.UtcNow;
      data.Opportunities.RemoveAll(o => o.Id == saved.Id);
      data.Opportunities.Add(saved);
    }

    public void MarkAsRemoved(Guid id)
    {
      data.Opportunities.Where(o => o.Id == id).ToList().ForEach(o => o.Removed = true);
    }

    public void Delete(Guid id)
    {
      data.Opportunities.RemoveAll(o => o.Id == id);
    }

    public IList<Guid> GetAssignees(Guid id)
    {
      return data.Opportunities.Where(o => o.Id == id).SelectMany(o => o.AssignedTo).ToList();
    }

    public void UpdateAssigneees(Guid id, IList<Guid> assignees)
    {
      data.Opportunities.Where(o => o.Id == id).ToList().ForEach(o => o.AssignedTo = assignees.ToList());
    }

    private bool IsLinked(Opportunity opportunity, EntityBase entity)
    {
      return data.ItemRelations.Any(r => r.RightType == ItemType.Opportunity && r.RightId == opportunity.Id &&
                                         r.LeftType == entity.EntityType && r.LeftId == entity.Id);
    }

    private Opportunity Copy(Opportunity opportunity)
    {
      Opportunity copy = opportunity.Copy();
      copy.LinkedTo = data.ItemRelations.Where(r => r.RightType == ItemType.Opportunity && r.RightId == opportunity.Id)
                                        .Select(r => new EntityBase(r.LeftType, r.LeftId)).ToList();
      return copy;
    }
  }
}
