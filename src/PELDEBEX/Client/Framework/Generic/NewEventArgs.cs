using System;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Generic
{
  /// <summary>An item as a list row and as an item event: the item, and the user the event is from.</summary>
  [Serializable]
  public class NewEventArgs<T> : EventArgs, IOwnerItem where T : ObjectBase<T>
  {
    public NewEventArgs(T item, Guid userId, bool removed = false)
    {
      Item = item;
      UserId = userId;
      Removed = removed;
    }

    public T Item { get; set; }
    public Guid UserId { get; private set; }
    public bool Removed { get; private set; }
    public string ParentID { get; set; }
    public int ImageIndex { get; set; }

    /// <summary>The row key: the item's id.</summary>
    public string UID { get { return Item.Id.ToString(); } }
    public Guid ItemId { get { return Item.ItemId; } }
    public Guid OwnerId { get { return Item.OwnerId; } }
  }
}
