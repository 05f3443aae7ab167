using System.Collections.Generic;

namespace PELDEBEX.Client.Framework.Default.EventArgs
{
  /// <summary>An item event for a batch of updated items.</summary>
  public class ItemUpdatedEventArgs<TArgs> : System.EventArgs
  {
    public ItemUpdatedEventArgs(IList<TArgs> args) { Args = args; }

    public IList<TArgs> Args { get; private set; }
  }
}
