using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Library.BasePanels
{
  public delegate void BarItemHandler(BarItem item, AccessRight right);

  /// <summary>
  /// A panel that lists the items of class T of the entity last asked for: a toolbar, the list and
  /// a preview pane. It takes the actions registered under its module and the item events of T.
  /// </summary>
  public abstract class BaseListPanel<T> : UserControl, ITreeListHost<NewEventArgs<T>> where T : ObjectBase<T>
  {
    protected readonly BaseTreeList<T> m_lvwList = new BaseTreeList<T> { Dock = DockStyle.Fill };
    protected readonly string m_viewModule;
    protected MultiEntityArgs m_lastRequest;

    private readonly int m_iconIndex;
    private readonly ToolStrip m_bar = new ToolStrip { ImageList = ControlIconList.ImageList };
    private readonly TextBox m_preview = new TextBox { Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 110, Visible = false };

    /// <param name="viewModule">The module that opens the items; the log, list and preview modules
    /// name the other screens of the items, which are not part of this program.</param>
    protected BaseListPanel(IBaseDB<T> database, int iconIndex, string viewModule, string logModule,
                            string listModule, string previewModule = null)
    {
      m_iconIndex = iconIndex;
      m_viewModule = viewModule;
    }

    protected abstract ItemType ItemType { get; }
    protected abstract string ItemName { get; }
    protected abstract string ItemNamePlural { get; }

    public int IconIndex { get { return m_iconIndex; } }
    public ModuleInfo ModuleInfo { get { return new ModuleInfo(GetType()); } }
    protected Server Server { get { return ServerProvider.Server; } }
    protected IEnumerable<NewEventArgs<T>> Selection { get { return m_lvwList.SelectionArgs; } }

    /// <summary>Lays the toolbar, the list and the preview out, with the commands of every list.</summary>
    protected void InitControls()
    {
      Controls.Add(m_lvwList);
      Controls.Add(m_preview);
      Controls.Add(m_bar);
      m_bar.Items.Add(new ToolStripLabel(ItemNamePlural));
      AddBarItem(new BarButtonItem { Caption = LanguageService.GetString("Common.Remove") }, AccessRight.Remove,
                 (item, right) => { if (OnRemove()) Remove(); });
      AddBarItem(new BarButtonItem { Caption = LanguageService.GetString("Common.Copy") }, AccessRight.Read, (item, right) => Copy());
      m_lvwList.FocusedNodeChanged += (s, e) => Preview();
      m_lvwList.AllowDrop = true;
      m_lvwList.DragOver += (s, e) => e.Effect = Facade.GetDropEffect(this, DropParam(e), e.Data);
      m_lvwList.DragDrop += (s, e) => Facade.DoDropAction(this, DropParam(e), e.Data);
    }

    /// <summary>Puts the item on the toolbar, or in the parent's menu; a click calls the handler.</summary>
    protected TItem AddBarItem<TItem>(TItem item, AccessRight right, BarItemHandler handler, BarSubItem parent = null)
      where TItem : BarItem
    {
      if (parent == null)
        m_bar.Items.Add(item.Link);
      else
        parent.AddItem(item);
      if (handler != null)
        item.ItemClick += (s, e) => handler(e.Item, right);
      return item;
    }

    /// <summary>Takes the handler under this panel's module and the key, in place of any before.</summary>
    /// <param name="queued">Runs the handler from the UI queue, after the sender goes on.</param>
    protected void AddSupportedAction(string key, ActionHandler handler, bool queued = false)
    {
      Actions.Register(ModuleInfo.Name, key, queued ? (k, s, e) => { BeginInvoke(handler, k, s, e); return null; } : handler);
    }

    public virtual void RegisterHandlers()
    {
      Actions.AddItemHandler(typeof(T), OnItemEvent);
    }

    /// <summary>Loads the items that GetLoadParam names, in place of those shown.</summary>
    protected void RefreshData()
    {
      LoadWorker<T> worker = GetLoadWorker();
      QueryParam param = GetLoadParam();
      if (param != null)
        worker.SetParam(param);
      worker.Run(true);
    }

    public void LoadArgs(IList<NewEventArgs<T>> args)
    {
      m_lvwList.SetArgs(args);
      Preview();
    }

    /// <summary>Takes the selected items out of the list.</summary>
    protected void Remove()
    {
      foreach (NewEventArgs<T> args in Selection)
        m_lvwList.RemoveArgs(args.UID);
    }

    /// <summary>Shows or hides the preview as the list's config says, with the focused item's fields.</summary>
    protected void Preview()
    {
      ItemListConfig config = GetItemListConfig();
      m_preview.Visible = config != null && config.ShowPreview;
      TreeListNode node = m_lvwList.FocusedNode;
      m_preview.Text = node == null ? "" : string.Join(Environment.NewLine, m_lvwList.Columns.Where(c => c.Visible && !DrawIcon(c))
                                                                               .Select(c => c.Caption + ": " + node.GetValue(c.FieldName)));
    }

    protected virtual ItemListConfig GetItemListConfig()
    {
      return null;
    }

    protected virtual QueryParam GetLoadParam()
    {
      return null;
    }

    protected abstract LoadWorker<T> GetLoadWorker();

    /// <summary>Asks before the Remove command takes the selected items out; false keeps them.</summary>
    protected virtual bool OnRemove()
    {
      return false;
    }

    protected abstract void Copy();

    public abstract void CustomizeColumns();
    protected abstract void CustomizeImageColumn(string columnName);
    protected abstract void SetColName();
    protected abstract bool DrawIcon(TreeListColumn treeListColumn);
    public abstract DataTable GetDataTable();
    public abstract bool GetDataRow(NewEventArgs<T> log, DataRow row);

    protected virtual EventArgs OnItemCreated(string key, object sender, EventArgs e)
    {
      m_lvwList.AddArgs((NewEventArgs<T>)e);
      return null;
    }

    protected virtual EventArgs OnItemUpdated(string key, object sender, EventArgs e)
    {
      var args = (NewEventArgs<T>)e;
      if (m_lvwList.FindArgs(args.UID) != null)
        m_lvwList.UpdateArgs(args);
      return null;
    }

    protected virtual EventArgs OnItemRemoved(string key, object sender, EventArgs e)
    {
      m_lvwList.RemoveArgs(((NewEventArgs<T>)e).UID);
      return null;
    }

    /// <summary>A batch of updates: each is taken as an update of its own.</summary>
    protected virtual EventArgs OnItemUpdatedEvent(string key, object sender, EventArgs e)
    {
      foreach (NewEventArgs<T> args in ((ItemUpdatedEventArgs<NewEventArgs<T>>)e).Args)
        OnItemUpdated(key, sender, args);
      return null;
    }

    protected override void Dispose(bool disposing)
    {
      Actions.RemoveItemHandler(typeof(T), OnItemEvent);
      base.Dispose(disposing);
    }

    private EventArgs OnItemEvent(string key, object sender, EventArgs e)
    {
      // Nothing is listed before the first request, so there is nothing to add, redraw or take out.
      if (m_lastRequest == null)
        return null;
      switch ((StandardKeys)Enum.Parse(typeof(StandardKeys), key))
      {
        case StandardKeys.Created:
          return OnItemCreated(key, sender, e);
        case StandardKeys.Updated:
          return e is ItemUpdatedEventArgs<NewEventArgs<T>> ? OnItemUpdatedEvent(key, sender, e) : OnItemUpdated(key, sender, e);
        default:
          return OnItemRemoved(key, sender, e);
      }
    }

    private TreeListParam DropParam(DragEventArgs e)
    {
      return new TreeListParam(m_lvwList.GetNodeAt(new Point(e.X, e.Y)));
    }
  }
}
