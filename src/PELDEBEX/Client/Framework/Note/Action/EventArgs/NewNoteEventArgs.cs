/*
 * Serializable item event arguments for a note, passing its item id and owner id to ItemEventArgs.
 */
using System;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Note.Action.EventArgs
{
  [Serializable]
  public class NewNoteEventArgs : ItemEventArgs
  {
    public NewNoteEventArgs(Guid itemId, Guid ownerId) : base(itemId, ownerId) { }
  }
}
