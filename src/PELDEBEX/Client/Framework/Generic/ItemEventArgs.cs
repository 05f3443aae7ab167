using System;

namespace PELDEBEX.Client.Framework.Generic
{
  /// <summary>
  /// An item of another module (email, calendar, note), as it arrives in a drag item or an
  /// action's arguments; those modules themselves are not part of this program.
  /// </summary>
  [Serializable]
  public abstract class ItemEventArgs : EventArgs, IOwnerItem
  {
    protected ItemEventArgs(Guid itemId, Guid ownerId)
    {
      ItemId = itemId;
      OwnerId = ownerId;
    }

    public Guid ItemId { get; private set; }
    public Guid OwnerId { get; private set; }
  }
}
