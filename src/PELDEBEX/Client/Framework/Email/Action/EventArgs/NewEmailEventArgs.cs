/*
 * An email item's id and owner, serializable so it can travel in drag data.
 */
using System;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Email.Action.EventArgs
{
  [Serializable]
  public class NewEmailEventArgs : ItemEventArgs
  {
    public NewEmailEventArgs(Guid itemId, Guid ownerId) : base(itemId, ownerId) { }
  }
}
