/*
 * A calendar item's id and owner, serializable so it can travel in drag data.
 */
using System;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Calendar.Action.EventArgs
{
  [Serializable]
  public class NewCalendarEventArgs : ItemEventArgs
  {
    public NewCalendarEventArgs(Guid itemId, Guid ownerId) : base(itemId, ownerId) { }
  }
}
