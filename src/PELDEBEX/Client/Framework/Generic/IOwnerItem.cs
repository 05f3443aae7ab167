using System;

namespace PELDEBEX.Client.Framework.Generic
{
  /// <summary>An item with an owner, whose rights over it are checked.</summary>
  public interface IOwnerItem
  {
    Guid ItemId { get; }
    Guid OwnerId { get; }
  }
}
