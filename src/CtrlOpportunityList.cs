/*
 * Shows the opportunities related to the entity picked in the latest refresh request.
 * RefreshHandler stores that request in m_lastRequest and restores the entity level, which
 * GetLoadParam, OnItemCreated, OnRemove and the level menu all read. Rows are built by
 * GetDataTable and GetDataRow from cached currency and property dictionaries, which are reloaded
 * when a lookup misses. Created and updated events from the logged-in user keep the list in step,
 * and stages marked completed won or lost are kept out. Emails, appointments, notes and tasks
 * dropped or pasted onto a row are raised as link actions, and the handlers registered in
 * RegisterHandlers pass them to a LinkWorker.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Background.EventArgs;
using PELDEBEX.Client.Framework.BaseWorker;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Calendar.Action.DragItems;
using PELDEBEX.Client.Framework.Calendar.Action.EventArgs;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.DragItems;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.Framework.Note.Action.DragItems;
using PELDEBEX.Client.Framework.Note.Action.EventArgs;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;
using PELDEBEX.Client.Framework.Tasks;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Opportunity;
using PELDEBEX.ServerCluster.Task;

#endregion

namespace PELDEBEX.Client.Opportunity.ListPanel
{
  /// <summary>
  /// The module name matches the listModule string that the public constructor passes to the base
  /// class.
  /// </summary>
  [Module("Opportunity.Module.ListPanel")]
  public class CtrlOpportunityList : BaseListPanel<ServerCluster.Opportunity.Opportunity>
  {
    /// <summary>
    /// Property records keyed by Guid, used by GetDataRow to resolve both stage and type names.
    /// Filled by the public constructor and reloaded whenever a lookup finds no match.
    /// </summary>
    private IDictionary<Guid, OpportunityProperty> opportunityProperties;
    /// <summary>
    /// Currency records for the CurrencyType column, with the same load-once and reload-on-miss
    /// rule as opportunityProperties.
    /// </summary>
    private IDictionary<Guid, Currency> currencies;

    #region Variables

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private BarButtonItem _previewButton;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private BarSubItem _barEntityLevel;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private BarCheckItem _barAnyLevel;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private BarCheckItem _barAnyLevelOrNonSys;

    /// <summary>
    /// Level sent as QueryParam.Level. It starts at AnyLevel and is replaced from config each time
    /// RefreshHandler accepts a request.
    /// </summary>
    private EntityLevel _entityLevel;
    /// <summary>
    /// Becomes true after the first RefreshHandler call, so LoadData and SetColName run only once.
    /// </summary>
    private bool initItems;
    /// <summary>
    /// Created on first use by GetLoadWorker and reused for every later load.
    /// </summary>
    private OpportunityLoadWorker _opportunityLoadWorker;
    /// <summary>
    /// Designer container, created in InitializeComponent and disposed in Dispose.
    /// </summary>
    private IContainer components;
    #endregion Variables

    protected BarButtonItem PreviewButton
    {
      get { return _previewButton; }
      set { _previewButton = value; }
    }

    #region Constructor

    /// <summary>
    /// Chains to the protected constructor first, so the controls and the Assign and Paste buttons
    /// exist before the caches, level menu and preview button are added.
    /// </summary>
    public CtrlOpportunityList()
      : this(ServerProvider.Server.OpportunityDB, ControlIconList.Opportunity,
             "Opportunity.Editor.Modules.OpportunityEditor", "Opportunity.Module.LogPanel",
             "Opportunity.Module.ListPanel", "Opportunity.Module.PreviewPanel")
    {
      // Both caches are filled here, before any row can be built.
      opportunityProperties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
      currencies = ServerProvider.Server.CurrencyDB.LoadAll();
      // The level menu shows once a contact is chosen.
      BarEntityLevel = AddBarItem(new BarSubItem { Visibility = BarItemVisibility.Never }, AccessRight.Read, null);
      // Both check items are children of the level submenu, and UpdateBarEntityLevel copies the
      // caption and icon of the checked one onto the submenu.
      BarAnyLevel = AddBarItem(new BarCheckItem { Caption = LanguageService.GetString("Opportunity.AnyLevel"), ImageIndex = ControlIconList.AnyLevel },
                               AccessRight.Read, OnAnyLevelClicked, BarEntityLevel);
      BarAnyLevelOrNonSys = AddBarItem(new BarCheckItem { Caption = LanguageService.GetString("Opportunity.AnyLevelOrNonSys"), ImageIndex = ControlIconList.AnyLevelOrNonSys },
                                       AccessRight.Read, OnAnyLevelOrNonSysClicked, BarEntityLevel);
      // The button starts Down when the saved ShowPreview flag is set, and OnPreviewClicked writes
      // its Down state back to that flag.
      PreviewButton = AddBarItem(new BarButtonItem(true) { Caption = LanguageService.GetString("Common.Preview"), Down = GetItemListConfig().ShowPreview },
                                 AccessRight.Read, (item, right) => OnPreviewClicked());
      // Action handlers and drop targets are registered only on this path, so a subclass that uses
      // the protected constructor gets neither unless it calls these methods itself.
      RegisterHandlers();
      InitDrop();
      // Applies the ShowPreview state that was just put on the button.
      Preview();
    }

    /// <summary>
    /// Shared setup: sets the default level, builds the designer parts, runs the base InitControls,
    /// then adds Assign (needs Modify right) and Paste (needs Read right).
    /// </summary>
    protected CtrlOpportunityList(IBaseDB<ServerCluster.Opportunity.Opportunity> database,
                                  int iconIndex, string viewModule, string logModule,
                                  string listModule, string previewModule)
                                  : base(database, iconIndex, viewModule, logModule,
                                         listModule, previewModule)
    {
      _entityLevel = EntityLevel.AnyLevel;
      components = null;
      InitializeComponent();
      InitControls();
      AddBarItem(new BarButtonItem { Caption = LanguageService.GetString("Common.Assign") }, AccessRight.Modify, (item, right) => OnAssign());
      AddBarItem(new BarButtonItem { Caption = LanguageService.GetString("Common.Paste") }, AccessRight.Read, (item, right) => OnPaste());
    }

    #endregion Constructor

    protected override ItemType ItemType
    {
      get { return ItemType.Opportunity; }
    }

    protected override string ItemName
    {
      get { return LanguageService.GetString("Opportunity.Opportunity"); }
    }

    protected override string ItemNamePlural
    {
      get { return LanguageService.GetString("Opportunity.Opportunities"); }
    }

    #region Initializes

    private BarSubItem BarEntityLevel
    {
      get { return _barEntityLevel; }
      set { _barEntityLevel = value; }
    }

    private BarCheckItem BarAnyLevel
    {
      get { return _barAnyLevel; }
      set { _barAnyLevel = value; }
    }

    private BarCheckItem BarAnyLevelOrNonSys
    {
      get { return _barAnyLevelOrNonSys; }
      set { _barAnyLevelOrNonSys = value; }
    }

    /// <summary>
    /// The setter does more than store the level: it syncs the menu and saves the level for
    /// m_lastRequest.Type in the opportunity config. m_lastRequest must therefore be set before
    /// this property is assigned.
    /// </summary>
    private EntityLevel CurrentEntityLevel
    {
      get { return _entityLevel; }
      set
      {
        _entityLevel = value;
        UpdateBarEntityLevel(_entityLevel);

        // Save changes to file
        Config.ItemList.Opportunity.SetEntityLevel(m_lastRequest.Type, _entityLevel);
        Config.ItemList.InstanceOf().SaveConfig();
      }
    }

    /// <summary>
    /// Mirrors the level into the two check items and the submenu's caption and icon. Any other
    /// level value leaves the menu as it was.
    /// </summary>
    private void UpdateBarEntityLevel(EntityLevel e)
    {
      if (e == EntityLevel.AnyLevel)
      {
        BarAnyLevel.Checked            = true;
        BarAnyLevelOrNonSys.Checked    = false;
        BarEntityLevel.Caption         = BarAnyLevel.Caption;
        BarEntityLevel.ImageIndex      = BarAnyLevel.ImageIndex;
      }
      else if (e == EntityLevel.AnyLevelOrNonSys)
      {
        BarAnyLevel.Checked            = false;
        BarAnyLevelOrNonSys.Checked    = true;
        BarEntityLevel.Caption         = BarAnyLevelOrNonSys.Caption;
        BarEntityLevel.ImageIndex      = BarAnyLevelOrNonSys.ImageIndex;
      }
    }

    /// <summary>
    /// Both click handlers ignore their item and right arguments and pass a fixed level to
    /// UpdateEntityLevel.
    /// </summary>
    void OnAnyLevelClicked(BarItem item, AccessRight right)
    {
      UpdateEntityLevel(EntityLevel.AnyLevel);
    }

    void OnAnyLevelOrNonSysClicked(BarItem item, AccessRight right)
    {
      UpdateEntityLevel(EntityLevel.AnyLevelOrNonSys);
    }

    /// <summary>
    /// Assigning the property updates the menu and saves the opportunity config. The level is then
    /// also written to the Task item-list config for the same entity type and saved again. After
    /// that the list reloads with the new level and focus returns to the list.
    /// </summary>
    private void UpdateEntityLevel(EntityLevel e)
    {
      CurrentEntityLevel = e;
      ItemList.Task.SetEntityLevel(m_lastRequest.Type, e);
      ItemList.InstanceOf().SaveConfig();
      RefreshData();
      m_lvwList.Focus();
    }

    /// <summary>
    /// The base class reads list settings such as ShowPreview from this opportunity section.
    /// </summary>
    protected override ItemListConfig GetItemListConfig()
    {
      return Config.ItemList.Opportunity;
    }

    /// <summary>
    /// Reads the button's Down state after the click, stores it as ShowPreview and saves the
    /// config. Preview then applies it.
    /// </summary>
    private void OnPreviewClicked()
    {
      Config.ItemList.Opportunity.ShowPreview = PreviewButton.Down;
      Config.ItemList.InstanceOf().SaveConfig();
      Preview();
    }
    #endregion Initializes

    #region Handler registering

    /// <summary>
    /// RefreshOpportunity drives data loading. The four link keys are the ones the drop handlers
    /// below raise through Actions.PerformAction under ModuleInfo.Name.
    /// </summary>
    public override void RegisterHandlers()
    {
      base.RegisterHandlers();

      AddSupportedAction("RefreshOpportunity", RefreshHandler, false);
      AddSupportedAction("EmailLink", EmailLinkHandler, false);
      AddSupportedAction("NoteLink",  NoteLinkHandler, false);
      AddSupportedAction("CalendarLink", CalendarLinkHandler, false);
      AddSupportedAction("TaskLink", TaskLinkHandler, false);
    }

    #region Proxy Handler

    /// <summary>
    /// The cast runs before the try block. Only exceptions from creating or running the LinkWorker
    /// are logged and shown as a warning box. The handler always returns null.
    /// </summary>
    private EventArgs EmailLinkHandler(string f, object o, EventArgs s)
    {
      var e = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>)s;
      try
      {
        var linkWorker = new LinkWorker<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(m_lvwList);
        linkWorker.Run(e, true, false, Global.Global.FrmMain);
      }
      catch (Exception ex)
      {
        Logger.Error("Exception when import relation. ", ex);
        string caption = LanguageService.GetString("Common.Error");
        PELDEBEXMessageBox.Show(this, ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      return null;
    }

    /// <summary>
    /// Same flow as EmailLinkHandler, for calendar appointments dropped on an opportunity.
    /// </summary>
    private EventArgs CalendarLinkHandler(string f, object o, EventArgs s)
    {
      var e = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>)s;
      try
      {
        var linkWorker = new LinkWorker<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(m_lvwList);
        linkWorker.Run(e, true, false, Global.Global.FrmMain);
      }
      catch (Exception ex)
      {
        Logger.Error("Exception when import relation. ", ex);
        string caption = LanguageService.GetString("Common.Error");
        PELDEBEXMessageBox.Show(this, ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      return null;
    }

    /// <summary>
    /// Same flow as EmailLinkHandler, for notes.
    /// </summary>
    private EventArgs NoteLinkHandler(string f, object o, EventArgs s)
    {
      var e = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>)s;
      try
      {
        var linkWorker = new LinkWorker<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>(m_lvwList);
        linkWorker.Run(e, true, false, Global.Global.FrmMain);
      }
      catch (Exception ex)
      {
        Logger.Error("Exception when import relation. ", ex);
        string caption = LanguageService.GetString("Common.Error");
        PELDEBEXMessageBox.Show(this, ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      return null;
    }

    /// <summary>
    /// Same flow as EmailLinkHandler, for tasks carried as NewEventArgs of Task.
    /// </summary>
    private EventArgs TaskLinkHandler(string f, object o, EventArgs s)
    {
      var e = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>)s;
      try
      {
        var linkWorker = new LinkWorker<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>(m_lvwList);
        linkWorker.Run(e, true, false, Global.Global.FrmMain);
      }
      catch (Exception ex)
      {
        Logger.Error("Exception when import relation. ", ex);
        string caption = LanguageService.GetString("Common.Error");
        PELDEBEXMessageBox.Show(this, ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      return null;
    }

    #endregion Proxy Handler

    #region Copy/Search

    /// <summary>
    /// Puts the selected rows on the clipboard as an OpportunityDragItem stored under its own type.
    /// Passing true to SetDataObject keeps the data on the clipboard after the application exits.
    /// </summary>
    protected override void Copy()
    {
      var dataObject = new DataObject();
      var dragItem = new OpportunityDragItem(m_viewModule, m_lvwList.SelectionArgs.ToArray());
      dataObject.SetData(typeof(OpportunityDragItem), dragItem);

      Clipboard.SetDataObject(dataObject, true);
    }

    /// <summary>
    /// Paste targets the focused row, and nothing happens when no row is focused. The node is
    /// wrapped in the same TreeListParam type that the drop handlers read DestItem from, then
    /// handed to Facade.DoDropAction.
    /// </summary>
    protected void OnPaste()
    {
      TreeListNode destNode = m_lvwList.FocusedNode;
      if (destNode == null) return;

      var para = new TreeListParam(destNode);
      Facade.DoDropAction(this, para);
    }

    #endregion Copy/Search

    #region ItemCreated/ItemUpdated/ItemRemoved

    /// <summary>
    /// An item is added only when all three checks pass: it came from the logged-in user, one of
    /// its relations points at the first entity of the last request, and its stage is not completed
    /// won or lost. A created notice is then raised for other modules. The method always returns
    /// null.
    /// </summary>
    protected override EventArgs OnItemCreated(string key, object sender, EventArgs e)
    {
      var itemArgs = (NewEventArgs<ServerCluster.Opportunity.Opportunity>)e;
      if (itemArgs.UserId != Global.Global.LoginUserId)
        return null;

      var needShow = false;

      // The loop sets needShow when any relation's left side matches that entity by both id and
      // type. For example, if the list shows contact C, a relation whose LeftId is C and whose
      // LeftType is Contact makes the item show.
      IList<ItemRelation> listAll = ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Opportunity, itemArgs.Item.Id);

      foreach (var currentRelation in listAll)
      {
        if (currentRelation.LeftId == m_lastRequest.Entities[0].Id &&
            currentRelation.LeftType == m_lastRequest.Entities[0].EntityType)
          needShow = true;
      }

      if (!needShow)
        return null;
      //If current opportunity is stage completed won or lost, do not add this opportunity
      if (ServerProvider.Server.OpportunityPropertyDB.LoadAll()[itemArgs.Item.StageId] != null &&
          (ServerProvider.Server.OpportunityPropertyDB.LoadAll()[itemArgs.Item.StageId].IsCompletedWon ||
           ServerProvider.Server.OpportunityPropertyDB.LoadAll()[itemArgs.Item.StageId].IsCompletedLost))
        return null;

      // Adds the row first, so the action raised next can refer to an item already in the list.
      m_lvwList.AddArgs(itemArgs);

      // The action name is built from the type name, giving "OpportunityListPanelItemCreated". The
      // request asks for GetAddRelatedItem on the new item.
      var eventArgs = new List<RequestInfo>();
      eventArgs.Add(new RequestInfo(m_lvwList, RequestType.GetAddRelatedItem, ItemType, itemArgs.Item.ItemId, null, itemArgs));
      Actions.PerformAction(ActionModule.Module, ActionKey.Created,
                            typeof(ServerCluster.Opportunity.Opportunity).Name + "ListPanelItemCreated",
                            new RequestEventArgs(eventArgs));

      return null;
    }

    /// <summary>
    /// Chooses one of three outcomes. If the item is not in the list and its stage is open, it is
    /// handled as a creation. If it is in the list and its stage is now completed won or lost, it
    /// is removed. Any other case goes to the base refresh, including an item that is absent with a
    /// completed stage.
    /// </summary>
    protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
    {
      var newOpportunity = (NewEventArgs<ServerCluster.Opportunity.Opportunity>)e;
      if (newOpportunity.UserId != Global.Global.LoginUserId)
        return null;

      var oppo = m_lvwList.FindArgs(newOpportunity.UID);

      IDictionary<Guid, OpportunityProperty> stageSetting =
        ServerProvider.Server.OpportunityPropertyDB.LoadAll();
      //Current opportunity is not in this list but need to display in this list
      if (oppo == null &&
          stageSetting[newOpportunity.Item.StageId] != null &&
          !stageSetting[newOpportunity.Item.StageId].IsCompletedWon &&
          !stageSetting[newOpportunity.Item.StageId].IsCompletedLost)
      {
        // OnItemCreated applies its user and relation checks again, so an updated opportunity that
        // is unrelated to this list is still not added.
        return OnItemCreated(key, sender, e);
      }
      //Current opportunity need to remove from this list
      if (ItemType == ItemType.Opportunity && oppo != null &&
          stageSetting[newOpportunity.Item.StageId] != null &&
          (stageSetting[newOpportunity.Item.StageId].IsCompletedWon ||
           stageSetting[newOpportunity.Item.StageId].IsCompletedLost))
      {
        // The update args go to OnItemRemoved unchanged, so the row is found by the same item.
        return OnItemRemoved(key, sender, e);
      }
      //Current opportunity need to refresh in this list
      return base.OnItemUpdated(key, sender, e);
    }

    #endregion ItemCreated/ItemUpdated/ItemRemoved

    #region Handlers

    /// <summary>
    /// Entry point for loading. The first call binds the list and sets captions. A request equal to
    /// the last one is ignored. The level menu is shown only for contacts, and the saved level for
    /// the request's entity type is restored before RefreshData reloads. Always returns null.
    /// </summary>
    private EventArgs RefreshHandler(string key, object sender, EventArgs args)
    {
      if (!initItems)
      {
        m_lvwList.LoadData(this);
        SetColName();
        initItems = true;
      }

      var newRequest = (MultiEntityArgs)args;

      if (m_lastRequest != null)
      {
        if (newRequest.Equals(m_lastRequest))
          return null;

        // When neither side is a project, a request with the same entity set is also ignored even
        // if other fields differ. Project requests always get past this check and reload.
        if (newRequest.ParentEntity.EntityType != EntityType.Project &&
            m_lastRequest.ParentEntity.EntityType != EntityType.Project &&
            newRequest.EqualsEntities(m_lastRequest.Entities))
          return null;
      }

      m_lastRequest = newRequest;

      if (m_lastRequest != null)
      {
        BarEntityLevel.Visibility = m_lastRequest.Type == EntityType.Contact ? BarItemVisibility.Always : BarItemVisibility.Never;
        // Assigning through the property also writes the value it just read back to the config and
        // saves it.
        CurrentEntityLevel = Config.ItemList.Opportunity.GetEntityLevel(m_lastRequest.Type);
      }
      RefreshData();

      return null;
    }

    /// <summary>
    /// Every selected opportunity must be owned by the logged-in user; otherwise a prompt is shown
    /// and nothing changes. On OK, each selected item gets the chosen assignees on the server and
    /// in its local AssignedTo, and the rows are then redrawn.
    /// </summary>
    protected void OnAssign()
    {
      if (Selection.Any(s => s.Item.OwnerId != Global.Global.LoginUserId))
      {
        PELDEBEXMessageBox.Show(LanguageService.GetString("OpportunityList.AssignCheck"),
                           LanguageService.GetString("Common.Prompt"),
                           MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      // Name and id pairs sorted by name, for the chooser to list every user.
      var users = Shared.UserDB.ReadAll().Select(x => new Tuple<string, Guid>(x.Name, x.Id))
                                  .OrderBy(y => y.Item1).ToArray();
      using (var frm = new FrmChooseUser(users))
      {
        // Only the first selected opportunity's assignees are preselected. With several items
        // selected, all of them receive the same list on OK.
        frm.SetSelectedUsers(ServerProvider.Server.OpportunityDB.GetAssignees(Selection.First().Item.Id));
        if (frm.ShowDialog(Global.Global.FrmMain) == DialogResult.OK)
        {
          List<Guid> assigners = frm.GetSelectedUsers();

          foreach (NewEventArgs<ServerCluster.Opportunity.Opportunity> opp in Selection)
          {
            ServerCluster.Opportunity.Opportunity target = opp.Item;
            // Update data & view
            if (target.OwnerId == Global.Global.LoginUserId)
              Server.OpportunityDB.UpdateAssigneees(target.Id, assigners);
            target.AssignedTo = assigners;
          }
          // Redraws the selected rows so that the RelatedTo column shows the new assignee names.
          m_lvwList.UpdateArgsRange(Selection, true, true);          
        }
      }
    }


    /// <summary>
    /// The permission check covers the whole selection at once. The confirm box defaults to its
    /// second button, and only a Yes answer removes anything. Each item is unlinked from the first
    /// entity of the last request. Returns true only when Yes was chosen.
    /// </summary>
    protected override bool OnRemove()
    {
      if (!Shared.PermissionDB.IsAuthorized(Selection.Cast<IOwnerItem>().ToList(), AccessRight.Remove))
      {
        PELDEBEXMessageBox.Show(LanguageService.GetString("Common.NoPermissionToRemove"),
                           LanguageService.GetString("Common.Error"),
                           MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
      }
      if (PELDEBEXMessageBox.Show(LanguageService.GetString("Opportunity.ConfirmRemoveMessage"),
        LanguageService.GetString("Common.Error"),
        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2) == DialogResult.Yes)
      {
        foreach (NewEventArgs<ServerCluster.Opportunity.Opportunity> log in Selection)
        {
          ServerProvider.Server.ItemRelationDB.Delete(m_lastRequest.Entities[0].Entity.EntityType, m_lastRequest.Entities[0].Entity.Id, ItemType, log.ItemId);

          IList<ItemRelation> listAll = ServerProvider.Server.ItemRelationDB.ListAll(ItemType, log.Item.Id);
          // An item is deleted outright only when no relation is left. For example, an opportunity
          // linked to contact A and company B loses only its link to A when removed from A's list,
          // and stays in B's.
          if (listAll.Count == 0)
          {
            var e = new NewEventArgs<ServerCluster.Opportunity.Opportunity>(log.Item, log.Item.OwnerId, true);
            // Raised before the delete calls so that listeners still see the item. The args carry
            // the item's own owner id.
            Actions.PerformAction<ServerCluster.Opportunity.Opportunity, StandardKeys>("Opportunity", StandardKeys.BeforeItemRemoved, this, e);
            Server.OpportunityDB.MarkAsRemoved(log.Item.Id);
            Server.OpportunityDB.Delete(log.Item.Id);
          }
        }
        return true;
      }
      return false;
    }

    #endregion Handlers

    #endregion Handler registering

    #region Columns

    /// <summary>
    /// The column keys must match those created in GetDataTable. ExpiryDate gets a descending sort
    /// order, so the newest expiry dates come first by default.
    /// </summary>
    public override void CustomizeColumns()
    {
      CustomizeImageColumn("ImgColumn");

      m_lvwList.Columns["SaleAmount"].Caption = LanguageService.GetString("Common.SaleAmount");
      //Item Columns
      m_lvwList.Columns["Name"].Caption = LanguageService.GetString("Common.Name");
      m_lvwList.Columns["Name"].Width = 100;

      m_lvwList.Columns["CreatedOn"].Caption = LanguageService.GetString("Common.CreatedOn");
      m_lvwList.Columns["CreatedOn"].Format.FormatType = DevExpress.Utils.FormatType.DateTime;
      // The "g" format shows the date with a short time in the current culture.
      m_lvwList.Columns["CreatedOn"].Format.FormatString = "g";

      m_lvwList.Columns["ExpiryDate"].Caption = LanguageService.GetString("Contact_Opportunity.Date");
      m_lvwList.Columns["ExpiryDate"].Format.FormatType = DevExpress.Utils.FormatType.DateTime;
      m_lvwList.Columns["ExpiryDate"].Format.FormatString = "g";
      m_lvwList.Columns["ExpiryDate"].SortOrder = SortOrder.Descending;

      m_lvwList.Columns["Stage"].Width = 90;
      m_lvwList.Columns["Type"].Width = 90;
      m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Common.LinkedItems");
      m_lvwList.Columns["LinkedTo"].OptionsColumn.AllowSize = true;
      m_lvwList.Columns["RelatedTo"].Caption = LanguageService.GetString("Common.Assignee");
    }

    /// <summary>
    /// The picture edit has no border and clips its image. The column is fixed at 20 pixels and
    /// can't be edited, focused, moved or resized, but it can still be sorted. It is also hidden
    /// from the customization form.
    /// </summary>
    protected override void CustomizeImageColumn(string columnName)
    {
      var pie = new RepositoryItemPictureEdit
                  {
                    BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder,
                    SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Clip,
                    Name = "image" + columnName
                  };
      m_lvwList.Columns[columnName].ColumnEdit = pie;
      m_lvwList.Columns[columnName].Caption = "A";
      m_lvwList.Columns[columnName].Width = 20;
      m_lvwList.Columns[columnName].OptionsColumn.AllowEdit = false;
      m_lvwList.Columns[columnName].OptionsColumn.AllowFocus = false;
      m_lvwList.Columns[columnName].OptionsColumn.AllowMove = false;
      m_lvwList.Columns[columnName].OptionsColumn.AllowMoveToCustomizationForm = false;
      m_lvwList.Columns[columnName].OptionsColumn.AllowSize = false;
      m_lvwList.Columns[columnName].OptionsColumn.AllowSort = true;
      m_lvwList.Columns[columnName].OptionsColumn.FixedWidth = true;
      m_lvwList.Columns[columnName].OptionsColumn.ReadOnly = true;
      m_lvwList.Columns[columnName].OptionsColumn.ShowInCustomizationForm = false;
    }

    /// <summary>
    /// Builds the row schema, keyed by UID as a string. Assigner holds the owner's name, RelatedTo
    /// the assignee names and LinkedTo the linked item names. GetDataRow and CustomizeColumns use
    /// the same column names.
    /// </summary>
    public override DataTable GetDataTable()
    {
      var table = new DataTable("OPPORTUNITY");
      table.PrimaryKey = new[] { table.Columns.Add("UID", typeof(string)) };
      table.Columns.Add("ParentUID", typeof(string));
      table.Columns.Add("ImageIndex", typeof(int));
      table.Columns.Add("ImgColumn", typeof(Image));
      table.Columns.Add("Name", typeof(string));
      table.Columns.Add("CreatedOn", typeof(DateTime));
      table.Columns.Add("ExpiryDate", typeof(DateTime));
      table.Columns.Add("Type", typeof(string));
      table.Columns.Add("Stage", typeof(string));
      table.Columns.Add("SaleAmount", typeof(float));
      table.Columns.Add("CurrencyType", typeof(string));
      //Owner
      table.Columns.Add("Assigner", typeof(string));

      table.Columns.Add("RelatedTo", typeof(string));
      table.Columns.Add("LinkedTo", typeof(string));
      return table;
    }

    public override bool GetDataRow(NewEventArgs<ServerCluster.Opportunity.Opportunity> log, DataRow row)
    {
      row["UID"] = log.UID;
      row["ParentUID"] = log.ParentID;
      row["ImageIndex"] = log.ImageIndex;
      row["ImgColumn"] = ControlIconList.ImageList.Images[ControlIconList.Opportunity];
      row["Name"] = log.Item.Name;
      // Stored times are converted to local time for display.
      row["CreatedOn"] = log.Item.CreatedOn.ToLocalTime();
      // A date at or below the SQL minimum is left unset, so the ExpiryDate cell stays empty.
      if (log.Item.ExpiryDate > Constants.SqlMinimumDateTime)
        row["ExpiryDate"] = log.Item.ExpiryDate.ToLocalTime();
      // Searches the values by Id rather than by key. On a miss the whole cache is reloaded once
      // and searched again. If it is still missing, the currency name is empty.
      Currency currencyItem = currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
      if (currencyItem == null) //if not exist, load database again
      {
        currencies = ServerProvider.Server.CurrencyDB.LoadAll();
        currencyItem = currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
      }
      var currencyName = currencyItem == null ? string.Empty : currencyItem.Name;
      row["SaleAmount"] = log.Item.SaleAmount;
      row["CurrencyType"] = currencyName;

      // Same reload rule for the stage. If the stage is still not found, the Stage cell is left
      // unset.
      OpportunityProperty stage = opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.StageId);
      if (stage == null) //if not exist , load database again
      {
        opportunityProperties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
        stage = opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.StageId);
      }
      if (stage != null)
      {
        var stageName = stage.Name;

        row["Stage"] = stageName;
      }

      // The type uses the same dictionary as the stage, so a reload here also refreshes stage data
      // for later rows.
      OpportunityProperty type = opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.TypeId);
      if (type == null) //if not exist , load database again
      {
        opportunityProperties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
        type = opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.TypeId);
      }
      if (type != null)
      {
        var oppType = type.Name;
        row["Type"] = oppType;
      }
      // An owner that can't be resolved shows as an empty string.
      var assignedUser = Shared.UserDB.UserFromUserId(log.Item.OwnerId);
      row["Assigner"] = assignedUser == null ? "" : assignedUser.Name;


      // get assignee
      string[] assignees = log.Item.AssignedTo
        .Select(id => Shared.CommonDB.GetEntityItem(new EntityBase(EntityType.User, id)))
        .Where(x => x != null).Select(x => x.Name).ToArray();

      row["RelatedTo"] = string.Join(";", assignees);

      // get related item
      string[] relatedItems = log.Item.LinkedTo
        .Select(entity => Shared.CommonDB.GetEntityItem(new EntityBase(entity.EntityType, entity.Id)))
        .Where(x => x != null).Select(pro => pro.Name).OrderBy(name => name).ToArray();

      row["LinkedTo"] = string.Join(";", relatedItems);
      return true;
    }

    /// <summary>
    /// Called once, on the first refresh. Sets only captions, including the Stage and Assigner
    /// captions that CustomizeColumns does not set.
    /// </summary>
    protected override void SetColName()
    {
      //Item Columns
      m_lvwList.Columns["Name"].Caption = LanguageService.GetString("Common.Name");
      m_lvwList.Columns["CreatedOn"].Caption = LanguageService.GetString("Common.CreatedOn");
      m_lvwList.Columns["ExpiryDate"].Caption = LanguageService.GetString("Contact_Opportunity.Date");
      m_lvwList.Columns["SaleAmount"].Caption = LanguageService.GetString("Common.SaleAmount");
      m_lvwList.Columns["Stage"].Caption = LanguageService.GetString("Opportunity.Stage");
      m_lvwList.Columns["Assigner"].Caption = LanguageService.GetString("Common.Assigner");
      m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Common.LinkedItems");
      m_lvwList.Columns["RelatedTo"].Caption = LanguageService.GetString("Common.Assignee");
    }

    #endregion Columns

    #region Attributes

    /// <summary>
    /// Only the image column draws its cell as an icon.
    /// </summary>
    protected override bool DrawIcon(TreeListColumn treeListColumn)
    {
      return treeListColumn.FieldName == "ImgColumn";
    }

    /// <summary>
    /// One worker is created on first use and returned on every later call.
    /// </summary>
    protected override LoadWorker<ServerCluster.Opportunity.Opportunity> GetLoadWorker()
    {
      if(_opportunityLoadWorker == null)
        _opportunityLoadWorker = new OpportunityLoadWorker(this);
      return _opportunityLoadWorker;
    }

    /// <summary>
    /// Builds the query from the last request. A parent is sent only for LinkedTo relations whose
    /// project does not share its items. A system entity reached through LinkedTo is queried by its
    /// SystemId.
    /// </summary>
    protected override QueryParam GetLoadParam()
    {
      EntityBase parent = null;
      if (m_lastRequest.ParentRelation == EntityRelationType.LinkedTo && !PublicShare)
        parent = m_lastRequest.ParentEntity.Entity;
      // Load children if necessary
      EntityBase entity;
      if (m_lastRequest.ParentRelation == EntityRelationType.LinkedTo && m_lastRequest.Entities[0].IfSystem)
        entity = new EntityBase(m_lastRequest.Entities[0].Entity.EntityType, m_lastRequest.Entities[0].SystemId);
      else
        entity = m_lastRequest.Entities[0].Entity;
      return new QueryParam
      {
        Entity = entity, 
        ParentEntity = parent, 
        Level = CurrentEntityLevel
      };
    }

    /// <summary>
    /// True only when the parent is a project whose ShareItems flag is set. The project is looked
    /// up on every read.
    /// </summary>
    private bool PublicShare
    {
      get
      {
        if (m_lastRequest != null && m_lastRequest.ParentEntity != null && m_lastRequest.ParentEntity.EntityType == EntityType.Project)
        {
          var parentId = m_lastRequest.ParentEntity.Id;
          var currentProject = Shared.ProjectDB.ProjectFromProjectId(parentId);
          return currentProject.ShareItems;
        }
        return false;
      }
    }

    #endregion Attributes

    #region Drag drop

    /// <summary>
    /// Both the event-args form and the drag-item form of emails, calendar entries and notes map to
    /// the same handler. Tasks are accepted only as TaskDragItem and go to OnTaskLink.
    /// </summary>
    protected void InitDrop()
    {
      Facade.AddSupportedDrop(this, typeof(NewEmailEventArgs), 10, "RelateItem", "RelateItem", RecItem, OnNewEmail);
      Facade.AddSupportedDrop(this, typeof(EmailDragItem), 10, "RelateItem", "RelateItem", RecItem, OnNewEmail);
      Facade.AddSupportedDrop(this, typeof(NewCalendarEventArgs), 10, "CalendarLink", "CalendarLink", RecItem, OnCalendarAppointmentLink);
      Facade.AddSupportedDrop(this, typeof(CalendarDragItem), 10, "CalendarLink", "CalendarLink", RecItem, OnCalendarAppointmentLink);
      Facade.AddSupportedDrop(this, typeof(NewNoteEventArgs), 10, "NoteLink", "NoteLink", RecItem, OnNoteLink);
      Facade.AddSupportedDrop(this, typeof(NoteDragItem), 10, "NoteLink", "NoteLink", RecItem, OnNoteLink);
      Facade.AddSupportedDrop(this, typeof(TaskDragItem), 10, "NoteLink", "NoteLink", RecItem, OnTaskLink);
    }

    #region Receive

    /// <summary>
    /// The receive check reports every registered drop as a link.
    /// </summary>
    private DragDropEffects RecItem(object sender, IDragParam args)
    {
      return DragDropEffects.Link;
    }

    /// <summary>
    /// Drops onto a row that is not in the list are ignored. The dropped emails are raised as an
    /// EmailLink action with the row's opportunity as the target, and EmailLinkHandler then runs
    /// the link.
    /// </summary>
    private void OnNewEmail(object sender, IDragParam param)
    {
      var myParam = (TreeListParam)param;
      if (myParam == null || myParam.DestItem == null)
        return;

      NewEventArgs<ServerCluster.Opportunity.Opportunity> target = m_lvwList.FindArgs(myParam.DestItem);
      if (target == null)
        return;

      var emailArgs = (NewEmailEventArgs[])sender;
      Actions.PerformAction(ModuleInfo.Name, "EmailLink", this,
                                   new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(target.Item,
                                                                  LinkedItemType.None, emailArgs, LinkedItemType.Email));
    }

    /// <summary>
    /// Same as OnNewEmail, raising CalendarLink with the Appointment link type.
    /// </summary>
    private void OnCalendarAppointmentLink(object sender, IDragParam param)
    {
      var myParam = (TreeListParam)param;
      if (myParam == null || myParam.DestItem == null)
        return;

      NewEventArgs<ServerCluster.Opportunity.Opportunity> target = m_lvwList.FindArgs(myParam.DestItem);
      if (target == null)
        return;

      var calendarArgs = (NewCalendarEventArgs[])sender;
      Actions.PerformAction(ModuleInfo.Name, "CalendarLink", this,
                                   new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(target.Item,
                                                                  LinkedItemType.None, calendarArgs, LinkedItemType.Appointment));
    }

    /// <summary>
    /// Same as OnNewEmail, raising NoteLink with the Note link type.
    /// </summary>
    private void OnNoteLink(object sender, IDragParam param)
    {
      var myParam = (TreeListParam)param;
      if (myParam == null || myParam.DestItem == null)
        return;

      NewEventArgs<ServerCluster.Opportunity.Opportunity> target = m_lvwList.FindArgs(myParam.DestItem);
      if (target == null)
        return;

      var noteArgs = (NewNoteEventArgs[])sender;
      Actions.PerformAction(ModuleInfo.Name, "NoteLink", this,
                                   new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>(target.Item,
                                                                  LinkedItemType.None, noteArgs, LinkedItemType.Note));
    }

    /// <summary>
    /// Same as OnNewEmail, raising TaskLink with the Task link type.
    /// </summary>
    private void OnTaskLink(object sender, IDragParam param)
    {
      var myParam = (TreeListParam)param;
      if (myParam == null || myParam.DestItem == null)
        return;

      NewEventArgs<ServerCluster.Opportunity.Opportunity> target = m_lvwList.FindArgs(myParam.DestItem);
      if (target == null)
        return;

      var taskArgs = (NewEventArgs<ServerCluster.Task.Task>[])sender;
      Actions.PerformAction(ModuleInfo.Name, "TaskLink", this,
                                   new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>(target.Item,
                                                                  LinkedItemType.None, taskArgs, LinkedItemType.Task));
    }

    #endregion

    #endregion Drag drop

    #region Dispose

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      // Only the designer container is disposed here; everything else is left to the base class.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #endregion Dispose

    #region Init control

    /// <summary>
    /// Creates the container that Dispose releases and sets font-based scaling.
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      AutoScaleMode = AutoScaleMode.Font;
    }

    #endregion Init control
  }
}
