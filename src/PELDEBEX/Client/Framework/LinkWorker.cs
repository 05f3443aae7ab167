using System;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework
{
  /// <summary>Links items (emails, calendar items, notes, tasks) to an item of class T on the server.</summary>
  public class LinkWorker<T, TArgs> where T : ObjectBase<T> where TArgs : IOwnerItem
  {
    private readonly BaseTreeList<T> m_list;

    /// <param name="list">The list that shows the items linked to.</param>
    public LinkWorker(BaseTreeList<T> list)
    {
      m_list = list;
    }

    /// <summary>
    /// Creates one relation per linked item to args.Item. A failure is thrown to the caller.
    /// </summary>
    /// <param name="waitCursor">Shows the wait cursor on the owner while linking.</param>
    /// <param name="redraw">Redraws the row of the item linked to.</param>
    public void Run(LinkEventArgs<T, TArgs> args, bool waitCursor, bool redraw, IWin32Window owner)
    {
      var form = owner as Control;
      if (waitCursor && form != null) form.UseWaitCursor = true;
      try
      {
        var itemEntityType = (EntityType)Enum.Parse(typeof(EntityType), typeof(T).Name);
        foreach (TArgs linked in args.Items)
          ServerProvider.Server.ItemRelationDB.Create(new ItemRelation
          {
            LeftType = itemEntityType, LeftId = args.Item.Id, RightType = (ItemType)args.LinkedType, RightId = linked.ItemId
          });
        NewEventArgs<T> row = m_list.FindArgs(args.Item.Id.ToString());
        if (redraw && row != null) m_list.UpdateArgs(row);
      }
      finally
      {
        if (form != null) form.UseWaitCursor = false;
      }
    }
  }
}
