using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Library.BaseTreeList
{
  /// <summary>A tree list of items of class T: one row per item, keyed by the item's UID.</summary>
  public class BaseTreeList<T> : TreeList, IItemList where T : ObjectBase<T>
  {
    private readonly Dictionary<string, NewEventArgs<T>> m_args = new Dictionary<string, NewEventArgs<T>>();
    private ITreeListHost<NewEventArgs<T>> m_host;

    public IEnumerable<NewEventArgs<T>> SelectionArgs
    {
      get { return Selection.Select(FindArgs).Where(args => args != null).ToList(); }
    }

    /// <summary>Binds the host's table and lets the host set its columns up.</summary>
    public void LoadData(ITreeListHost<NewEventArgs<T>> host)
    {
      m_host = host;
      DataSource = host.GetDataTable();
      // Every list table starts with the key, the parent key and the image index: none is shown.
      for (int column = 0; column < 3; column++)
        Columns[column].Visible = false;
      host.CustomizeColumns();
    }

    public NewEventArgs<T> FindArgs(string uid)
    {
      NewEventArgs<T> args;
      return uid != null && m_args.TryGetValue(uid, out args) ? args : null;
    }

    public NewEventArgs<T> FindArgs(TreeListNode node)
    {
      return FindArgs(node.GetValue(DataSource.PrimaryKey[0].ColumnName) as string);
    }

    public void SetArgs(IEnumerable<NewEventArgs<T>> list)
    {
      m_args.Clear();
      DataSource.Rows.Clear();
      foreach (NewEventArgs<T> args in list)
        AddArgs(args);
    }

    public void AddArgs(NewEventArgs<T> args)
    {
      DataRow row = DataSource.NewRow();
      if (!m_host.GetDataRow(args, row))
        return;
      DataSource.Rows.Add(row);
      m_args[args.UID] = args;
    }

    public void UpdateArgs(NewEventArgs<T> args)
    {
      m_args[args.UID] = args;
      DataRow row = DataSource.Rows.Find(args.UID);
      if (row != null)
        m_host.GetDataRow(args, row);
    }

    /// <param name="redraw">Redraws the rows from the items.</param>
    /// <param name="focus">Gives the list the focus afterwards.</param>
    public void UpdateArgsRange(IEnumerable<NewEventArgs<T>> list, bool redraw, bool focus)
    {
      foreach (NewEventArgs<T> args in list.ToList())
      {
        if (redraw)
          UpdateArgs(args);
        else
          m_args[args.UID] = args;
      }
      if (focus)
        Focus();
    }

    public void RemoveArgs(string uid)
    {
      m_args.Remove(uid);
      DataRow row = DataSource.Rows.Find(uid);
      if (row != null)
        DataSource.Rows.Remove(row);
    }

    void IItemList.UpdateItem(object item)
    {
      NewEventArgs<T> args = FindArgs(((T)item).Id.ToString());
      if (args == null)
        return;
      args.Item = (T)item;
      UpdateArgs(args);
    }
  }
}
