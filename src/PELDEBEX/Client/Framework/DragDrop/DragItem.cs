using System;

namespace PELDEBEX.Client.Framework.DragDrop
{
  /// <summary>Items dragged or copied out of a module, as the data of a drag or the clipboard.</summary>
  [Serializable]
  public abstract class DragItem
  {
    protected DragItem(string module, Array items)
    {
      Module = module;
      Items = items;
    }

    /// <summary>The module that opens the items.</summary>
    public string Module { get; private set; }
    public Array Items { get; private set; }
  }
}
