/*
 * An opportunity list panel that shows the opportunities linked to the entity of the last load
 * request, with one row per opportunity, and links emails, calendar events, notes and tasks
 * dropped onto a row. The public constructor caches opportunity properties and currencies, then
 * registers action handlers and drop targets. OnLoad stores the incoming request in m_lastRequest,
 * and GetLoadWorker, OnItemCreated and OnRemove later read it to find the entity being browsed. A
 * drop is turned into an action on this module's own link keys, which reaches an OnLink handler
 * that runs a LinkWorker. Creations and updates made by other users are ignored, and opportunities
 * whose stage is completed won or lost are kept out of the list or removed from it.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Background.EventArgs;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Calendar.Action.DragItems;
using PELDEBEX.Client.Framework.Calendar.Action.EventArgs;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.DragItems;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;
using PELDEBEX.Client.Framework.Tasks;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Opportunity;
using PELDEBEX.Client.Opportunity.LogPanel;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.Library.BasePanels;
using DevExpress.XtraTreeList.Columns;

#endregion

namespace PELDEBEX.Client.Opportunity.ListPanel
{
    [ModuleAttribute("Opportunity.Module.ListPanel")]
    public class ctrlOpportunityList : BaseListPanel<ServerCluster.Opportunity.Opportunity>
    {
        #region Fields

        /// <summary>
        /// Opportunity properties, loaded once in the public constructor. GetDataRow resolves both
        /// the stage name and the type name from this one collection by matching Id.
        /// </summary>
        private IDictionary<Guid, OpportunityProperty> m_properties;
        /// <summary>
        /// Currencies, loaded once in the public constructor. GetDataRow searches the values by Id
        /// and shows an empty name when none matches.
        /// </summary>
        private IDictionary<Guid, Currency> m_currencies;

        /// <summary>
        /// Created on the first GetLoadWorker call and reused after that. Each call overwrites its
        /// Entity and ParentEntity from the latest request.
        /// </summary>
        private OpportunityLoadWorker m_queryWorker;
        private BarButtonItem m_filterButton;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Set by the first OnLoad, so the list data load and the column captions run only once per
        /// panel.
        /// </summary>
        private bool m_isLoaded = false;

        #endregion Fields

        /// <summary>
        /// Releases the designer container before the base control disposes, and only when
        /// disposing from managed code.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        private BarButtonItem FilterButton
        {
            get { return m_filterButton; }
            set { m_filterButton = value; }
        }

        #region Constructors

        /// <summary>
        /// The property and currency caches are filled before any handler or drop target is
        /// registered, so GetDataRow finds them populated when rows are built.
        /// </summary>
        public ctrlOpportunityList()
            : base(
                ServerProvider.Server.OpportunityDB, ControlIconList.Opportunity,
                "Opportunity.Editor.Modules.OpportunityEditor", "Opportunity.Module.LogPanel",
                "Opportunity.Module.ListPanel")
        {
            InitializeComponent();
            m_properties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            m_currencies = ServerProvider.Server.CurrencyDB.LoadAll();
            InitControls();
            RegisterHandlers();
            InitEvents();
            InitDrop();
        }

        /// <summary>
        /// Forwards its arguments to the base only. It does not fill the caches or register
        /// handlers and drops, so m_properties and m_currencies stay null on this path.
        /// </summary>
        protected ctrlOpportunityList(IBaseDB<ServerCluster.Opportunity.Opportunity> database, int iconIndex, string viewModule, string logModule, string listModule)
            : base(database, iconIndex, viewModule, logModule, listModule)
        {
        }

        #endregion Constructors

        #region Public properties

        protected override ItemType ItemType
        {
            get { return ItemType.Opportunity; }
        }

        protected override string ItemName
        {
            // Localized singular entity name; ItemNamePlural below supplies the plural form.
            get { return LanguageService.GetString("Common.Entity.Opportunity"); }
        }

        protected override string ItemNamePlural
        {
            get { return LanguageService.GetString("Common.Entity.OpportunityPlural"); }
        }

        #endregion Public Properties

        #region Core

        private void InitEvents()
        {
        }

        /// <summary>
        /// When user executes an action
        /// </summary>
        public override void RegisterHandlers()
        {
            // Base handlers are registered first. The four link keys added here are the same keys
            // the Drop methods perform against this module.
            base.RegisterHandlers();

            AddSupportedAction("Opportunity.ListPanel.SupportedKeys.LoadOpp", OnLoad);
            AddSupportedAction("Opportunity.ListPanel.SupportedKeys.LinkEmailItem", OnLinkEmailItem);
            AddSupportedAction("Opportunity.ListPanel.SupportedKeys.LinkNoteItem", OnLinkNoteItem);
            AddSupportedAction("Opportunity.ListPanel.SupportedKeys.LinkCalendarItem", OnLinkCalendarItem);
            AddSupportedAction("Opportunity.ListPanel.SupportedKeys.LinkTaskItem", OnLinkTaskItem);
        }

        /// <summary>
        /// Casts e to link arguments holding the target opportunity and the dropped emails. A wrong
        /// argument type throws before the try block, so it is not caught here. Inside the try, a
        /// LinkWorker bound to the list runs with the main form as owner. Any failure is logged and
        /// shown in a message box instead of being rethrown, and the method returns null in both
        /// cases.
        /// </summary>
        private EventArgs OnLinkEmailItem(string key, object sender, EventArgs e)
        {
            var message = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>) e;

            try
            {
                var worker = new LinkWorker<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(m_lvwList);
                worker.Run(message, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);
                var strTitle = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, strTitle, MessageBoxButtons.OK,
                                   MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Same flow as OnLinkEmailItem, for calendar events sent by DropCalendar.
        /// </summary>
        private EventArgs OnLinkCalendarItem(string key, object sender, EventArgs e)
        {
            var message = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>)e;

            try
            {
                var worker = new LinkWorker<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(m_lvwList);
                worker.Run(message, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);
                var strTitle = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, strTitle, MessageBoxButtons.OK,
                                   MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Same flow as OnLinkEmailItem, for notes sent by DropNote.
        /// </summary>
        private EventArgs OnLinkNoteItem(string key, object sender, EventArgs e)
        {
            var message = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, PELDEBEX.Client.Framework.Note.Action.EventArgs.NewNoteEventArgs>)e;

            try
            {
                var worker = new LinkWorker<ServerCluster.Opportunity.Opportunity, PELDEBEX.Client.Framework.Note.Action.EventArgs.NewNoteEventArgs>(m_lvwList);
                worker.Run(message, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);
                var strTitle = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, strTitle, MessageBoxButtons.OK,
                                   MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Same flow as OnLinkEmailItem, for tasks sent by DropTask.
        /// </summary>
        private EventArgs OnLinkTaskItem(string key, object sender, EventArgs e)
        {
            var message = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>)e;

            try
            {
                var worker = new LinkWorker<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>(m_lvwList);
                worker.Run(message, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);
                var strTitle = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, strTitle, MessageBoxButtons.OK,
                                   MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Wraps the current selection in an OpportunityDragItem stored under its own type as the
        /// format key. Passing true to SetDataObject keeps the data on the clipboard after the
        /// application exits.
        /// </summary>
        protected override void Copy()
        {
            var dragItem = new OpportunityDragItem(m_viewModule, m_lvwList.SelectionArgs.ToArray());

            var obj = new DataObject();
            obj.SetData(typeof(OpportunityDragItem), dragItem);

            Clipboard.SetDataObject(obj, true);
        }

        /// <summary>
        /// Uses the focused node as the paste target and does nothing without one. The node goes to
        /// Facade.DoDropAction in the same TreeListParam form that the Drop methods read DestItem
        /// from.
        /// </summary>
        protected virtual void OnPaste()
        {
            var destItem = m_lvwList.FocusedNode;
            if (destItem == null) return;

            var param = new TreeListParam(destItem);
            Facade.DoDropAction(this, param);
        }

        /// <summary>
        /// Adds a newly created opportunity only if three conditions hold: the logged-in user
        /// created it, it is linked to the first entity of the last request, and its stage is not
        /// completed. If all hold, it adds the row and queues a background LoadItem request for it.
        /// </summary>
        protected override EventArgs OnItemCreated(string key, object sender, EventArgs e)
        {
            var data = (NewEventArgs<ServerCluster.Opportunity.Opportunity>)e;

            if (data.UserId != Global.Global.LoginUserId) return null;

            bool isCorrectParent = false;

            // All stored relations of the new opportunity; any one of them may point at the entity
            // currently shown.
            IList<ItemRelation> list = ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Opportunity, data.Item.Id);

            foreach (var link in list)
            {
                // A stored request with no entities matches no link.
                if (m_lastRequest.Entities.Length > 0 && link.LeftId == m_lastRequest.Entities[0].Id && link.LeftType == m_lastRequest.Entities[0].EntityType)
                    isCorrectParent = true;
                
            }

            if (!isCorrectParent)
                return null;

            // Opportunities already closed as won or lost are not added, matching OnItemUpdated,
            // which drops them from the list.
            if (ServerProvider.Server.OpportunityPropertyDB.LoadAll()[data.Item.StageId] != null && (ServerProvider.Server.OpportunityPropertyDB.LoadAll()[data.Item.StageId].IsCompletedWon || ServerProvider.Server.OpportunityPropertyDB.LoadAll()[data.Item.StageId].IsCompletedLost )) return null;

            // The row is added before the background request is queued, so the request can refer
            // to the args already in the list.
            m_lvwList.AddArgs(data);          

            var arrRequests = new List<RequestInfo>();
            arrRequests.Add(new RequestInfo(m_lvwList, RequestType.LoadItem, ItemType, data.Item.ItemId, null,
                                            data));
            // The loader name is built from the type name, for example "Opportunity" + "Loader"
            // gives "OpportunityLoader".
            Actions.PerformAction("Background.Modules.BackgroundManager", "Background.SupportedKeys.AddRequests",
                          typeof(ServerCluster.Opportunity.Opportunity).Name + "Loader",
                          new RequestEventArgs(arrRequests));

            return null;
        }

        /// <summary>
        /// Ignores updates by other users. If the row is shown and its stage is now completed won
        /// or lost, the update is handled as a removal. Otherwise, including when no row matches
        /// the UID, the base update runs.
        /// </summary>
        protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            var data = (NewEventArgs<ServerCluster.Opportunity.Opportunity>)e;

            if (data.UserId != Global.Global.LoginUserId) return null;

            var row = m_lvwList.FindArgs(data.UID);
            if (row != null && ServerProvider.Server.OpportunityPropertyDB.LoadAll()[data.Item.StageId] != null && (ServerProvider.Server.OpportunityPropertyDB.LoadAll()[data.Item.StageId].IsCompletedWon || ServerProvider.Server.OpportunityPropertyDB.LoadAll()[data.Item.StageId].IsCompletedLost))
            {
                return base.OnItemRemoved(key, sender, e);
            }
            else
            {
                return base.OnItemUpdated(key, sender, e);
            }
        }

        /// <summary>
        /// On the first call it loads the list and sets captions. A request equal to the stored one
        /// returns early, so selecting the same entity again does not reload.
        /// </summary>
        private EventArgs OnLoad(string key, object sender, EventArgs e)
        {
            if (!m_isLoaded)
            {
                m_lvwList.LoadData(this);
                SetColName();
                m_isLoaded = true;
            }

            var message = (MultiEntityArgs)e;
            if (m_lastRequest != null && message.Equals(m_lastRequest)) return null;

            // The request is stored even when it has no entities, and then no refresh happens.
            // OnItemCreated checks the entity count, but OnRemove and GetLoadWorker index
            // Entities[0] directly.
            m_lastRequest = message;

            if (message.Entities.Length > 0)
            {
                RefreshData();
            }

            return null;
        }

        /// <summary>
        /// Refuses with an information message unless the user owns every selected opportunity. The
        /// chooser lists all users and preselects the assignees of the first selected item. On OK,
        /// the chosen set replaces the assignees of each owned item, and the rows are refreshed.
        /// </summary>
        protected void OnAssign()
        {
            if (Selection.Any(s => s.Item.OwnerId != Global.Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Task.Viewer.frmTaskViewer.ConfirmAssign.Message4"), LanguageService.GetString("Form.Task.Viewer.frmTaskViewer.ConfirmAssign.Caption"), 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var users = Shared.UserDB.ReadAll()
                              .Select(x => new Tuple<string, Guid>(x.Name, x.Id)).ToArray();

            using (var selector = new FrmChooseUser(users))
            {
                selector.SetSelectedUsers(Server.OpportunityDB.GetAssignees(Selection.First().Item.Id));

                if (selector.ShowDialog(Global.Global.FrmMain) == DialogResult.OK)
                {
                    IList<Guid> selectedUsers = selector.GetSelectedUsers();
                    foreach (NewEventArgs<ServerCluster.Opportunity.Opportunity> data in Selection)
                    {
                        ServerCluster.Opportunity.Opportunity opp = data.Item;

                        if (opp.OwnerId == Global.Global.LoginUserId)
                            Server.OpportunityDB.UpdateAssigneees(opp.Id, selectedUsers);
                    }
                    m_lvwList.UpdateArgsRange(Selection, true, true);
                }
            }
        }

        /// <summary>
        /// Refuses unless the user owns every selected opportunity, then asks for confirmation with
        /// the second button as the default. Only Yes proceeds; No and Cancel leave everything
        /// unchanged.
        /// </summary>
        protected virtual void OnRemove()
        {
            if (Selection.Any(s => s.Item.OwnerId != Global.Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opportunity.ConfirmDelete.Message3"),
                    LanguageService.GetString("Form.Opportunity.ConfirmDelete.Caption"), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            DialogResult result = PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opportunity.ConfirmDelete.Message2"), LanguageService.GetString("Form.Opportunity.ConfirmDelete.Caption"), 
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
                                                     MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                foreach (var opportunity in Selection)
                {
                    IList<ItemRelation> links = ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Opportunity, opportunity.Item.Id);

                    // Exactly one relation means the opportunity is linked only here. The log
                    // panel is told to remove it, then the opportunity is deleted from the server.
                    if (links.Count() == 1)
                    {
                        var args = new NewEventArgs<ServerCluster.Opportunity.Opportunity>(opportunity.Item, opportunity.Item.OwnerId, true);
                        Actions.PerformAction<ServerCluster.Opportunity.Opportunity, StandardKeys>("Opportunity.Module.LogPanel", StandardKeys.Remove, this, args);
                        Server.OpportunityDB.Delete(opportunity.Item.Id);
                    }
                    else
                    {
                        EntityBase entity;

                        // With more than one relation, only the link to the current entity is
                        // deleted and the opportunity survives. A system entity is rebuilt from
                        // its SystemId, using the same rule as GetLoadWorker.
                        if (m_lastRequest.ParentRelation == EntityRelationType.StandaloneSystemItem && m_lastRequest.Entities[0].IfSystem)
                            entity = new EntityBase(m_lastRequest.Entities[0].Entity.EntityType, m_lastRequest.Entities[0].SystemId);
                        else
                            entity = m_lastRequest.Entities[0].Entity;
                        ServerProvider.Server.ItemRelationDB.Delete(entity.EntityType, entity.Id, ItemType.Opportunity, opportunity.Item.Id);
                    }
                }
                // Remove runs once, after every selected item has been deleted or unlinked.
                Remove();
            }
        }

        /// <summary>
        /// Captions are fixed English text except LinkedTo and AssignedTo, which are localized.
        /// Close Date uses the short date format "d" and sorts descending, so the latest close
        /// dates come first.
        /// </summary>
        public override void CustomizeColumns()
        {
            CustomizeImageColumn("Opp");
            m_lvwList.Columns["SalesAmount"].Caption = "Sales Amount";

            m_lvwList.Columns["Name"].Caption = "Name";
            m_lvwList.Columns["Name"].Width = 100;

            m_lvwList.Columns["DueDate"].Caption = "Close Date";
            m_lvwList.Columns["DueDate"].Format.FormatType = FormatType.DateTime;
            m_lvwList.Columns["DueDate"].Format.FormatString = "d";
            m_lvwList.Columns["DueDate"].SortOrder = SortOrder.Descending;
            m_lvwList.Columns["Stage"].Width = 90;
            m_lvwList.Columns["Type"].Width = 90;

            m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Task.Column.LinkedTo");
            m_lvwList.Columns["LinkedTo"].OptionsColumn.AllowSize = true;

            m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("Task.Column.AssignedTo");
        }

        /// <summary>
        /// Turns the column into a 20-pixel picture cell with a blank caption. The column is
        /// read-only, cannot be focused, moved or resized, and is hidden from the customization
        /// form, but it can still be sorted.
        /// </summary>
        protected override void CustomizeImageColumn(string columnName)
        {
            var picColumn = new RepositoryItemPictureEdit { BorderStyle = BorderStyles.NoBorder, SizeMode = PictureSizeMode.Clip, Name = "picNote_" + columnName };
            m_lvwList.Columns[columnName].ColumnEdit = picColumn;
            m_lvwList.Columns[columnName].Caption = " ";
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
        /// UID is the string primary key. The column names here must match those written by
        /// GetDataRow and those looked up by CustomizeColumns and SetColName.
        /// </summary>
        public override DataTable GetDataTable()
        {
            var dataTable = new DataTable("OpportunityLog");
            dataTable.PrimaryKey = new[] { dataTable.Columns.Add("UID", typeof(string)) };

            dataTable.Columns.Add("ParentID", typeof(string));
            dataTable.Columns.Add("ImageIndex", typeof(int));
            dataTable.Columns.Add("Opp", typeof(Image));
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Columns.Add("DueDate", typeof(DateTime));
            dataTable.Columns.Add("Type", typeof(string));
            dataTable.Columns.Add("Stage", typeof(string));
            dataTable.Columns.Add("SalesAmount", typeof(float));
            dataTable.Columns.Add("Currency", typeof(string));
            dataTable.Columns.Add("AssignedTo", typeof(string));
            dataTable.Columns.Add("LinkedTo", typeof(string));

            return dataTable;
        }

        /// <summary>
        /// Fills one row from the opportunity args. Leads get the lead icon and every other
        /// classification gets the opportunity icon. Stage and type are found with First, so each
        /// StageId and TypeId must match a cached property or First throws. The method returns true
        /// in every case that completes.
        /// </summary>
        public override bool GetDataRow(NewEventArgs<ServerCluster.Opportunity.Opportunity> log, DataRow row)
        {
            row["UID"] = log.UID;
            row["ParentID"] = log.ParentID;
            row["ImageIndex"] = log.ImageIndex;
            if (log.Item.Classification == ServerCluster.Opportunity.OpportunityClassification.Lead) row["Opp"] = ControlIconList.ImageList.Images[ControlIconList.Lead];
            else row["Opp"] = ControlIconList.ImageList.Images[ControlIconList.Opportunity];
            row["Name"] = log.Item.Name;
            // Dates not later than the SQL minimum leave the cell empty. For example, an
            // ExpiryDate equal to Constants.SqlMinimumDateTime shows no close date. Other dates
            // are converted to local time.
            if (log.Item.ExpiryDate > Constants.SqlMinimumDateTime) row["DueDate"] = log.Item.ExpiryDate.ToLocalTime();
            Currency currency = m_currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            string currencyName = currency == null ? string.Empty : currency.Name;
            row["SalesAmount"] = log.Item.SaleAmount;
            row["Currency"] = currencyName;
            string strStageName = m_properties.Values.Where((t) => t.Id == log.Item.StageId).First().Name;
            row["Stage"] = strStageName;
            string strTypeName = m_properties.Values.Where((t) => t.Id == log.Item.TypeId).First().Name;
            row["Type"] = strTypeName;
            row["LinkedTo"] = PopulateLinkedTo(log.Item);
            row["AssignedTo"] = PopulateAssignedTo(log.Item);

            return true;
        }

        /// <summary>
        /// Delegates to ctrlOpportunityLog, so the list and the log panel format assignees the same
        /// way.
        /// </summary>
        private string PopulateAssignedTo(ServerCluster.Opportunity.Opportunity opportunity)
        {
            return ctrlOpportunityLog.PopulateAssignedTo(opportunity);
        }

        /// <summary>
        /// Delegates to ctrlOpportunityLog, so both panels build the linked-to text the same way.
        /// </summary>
        private string PopulateLinkedTo(ServerCluster.Opportunity.Opportunity opportunity)
        {
            return ctrlOpportunityLog.PopulateLinkedTo(opportunity);
        }

        /// <summary>
        /// Reapplies the captions after the first OnLoad loads the list.
        /// </summary>
        protected override void SetColName()
        {
            m_lvwList.Columns["Name"].Caption = "Name";
            m_lvwList.Columns["DueDate"].Caption = "Close Date";
            m_lvwList.Columns["SalesAmount"].Caption = "Sales Amount";
            m_lvwList.Columns["Stage"].Caption = "Stage";

            m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Task.Column.LinkedTo");
            m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("Task.Column.AssignedTo");
        }

        /// <summary>
        /// Only the Opp column gets its icon drawn.
        /// </summary>
        protected override bool DrawIcon(TreeListColumn treeListColumn)
        {
            return treeListColumn.FieldName == "Opp";
        }

        /// <summary>
        /// Needs a stored request with at least one entity. The worker is created and its exception
        /// handler subscribed only once, so repeated calls do not stack handlers.
        /// </summary>
        protected override LoadWorker<ServerCluster.Opportunity.Opportunity> GetLoadWorker()
        {
            if (m_queryWorker == null)
            {
                m_queryWorker = new OpportunityLoadWorker(this, null, null);
                m_queryWorker.WorkerException += m_queryWorker_WorkerException;
            }

            // A parent entity is passed only for standalone system items whose project does not
            // share items. For example, a StandaloneSystemItem request with ShareItem false passes
            // the parent, and the same request with ShareItem true passes null.
            EntityBase parentEntity = null;
            if (m_lastRequest.ParentRelation == EntityRelationType.StandaloneSystemItem && !ShareItem)
                parentEntity = m_lastRequest.ParentEntity.Entity;

            EntityBase entity;
            // For a system entity, the worker gets an EntityBase of the same type carrying
            // SystemId rather than the entity itself.
            if (m_lastRequest.ParentRelation == EntityRelationType.StandaloneSystemItem && m_lastRequest.Entities[0].IfSystem)
                entity = new EntityBase(m_lastRequest.Entities[0].Entity.EntityType, m_lastRequest.Entities[0].SystemId);
            else
                entity = m_lastRequest.Entities[0].Entity;


            m_queryWorker.Entity = entity;
            m_queryWorker.ParentEntity = parentEntity;

            return m_queryWorker;
        }

        /// <summary>
        /// Load failures are reported to the user in a message box with a localized caption.
        /// </summary>
        private void m_queryWorker_WorkerException(object sender, Exception ex)
        {
            var strTitle = LanguageService.GetString("Common.Dialog.12");
            PELDEBEXMessageBox.Show(ex.Message, strTitle);
        }

        /// <summary>
        /// True only when the request's parent entity is a project whose ShareItems flag is set.
        /// Every other case gives false, including a null request or a null parent.
        /// </summary>
        private bool ShareItem
        {
            get
            {
                if (m_lastRequest != null && m_lastRequest.ParentEntity != null && m_lastRequest.ParentEntity.EntityType == EntityType.Project)
                {
                    Guid entityId = m_lastRequest.ParentEntity.Id;
                    ProjectItem project = Shared.ProjectDB.ProjectFromProjectId(entityId);
                    return project.ShareItems;
                }
                return false;
            }
        }
        #endregion Core

        /// <summary>
        /// Emails, calendar events and notes are each registered in both their event-args form and
        /// their drag-item form. Tasks are registered only as TaskDragItem. Each entry uses weight
        /// 10 and DropEffect.
        /// </summary>
        protected virtual void InitDrop()
        {
            Facade.AddSupportedDrop(this, typeof(NewEmailEventArgs), 10, "email", "emails",
                            DropEffect, DropEmail);

            Facade.AddSupportedDrop(this, typeof(EmailDragItem), 10, "email", "emails",
                            DropEffect, DropEmail);

            Facade.AddSupportedDrop(this, typeof(NewCalendarEventArgs), 10, "calendar", "calendar",
                            DropEffect, DropCalendar);

            Facade.AddSupportedDrop(this, typeof(CalendarDragItem), 10, "calendar", "calendar",
                            DropEffect, DropCalendar);

            Facade.AddSupportedDrop(this, typeof(PELDEBEX.Client.Framework.Note.Action.EventArgs.NewNoteEventArgs), 10, "note", "notes",
                            DropEffect, DropNote);

            Facade.AddSupportedDrop(this, typeof(PELDEBEX.Client.Framework.Note.Action.DragItems.NoteDragItem), 10, "note", "notes",
                            DropEffect, DropNote);

            Facade.AddSupportedDrop(this, typeof(TaskDragItem), 10, "note", "notes",
                            DropEffect, DropTask);
        }

        /// <summary>
        /// Every registered drop type is linked to the opportunity it is dropped on.
        /// </summary>
        private DragDropEffects DropEffect(object obj, IDragParam param)
        {
            return DragDropEffects.Link;
        }

        /// <summary>
        /// Resolves the target row from DestItem. A drop with no destination, or on a node with no
        /// args, is ignored. The link is then performed on this module's own key, so
        /// OnLinkEmailItem does the work.
        /// </summary>
        private void DropEmail(object data, IDragParam param)
        {
            var realParam = (TreeListParam)param;
            if (realParam == null || realParam.DestItem == null) return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> oppData = m_lvwList.FindArgs(realParam.DestItem);
            if (oppData == null) return;

            var emailDragItem = (NewEmailEventArgs[])data;

            // link email(s) to opp
            Actions.PerformAction(ModuleInfo.Name, "Opportunity.ListPanel.SupportedKeys.LinkEmailItem", this, new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(oppData.Item, LinkedItemType.Opportunity, emailDragItem, LinkedItemType.Email));
        }

        /// <summary>
        /// Same flow as DropEmail, linking calendar events through OnLinkCalendarItem.
        /// </summary>
        private void DropCalendar(object data, IDragParam param)
        {
            var realParam = (TreeListParam)param;
            if (realParam == null || realParam.DestItem == null) return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> oppData = m_lvwList.FindArgs(realParam.DestItem);
            if (oppData == null) return;

            var eventDragItem = (NewCalendarEventArgs[])data;

            // link events(s) to opp
            Actions.PerformAction(ModuleInfo.Name, "Opportunity.ListPanel.SupportedKeys.LinkCalendarItem", this, new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(oppData.Item, LinkedItemType.Opportunity, eventDragItem, LinkedItemType.Event));
        }

        /// <summary>
        /// Same flow as DropEmail, linking notes through OnLinkNoteItem.
        /// </summary>
        private void DropNote(object data, IDragParam param)
        {
            var realParam = (TreeListParam)param;
            if (realParam == null || realParam.DestItem == null) return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> oppData = m_lvwList.FindArgs(realParam.DestItem);
            if (oppData == null) return;

            var noteDragItem = (PELDEBEX.Client.Framework.Note.Action.EventArgs.NewNoteEventArgs[])data;

            // link notes(s) to opp
            Actions.PerformAction(ModuleInfo.Name, "Opportunity.ListPanel.SupportedKeys.LinkNoteItem", this, new LinkEventArgs<ServerCluster.Opportunity.Opportunity, PELDEBEX.Client.Framework.Note.Action.EventArgs.NewNoteEventArgs>(oppData.Item, LinkedItemType.Opportunity, noteDragItem, LinkedItemType.Note));
        }

        /// <summary>
        /// Same flow as DropEmail, linking tasks through OnLinkTaskItem.
        /// </summary>
        private void DropTask(object data, IDragParam param)
        {
            var realParam = (TreeListParam)param;
            if (realParam == null || realParam.DestItem == null) return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> oppData = m_lvwList.FindArgs(realParam.DestItem);
            if (oppData == null) return;

            var taskDragItem = (NewEventArgs<ServerCluster.Task.Task>[])data;

            // link tasks(s) to opp
            Actions.PerformAction(ModuleInfo.Name, "Opportunity.ListPanel.SupportedKeys.LinkTaskItem", this, new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>(oppData.Item, LinkedItemType.Opportunity, taskDragItem, LinkedItemType.Task));
        }
    }
}
