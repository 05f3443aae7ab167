using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Library.BasePanels.Components
{
  /// <summary>A load worker that queries the server for the items of a list.</summary>
  public abstract class QueryWorker<T> : LoadWorker<T> where T : ObjectBase<T>
  {
    protected QueryWorker(ITreeListHost<NewEventArgs<T>> host, IBaseDB<T> database, ItemType itemType)
      : base(host)
    {
    }

    /// <summary>The items changed at or after fromTimestamp.</summary>
    protected abstract IList<NewEventArgs<T>> LoadDB(DateTime fromTimestamp);

    protected NewEventArgs<T> GetArgs(T item)
    {
      return new NewEventArgs<T>(item, Client.Global.Global.LoginUserId) { ImageIndex = Host.IconIndex };
    }

    /// <summary>Loads all the items; at level Self only the login user's own are kept.</summary>
    protected override IList<NewEventArgs<T>> DoWork(bool reload)
    {
      IList<NewEventArgs<T>> items = LoadDB(DateTime.MinValue);
      return Level == EntityLevel.Self ? items.Where(args => args.OwnerId == Client.Global.Global.LoginUserId).ToList() : items;
    }
  }
}
