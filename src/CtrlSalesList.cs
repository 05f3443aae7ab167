/*
 * Shows, in a tree list, the opportunities linked to the entity picked in another panel, with
 * columns for stage, amount, owner, assignees and links, and a Self or All Users level menu used
 * for companies. A selection arrives as an Updated action in OnEntitiesSelected, which stores it
 * in m_lastRequest, applies the saved level and calls RefreshData. The reload then uses
 * GetLoadWorker and GetLoadParam, and GetDataTable and GetDataRow turn each opportunity into a
 * row. Creation and update events from the server are filtered by current user, by a relation to
 * the first selected entity and by a completed won or lost stage before rows are added or the list
 * is reloaded. Most handlers read m_lastRequest.Entities[0], so a selection must have arrived
 * before they run.
 */
namespace PELDEBEX.Client.Opportunity.ListPanel
{
    using DevExpress.Utils;
    using DevExpress.XtraBars;
    using DevExpress.XtraEditors.Controls;
    using DevExpress.XtraEditors.Repository;
    using DevExpress.XtraTreeList;
    using DevExpress.XtraTreeList.Columns;
    using DevExpress.XtraTreeList.Nodes;
    using System; 
    using System.Collections; 
    using System.Collections.Generic; 
    using System.ComponentModel; 
    using System.Data;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using PELDEBEX.Client.Icon;
    using PELDEBEX.Client.Language;
    using PELDEBEX.Client.Framework;
    using PELDEBEX.Client.Framework.Attributes;
    using PELDEBEX.Client.Framework.Background.EventArgs;
    using PELDEBEX.Client.Framework.BaseWorker;
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.Client.Framework.Default.EventArgs;
    using PELDEBEX.Client.Framework.Generic;
    using PELDEBEX.Client.Framework.Main.BusinessPanel;
    using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
    using static PELDEBEX.Client.Access.Cache.Shared;
    using PELDEBEX.Client.Access.Proxy;
    using PELDEBEX.Client.Config;
    using PELDEBEX.Library.BasePanels;
    using PELDEBEX.Library.BaseTreeList;
    using PELDEBEX.Library.FormLibrary; 
    using PELDEBEX.ServerCluster.Common;
    using PELDEBEX.ServerCluster.Entity;
    using PELDEBEX.ServerCluster.Opportunity;
    using OpportunityBase = PELDEBEX.ServerCluster.Common.ObjectBase<PELDEBEX.ServerCluster.Opportunity.Opportunity>;

    /// <summary>
    /// The module key here matches the module name that the constructor passes to the base class.
    /// </summary>
    [Module("Lead.Module.ListPanel")]
    public sealed class CtrlSalesList : CtrlOpportunityList
    { 
        /// <summary>
        /// Stage and type properties keyed by id, loaded in the constructor and reloaded by
        /// GetDataRow when an id is not found.
        /// </summary>
        private IDictionary<Guid, OpportunityProperty> opportunityProperties;
        /// <summary>
        /// Currency cache, loaded once in the constructor and reloaded by GetDataRow when a
        /// currency id is not found.
        /// </summary>
        private IDictionary<Guid, Currency> currencies;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private BarSubItem levelSubItem;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private BarCheckItem selfLevelItem;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private BarCheckItem allUsersLevelItem;

        /// <summary>
        /// Set by the first selection, so the list layout and column captions are loaded only once.
        /// </summary>
        private bool isListLoaded;

        public CtrlSalesList()
            : base(ServerProvider.Server.OpportunityDB, ControlIconList.Sales, "Opportunity.Editor.Modules.OpportunityEditor",
                   "Opportunity.Module.SalesLogPanel", "Lead.Module.ListPanel", "Opportunity.Module.SalesPreviewPanel")
        {
            // Runs first, so the components container exists before any bar items are added.
            InitializeComponent();
            opportunityProperties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            currencies = ServerProvider.Server.CurrencyDB.LoadAll();
            // The level menu shows once a company is chosen.
            SetLevelSubItem(AddBarItem(new BarSubItem { Visibility = BarItemVisibility.Never }, AccessRight.Read, null));
            // Both level check items are added under the level sub item, so the sub item must be
            // created first.
            SetSelfLevelItem(AddBarItem(new BarCheckItem { Caption = LanguageService.GetString("SelfLevelCaption"), ImageIndex = ControlIconList.Self },
                                        AccessRight.Read, OnSelfLevelClick, GetLevelSubItem()));
            SetAllUsersLevelItem(AddBarItem(new BarCheckItem { Caption = LanguageService.GetString("AllUsersLevelCaption"), ImageIndex = ControlIconList.AllUsers },
                                            AccessRight.Read, OnAllUsersLevelClick, GetLevelSubItem()));
            // The preview button starts in the Down state saved in the sales list config, and
            // clicking it runs TogglePreview.
            PreviewButton = AddBarItem(new BarButtonItem(true) { Caption = LanguageService.GetString("PreviewCaption"), Down = GetItemListConfig().ShowPreview },
                                       AccessRight.Read, (item, right) => TogglePreview());
            // Handlers are registered only after the bar items exist, because selection handling
            // updates the level items.
            RegisterHandlers();
            InitDrop();
            Preview();
        }

        protected override ItemType ItemType { 
            get
            {
                return ItemType.Sales;
            }
        }

        protected override string ItemName
        { 
            get
            {
                return LanguageService.GetString("SalesCaption");
            }
        }

        protected override string ItemNamePlural
        { 
            get
            {
                return LanguageService.GetString("Sales");
            }
        }
        /// <summary>
        /// Current Self or AllUsers level. GetLoadParam sends it with every query, and it is
        /// written only through SetCurrentEntityLevel.
        /// </summary>
        private EntityLevel entityLevel;

        private BarSubItem GetLevelSubItem()
        {
            return this.levelSubItem;
        }
        private void SetLevelSubItem(BarSubItem value)
        {
            this.levelSubItem = value;
        }

        private BarCheckItem GetSelfLevelItem()
        {
            return this.selfLevelItem;
        }
        private void SetSelfLevelItem(BarCheckItem value)
        {
            this.selfLevelItem = value;
        }

        private BarCheckItem GetAllUsersLevelItem()
        {
            return this.allUsersLevelItem;
        }
        private void SetAllUsersLevelItem(BarCheckItem value)
        {
            this.allUsersLevelItem = value;
        }

        private EntityLevel GetCurrentEntityLevel()
        {
            return this.entityLevel;
        }
        /// <summary>
        /// Stores the level, syncs the menu, and saves it in the sales config under the selected
        /// entity type, so each entity type keeps its own level. It dereferences m_lastRequest, so
        /// a selection must exist first.
        /// </summary>
        private void SetCurrentEntityLevel(EntityLevel value)
        {
            this.entityLevel = value;
            this.UpdateLevelItems(this.entityLevel);
            ItemList.Sales.SetEntityLevel(this.m_lastRequest.Type, this.entityLevel);
            ItemList.InstanceOf().SaveConfig();
        }

        /// <summary>
        /// Mirrors the level into the check marks and copies that item's caption and icon onto the
        /// sub item, so the closed menu shows the active choice. Any other level leaves the items
        /// unchanged.
        /// </summary>
        private void UpdateLevelItems(EntityLevel level)
        {
            if (level == EntityLevel.Self)
            {
                this.GetSelfLevelItem().Checked = true;
                this.GetAllUsersLevelItem().Checked = false;
                this.GetLevelSubItem().Caption = this.GetSelfLevelItem().Caption;
                this.GetLevelSubItem().ImageIndex = this.GetSelfLevelItem().ImageIndex;
            }
            else if (level == EntityLevel.AllUsers)
            {
                this.GetSelfLevelItem().Checked = false;
                this.GetAllUsersLevelItem().Checked = true;
                this.GetLevelSubItem().Caption = this.GetAllUsersLevelItem().Caption;
                this.GetLevelSubItem().ImageIndex = this.GetAllUsersLevelItem().ImageIndex;
            }
        }

        private void OnSelfLevelClick(BarItem item, AccessRight right)
        {
            this.ChangeEntityLevel(EntityLevel.Self, right);
        }

        private void OnAllUsersLevelClick(BarItem item, AccessRight right)
        {
            this.ChangeEntityLevel(EntityLevel.AllUsers, right);
        }

        /// <summary>
        /// After the level is stored and saved, RefreshData reloads the list with the new level
        /// through GetLoadParam, and focus goes back to the list.
        /// </summary>
        private void ChangeEntityLevel(EntityLevel level, AccessRight right)
        {
            this.SetCurrentEntityLevel(level);
            ItemList.Sales.SetEntityLevel(this.m_lastRequest.Type, level);
            ItemList.InstanceOf().SaveConfig();
            this.RefreshData();
            this.m_lvwList.Focus();
        }

        /// <summary>
        /// Reads the button's current Down state, saves it as ShowPreview in the config, then calls
        /// Preview to apply it.
        /// </summary>
        private void TogglePreview()
        {
            ItemList.Sales.ShowPreview = PreviewButton.Down;
            ItemList.InstanceOf().SaveConfig();
            this.Preview();
        }

        protected override ItemListConfig GetItemListConfig()
        {
            return ItemList.Sales;
        }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            // Selection changes from other panels arrive as Updated actions and go to
            // OnEntitiesSelected.
            this.AddSupportedAction(ActionModule.Updated, OnEntitiesSelected, false);
        }

        /// <summary>
        /// Adds a newly created opportunity only if it passes three gates in order: it was created
        /// by the logged-in user, it has a relation whose left side is the first selected entity,
        /// and its stage is completed won or lost or has no property. When the item passes, its
        /// args go into the list and a load request is sent. The method always returns null.
        /// </summary>
        protected override EventArgs OnItemCreated(string key, object sender, EventArgs e)
        {
            var log = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>) e;
            if (log.UserId != Global.Global.LoginUserId) return null;

            bool isShow = false;
            var relations = ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Opportunity, log.Item.Id);
            foreach (var relation in relations)
            {
                // Only the first selected entity is matched, and a single matching relation is
                // enough to show the item.
                if (relation.LeftId == m_lastRequest.Entities[0].Id && relation.LeftType == m_lastRequest.Entities[0].EntityType) isShow = true;
            } 
            if (!isShow) return null;

            // Only items in a completed stage are shown
            if (ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId] != null && (!ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedWon && !ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedLost)) return null;

            // The event args are added to the list before the load request for the same item is
            // sent.
            m_lvwList.AddArgs(log);

            var requestInfo = new List<RequestInfo>
                                      {
                                          new RequestInfo(m_lvwList, RequestType.Load, ItemType, log.Item.ItemId, null, log)
                                      };
            // The action name is the entity type name plus "Request", so "OpportunityRequest".
            Actions.PerformAction(ActionModule.Module, ActionKey.Created, typeof (PELDEBEX.ServerCluster.Opportunity.Opportunity).Name + "Request",
                                                 new RequestEventArgs(requestInfo));
            return null;
        }

        /// <summary>
        /// Runs on each selection change. The first call loads the list and sets the captions, then
        /// the new selection replaces m_lastRequest and the list is reloaded.
        /// </summary>
        private EventArgs OnEntitiesSelected(string key, object sender, EventArgs e)
        {
            if (!isListLoaded)
            {
                m_lvwList.LoadData(this);

                SetColName();

                isListLoaded = true;
            }

            // This cast expects a MultiEntityArgs and throws for any other type.
            MultiEntityArgs args = (MultiEntityArgs) e;
            if (m_lastRequest != null)
            {
                // A request equal to the current one does nothing. The same entities are also
                // skipped, but only when neither the new nor the old parent is a project. With a
                // project parent on either side the list reloads.
                if (args.Equals(m_lastRequest)) return null;
                if (args.ParentEntity.EntityType != EntityType.Project && !(m_lastRequest.ParentEntity.EntityType == EntityType.Project))
                    if (args.EqualsEntities(m_lastRequest.Entities)) return null;
            }

            m_lastRequest = args;

            if (m_lastRequest != null)
            {
               
                // The level menu is visible only for companies, but the saved level is applied for
                // every entity type and is sent with the query.
                GetLevelSubItem().Visibility = m_lastRequest.Type == EntityType.Company
                                                   ? BarItemVisibility.Always
                                                   : BarItemVisibility.Never;
                // This calls SetCurrentEntityLevel, which also saves the config, so every accepted
                // selection writes the config once.
                this.SetCurrentEntityLevel(ItemList.Sales.GetEntityLevel(m_lastRequest.Type));
            }

            RefreshData();

            return null;
        }

        /// <summary>
        /// Removal needs Remove rights on every selected item; otherwise a message is shown and
        /// false is returned. After a Yes/No/Cancel prompt that defaults to No, only Yes continues.
        /// Each opportunity is unlinked from the first selected entity, and it is deleted only when
        /// no relation is left, so opportunities still linked elsewhere survive. Yes returns true
        /// even when nothing was deleted.
        /// </summary>
        protected override bool OnRemove()
        {
            if (!PermissionDB.IsAuthorized(Selection.ToArray(), AccessRight.Remove))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("FormPermission.RemoveMsg"),
                                   LanguageService.GetString("Information"), 
                                   MessageBoxButtons.OK, 
                                   MessageBoxIcon.Asterisk);
                return false;
            }

            if (PELDEBEXMessageBox.Show(LanguageService.GetString("DeleteSalesNotificationMsg"),
                                   LanguageService.GetString("Information"), 
                                   MessageBoxButtons.YesNoCancel, 
                                   MessageBoxIcon.Exclamation, 
                                   MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                foreach (var log in this.Selection)
                {
                    ServerProvider.Server.ItemRelationDB.Delete(this.m_lastRequest.Entities[0].Entity.EntityType, this.m_lastRequest.Entities[0].Entity.Id, ItemType.Opportunity, log.ItemId); // Remove Relation
                    var relations = ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Opportunity, log.Item.Id); // Find other list panel link
                    if (relations.Count == 0) // if no relation is left then remove
                    {
                        // Before the opportunity is marked removed and deleted on the server, a
                        // Remove action with the item is sent so other handlers can react.
                        var removedArgs = new NewEventArgs<ServerCluster.Opportunity.Opportunity>(log.Item, log.Item.OwnerId, true);
                        Actions.PerformAction<ServerCluster.Opportunity.Opportunity, StandardKeys>(ActionModule.Business, StandardKeys.Remove, this, removedArgs);
                        this.Server.OpportunityDB.MarkAsRemoved(log.Item.Id);
                        this.Server.OpportunityDB.Delete(log.Item.Id);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles a single update from the logged-in user. If the item is already listed and its
        /// stage is no longer completed, the base removal handler runs, and the base update handler
        /// runs either way. If the item is not listed but has now reached a completed stage, it
        /// goes through OnItemCreated, which checks the user and the relation again.
        /// </summary>
        protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            var log = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>) e; // e is newEventArgs
            if (log.UserId != Global.Global.LoginUserId) return null;

            var findArgs = m_lvwList.FindArgs(log.UID); // if is shown in listpanel findArgs return value is newEventArgs or return null
            var dictionaryOpportunityProperty = ServerProvider.Server.OpportunityPropertyDB.LoadAll(); // get all opportunityproperty
            if (findArgs != null) // check is this newEventArgs is exist in listpanel
            {
                if (dictionaryOpportunityProperty[log.Item.StageId] != null && (!dictionaryOpportunityProperty[log.Item.StageId].IsCompletedWon && !dictionaryOpportunityProperty[log.Item.StageId].IsCompletedLost)) base.OnItemRemoved(key, sender, e);
                return base.OnItemUpdated(key, sender, e);
            }
            // Example: an item that moves from an open stage to a completed won stage is not yet
            // in the list, so it is passed to OnItemCreated.
            if (dictionaryOpportunityProperty[log.Item.StageId] != null && (dictionaryOpportunityProperty[log.Item.StageId].IsCompletedWon || dictionaryOpportunityProperty[log.Item.StageId].IsCompletedLost))
            {
                return this.OnItemCreated(key, sender, e);
            }

            return null;
        }

        /// <summary>
        /// Handles batched updates, but only when the args are exactly this generic type;
        /// subclasses return null. Items with no stage property or an open stage are skipped, and
        /// items already in the list are ignored here. One unlisted, completed item related to the
        /// first selected entity is enough to reload the whole list once after the loop.
        /// </summary>
        protected override EventArgs OnItemUpdatedEvent(string key, object sender, EventArgs e)
        {
            if (e.GetType() != typeof(ItemUpdatedEventArgs<NewEventArgs<ServerCluster.Opportunity.Opportunity>>)) return null;
            var updatedArgs = (ItemUpdatedEventArgs<NewEventArgs<ServerCluster.Opportunity.Opportunity>>)e;
            
            bool needRefresh = false;
            for (int i = 0; i < updatedArgs.Args.Count; i++)
            {
                var newEventArgs = updatedArgs.Args[i];
                if (ServerProvider.Server.OpportunityPropertyDB.LoadAll()[newEventArgs.Item.StageId] == null || (!ServerProvider.Server.OpportunityPropertyDB.LoadAll()[newEventArgs.Item.StageId].IsCompletedWon && !ServerProvider.Server.OpportunityPropertyDB.LoadAll()[newEventArgs.Item.StageId].IsCompletedLost)) continue;

                var listpanelNewEventArgs = m_lvwList.FindArgs(newEventArgs.UID); // if is shown in listpanel findArgs return value is newEventArgs or return null
                if (listpanelNewEventArgs == null) // check is this newEventArgs is exist in listpanel
                {
                    var relations = ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Opportunity, newEventArgs.Item.ItemId);
                    foreach (var relation in relations)
                    {
                        if (m_lastRequest.Entities[0].Id == relation.LeftId && m_lastRequest.Entities[0].EntityType == relation.LeftType)
                        {
                            needRefresh = true;
                            // This break leaves only the relation loop, and the outer loop goes on
                            // to the next item.
                            break;
                        }
                    }
                }
            }

            if(needRefresh) RefreshData();
            return null;
        }

        /// <summary>
        /// Sets captions, widths and formats for the columns that GetDataTable defines. The date
        /// format strings are fixed: month first, and a 24-hour clock for CreatedOn. The list
        /// starts sorted by expiry date, newest first.
        /// </summary>
        public override void CustomizeColumns()
        {
            this.CustomizeImageColumn(GeneralTable.Image);
            this.m_lvwList.Columns["SaleAmount"].Caption = LanguageService.GetString("EstimatedAmountCaption");
            this.m_lvwList.Columns["Name"].Caption = LanguageService.GetString("NameCaption");
            this.m_lvwList.Columns["Name"].Width = 100;
            this.m_lvwList.Columns["CreatedOn"].Caption = LanguageService.GetString("CreatedOnCaption");
            this.m_lvwList.Columns["CreatedOn"].Format.FormatType = FormatType.DateTime;
            this.m_lvwList.Columns["CreatedOn"].Format.FormatString = "MM/dd/yyyy HH:mm";
            this.m_lvwList.Columns["ExpiryDate"].Caption = LanguageService.GetString("ExpectClosedDateCaption");
            this.m_lvwList.Columns["ExpiryDate"].Format.FormatType = FormatType.DateTime;
            this.m_lvwList.Columns["ExpiryDate"].Format.FormatString = "MM/dd/yyyy";
            this.m_lvwList.Columns["ExpiryDate"].SortOrder = SortOrder.Descending; 
            this.m_lvwList.Columns["TypeName"].Width = 90;
            this.m_lvwList.Columns["StageName"].Width = 90;
            this.m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("LinkedCaption");
            this.m_lvwList.Columns["LinkedTo"].OptionsColumn.AllowSize = true;
            this.m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("AssignedToCaption");
        }

        /// <summary>
        /// Turns the named column into a fixed 20-pixel picture column without a border. It cannot
        /// be edited, focused, moved, resized or shown in the customization form, but it can be
        /// sorted.
        /// </summary>
        protected override void CustomizeImageColumn(string columnName)
        {
            var repositoryItemImageEdit = new RepositoryItemPictureEdit()
            {
                BorderStyle = BorderStyles.NoBorder,
                SizeMode = PictureSizeMode.Clip,
                Name = "picture" + columnName
            };
            this.m_lvwList.Columns[columnName].ColumnEdit = repositoryItemImageEdit;
            this.m_lvwList.Columns[columnName].Caption = LanguageService.GetString("ImageCaption");
            this.m_lvwList.Columns[columnName].Width = 20;
            this.m_lvwList.Columns[columnName].OptionsColumn.AllowEdit = false;
            this.m_lvwList.Columns[columnName].OptionsColumn.AllowFocus = false;
            this.m_lvwList.Columns[columnName].OptionsColumn.AllowMove = false;
            this.m_lvwList.Columns[columnName].OptionsColumn.AllowMoveToCustomizationForm = false;
            this.m_lvwList.Columns[columnName].OptionsColumn.AllowSize = false;
            this.m_lvwList.Columns[columnName].OptionsColumn.AllowSort = true;
            this.m_lvwList.Columns[columnName].OptionsColumn.FixedWidth = true;
            this.m_lvwList.Columns[columnName].OptionsColumn.ReadOnly = true;
            this.m_lvwList.Columns[columnName].OptionsColumn.ShowInCustomizationForm = false;
        }

        /// <summary>
        /// The column names here must match the names used in GetDataRow, CustomizeColumns and
        /// SetColName. UID is the primary key, so a table cannot hold two rows for the same item.
        /// </summary>
        public override DataTable GetDataTable()
        {
            var salesTable = new DataTable("DataTable");
            salesTable.PrimaryKey = new DataColumn[1]
                                              {
                                                  salesTable.Columns.Add("UID", typeof (string))
                                              };
            // Holds the parent UID taken from the event args.
            salesTable.Columns.Add("ParentID", typeof (string));
            salesTable.Columns.Add("ImageIndex", typeof (int));
            salesTable.Columns.Add("Image", typeof (System.Drawing.Image));
            salesTable.Columns.Add("Name", typeof (string));
            salesTable.Columns.Add("CreatedOn", typeof (DateTime));
            salesTable.Columns.Add("ExpiryDate", typeof (DateTime));
            salesTable.Columns.Add("TypeName", typeof (string));
            salesTable.Columns.Add("StageName", typeof (string));
            salesTable.Columns.Add("SaleAmount", typeof (float));
            salesTable.Columns.Add("CurrencyName", typeof (string));
            salesTable.Columns.Add("Owner", typeof (string));
            salesTable.Columns.Add("AssignedTo", typeof (string));
            salesTable.Columns.Add("LinkedTo", typeof (string));
            return salesTable;
        }

        /// <summary>
        /// Fills one row from the event args and the opportunity. Dates are converted to local
        /// time. Currency, stage and type are looked up in the cached dictionaries; on a miss the
        /// cache is reloaded once and the lookup retried, and a value still missing leaves the cell
        /// empty. The method always returns true.
        /// </summary>
        public override bool GetDataRow(NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log, DataRow row)
        {
            row["UID"] = log.UID;
            row["ParentID"] = log.ParentID;
            row["ImageIndex"] = log.ImageIndex;
            row["Image"] = ControlIconList.ImageList.Images[ControlIconList.Sales];
            row["Name"] = log.Item.Name;
            row["CreatedOn"] = log.Item.CreatedOn.ToLocalTime();

            // Expiry dates at or before the SQL minimum date are left as DBNull, so an unset date
            // shows as a blank cell.
            if (log.Item.ExpiryDate > Constants.SqlMinimumDateTime)
                row["ExpiryDate"] = log.Item.ExpiryDate.ToLocalTime();

            // The match is on each value's Id, not on the dictionary key.
            var currency = currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            if (currency == null)
            {
                this.currencies = ServerProvider.Server.CurrencyDB.LoadAll();
                currency = currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            }
            // If the currency is missing even after the reload, the currency name is an empty
            // string.
            var currencyName = currency == null ? string.Empty : currency.Name;
            row["SaleAmount"] = log.Item.SaleAmount;
            row["CurrencyName"] = currencyName;
            
            var opportunityProperty = opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.StageId);
            if (opportunityProperty == null)
            {
                this.opportunityProperties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
                opportunityProperty = this.opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.StageId);
            }
            if (opportunityProperty != null)
            {
                row["StageName"] = opportunityProperty.Name;
            }

            // The type is looked up in the same property dictionary as the stage, so a miss here
            // can reload the cache a second time for one row.
            var typeProperty = opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.TypeId);
            if (typeProperty == null)
            {
                this.opportunityProperties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
                typeProperty = this.opportunityProperties.Values.FirstOrDefault(t => t.Id == log.Item.TypeId);
            }
            if (typeProperty != null) row["TypeName"] = typeProperty.Name;

            var user = UserDB.UserFromUserId(log.Item.OwnerId);
            // An owner id with no matching user gives an empty cell.
            row["Owner"] = user == null ? "" : user.Name;

            // Assigned user ids are turned into names, and unknown ids are dropped. The names keep
            // their original order and are joined with "; ".
            string[] assignedTo = log.Item.AssignedTo.Select(e => CommonDB.GetEntityItem(new PELDEBEX.ServerCluster.Common.EntityBase(PELDEBEX.ServerCluster.Common.EntityType.User, e))).Where(e => e != null).Select(e => e.Name).ToArray();
            row["AssignedTo"] = string.Join("; ", assignedTo);

            // Linked entities are resolved to names, with unknown ones dropped, then sorted. For
            // example, links named "Beta" and "Acme" become "Acme; Beta".
            var relationArray = log.Item.LinkedTo.Select(e => CommonDB.GetEntityItem(new PELDEBEX.ServerCluster.Common.EntityBase(e.EntityType, e.Id))).Where(e => e != null).Select(e => e.Name).OrderBy(name => name).ToArray();
            row["LinkedTo"] = string.Join("; ", relationArray);
            return true;
        }

        /// <summary>
        /// Called once on the first selection, after the list data has loaded. Unlike
        /// CustomizeColumns, it also sets the Stage and Owner captions.
        /// </summary>
        protected override void SetColName()
        {
            this.m_lvwList.Columns["Name"].Caption = LanguageService.GetString("NameCaption");
            this.m_lvwList.Columns["CreatedOn"].Caption = LanguageService.GetString("CreatedOnCaption");
            this.m_lvwList.Columns["ExpiryDate"].Caption = LanguageService.GetString("ExpectClosedDateCaption");
            this.m_lvwList.Columns["SaleAmount"].Caption = LanguageService.GetString("EstimatedAmountCaption");
            this.m_lvwList.Columns["StageName"].Caption = LanguageService.GetString("Stage");
            this.m_lvwList.Columns["Owner"].Caption = LanguageService.GetString("OwnerCaption");
            this.m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("LinkedCaption");
            this.m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("AssignedToCaption");
        }

        /// <summary>
        /// Only the image column gets an icon drawn.
        /// </summary>
        protected override bool DrawIcon(TreeListColumn treeListColumn)
        {
            return treeListColumn.FieldName == GeneralTable.Image;
        }

        /// <summary>
        /// The worker is created on first use and kept, so every refresh of this panel reuses one
        /// SalesLoadWorker.
        /// </summary>
        protected override PELDEBEX.Library.BasePanels.LoadWorker<PELDEBEX.ServerCluster.Opportunity.Opportunity> GetLoadWorker()
        {
            if (this.loadWorker == null)
                this.loadWorker = new PELDEBEX.Client.Opportunity.ListPanel.SalesLoadWorker(this);
            return this.loadWorker;
        }
        private SalesLoadWorker loadWorker;

        /// <summary>
        /// Builds the query from the current selection and level. A parent entity is sent only for
        /// a single-entity share whose parent is not a project that shares items. For a system
        /// entity in a single-entity share, the query uses its SystemId in place of its Id. It
        /// reads Entities[0], so at least one entity must be selected.
        /// </summary>
        protected override QueryParam GetLoadParam()
        {
            EntityBase parentEntity = null;
            if (m_lastRequest.ParentRelation == EntityRelationType.SingleEntityShare && !IsProjectSharingItems()) parentEntity = m_lastRequest.ParentEntity.Entity;

            EntityBase entityBase = m_lastRequest.ParentRelation == EntityRelationType.SingleEntityShare && m_lastRequest.Entities[0].IfSystem
                                            ? new EntityBase(m_lastRequest.Entities[0].Entity.EntityType, m_lastRequest.Entities[0].SystemId)
                                            : m_lastRequest.Entities[0].Entity;


            return new QueryParam
                       {
                           Entity = entityBase,
                           ParentEntity = parentEntity,
                           Level = this.GetCurrentEntityLevel()
                       };
        }
        
        /// <summary>
        /// Returns true only when the selection's parent is a project and that project has
        /// ShareItems set. In that case GetLoadParam leaves the parent entity null.
        /// </summary>
        private bool IsProjectSharingItems()
        {
            if (m_lastRequest != null && m_lastRequest.ParentEntity != null && m_lastRequest.ParentEntity.EntityType == EntityType.Project)
            {
                var projectId = m_lastRequest.ParentEntity.Id;
                var projectItem = ProjectDB.ProjectFromProjectId(projectId);
                return projectItem.ShareItems;
            }
            return false;
        }

        /// <summary>
        /// Disposes the components container created in InitializeComponent, then lets the base
        /// class release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        private IContainer components;

        /// <summary>
        /// Creates the container that Dispose releases and sets font-based auto scaling.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
    }
} 
