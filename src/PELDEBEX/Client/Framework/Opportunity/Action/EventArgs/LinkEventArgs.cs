using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Opportunity.Action.EventArgs
{
  /// <summary>The kind of a linked item; each stands for the item type of its relations.</summary>
  public enum LinkedItemType
  {
    None = -1, Opportunity = ItemType.Opportunity, Email = ItemType.Email, Appointment = ItemType.Calendar,
    Event = ItemType.Calendar, Note = ItemType.Note, Task = ItemType.Task
  }

  /// <summary>Items of one kind to link to an item.</summary>
  public class LinkEventArgs<T, TArgs> : System.EventArgs
  {
    public LinkEventArgs(T item, LinkedItemType itemType, TArgs[] items, LinkedItemType linkedType)
    {
      Item = item;
      ItemType = itemType;
      Items = items;
      LinkedType = linkedType;
    }

    public T Item { get; private set; }
    public LinkedItemType ItemType { get; private set; }
    public TArgs[] Items { get; private set; }
    public LinkedItemType LinkedType { get; private set; }
  }
}
