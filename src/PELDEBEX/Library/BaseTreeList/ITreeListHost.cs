using System.Collections.Generic;
using System.Data;

namespace PELDEBEX.Library.BaseTreeList
{
  /// <summary>What a tree list asks of the panel that shows it: the table, the rows, the loaded items.</summary>
  public interface ITreeListHost<TArgs>
  {
    /// <summary>The icon of the host's items.</summary>
    int IconIndex { get; }

    DataTable GetDataTable();

    /// <summary>Fills the row from the item; false leaves the item out of the list.</summary>
    bool GetDataRow(TArgs args, DataRow row);

    void CustomizeColumns();

    /// <summary>Shows the loaded items in place of those shown.</summary>
    void LoadArgs(IList<TArgs> args);
  }
}
