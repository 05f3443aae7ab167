using System.Collections.Generic;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.BaseWorker;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Library.BasePanels
{
  /// <summary>Loads the items of a list off the UI thread and hands them to the list's host.</summary>
  public abstract class LoadWorker<T> : AsyncWorker<bool, IList<NewEventArgs<T>>> where T : ObjectBase<T>
  {
    protected LoadWorker(ITreeListHost<NewEventArgs<T>> host)
    {
      Host = host;
    }

    protected ITreeListHost<NewEventArgs<T>> Host { get; private set; }

    /// <summary>The level of the items to load.</summary>
    public EntityLevel Level { get; set; }

    /// <summary>Takes what the panel asks to load before the next load.</summary>
    public virtual void SetParam(QueryParam param)
    {
      Level = param.Level;
    }

    protected override void OnCompleted(IList<NewEventArgs<T>> result)
    {
      Host.LoadArgs(result);
    }
  }
}
