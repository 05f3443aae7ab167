/*
 * Shows the signed-in user's sales in a tree list for the entity named by the last load request,
 * and keeps that list in step with create, update and delete events. A load action stores the
 * request in m_lastRequest and refreshes the list. The refresh uses a load worker aimed at the
 * request's first entity and, in some cases, its project parent. Each loaded sale becomes a row
 * through the table schema and row filler, and the column setup depends on the column names those
 * two define. Created sales and batched updates add rows or trigger a refresh when a sale's stage
 * is completed won or lost and it is linked to that same first entity. Removal either deletes a
 * sale or only unlinks it from the current entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Opportunity;
using PELDEBEX.Client.Language;
using System.Data;
using System.Drawing;
using PELDEBEX.Client.Icon;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Columns;
using static PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Opportunity.LogPanel;
using DevExpress.XtraEditors.Repository;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.BaseWorker;
using PELDEBEX.Client.Framework.Background;
using PELDEBEX.Client.Framework.Background.EventArgs;
using PELDEBEX.Library.FormLibrary;
using DevExpress.XtraBars;
using ServerProvider = PELDEBEX.Client.Access.Proxy.ServerProvider;

namespace PELDEBEX.Client.Opportunity.ListPanel
{
    /// <summary>
    /// The sales list panel registers under the same module key it also passes to its base
    /// constructor.
    /// </summary>
    [ModuleAttribute("Lead.Module.ListPanel")]
    public class ctrlSalesList : ctrlOpportunityList
    {
        BarButtonItem m_filterButton;

        BarButtonItem FilterButton
        {
            get { return this.m_filterButton; }
            set { this.m_filterButton = value; }
        }

        /// <summary>
        /// Opportunity properties and currencies are loaded once in the constructor and not
        /// reloaded later. GetDataRow resolves stage, type and currency names from these snapshots
        /// by scanning the values for a matching Id, not by dictionary key.
        /// </summary>
        IDictionary<Guid, OpportunityProperty> m_properties;
        IDictionary<Guid, Currency> m_currencies;

        /// <summary>
        /// Set by the first load action, so that LoadData and SetColName run only once for each
        /// control.
        /// </summary>
        bool m_isLoaded = false;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Properties and currencies are fetched before the remaining setup calls. RegisterHandlers
        /// wires the load action, and every later list content depends on that action.
        /// </summary>
        public ctrlSalesList()
            : base(ServerProvider.Server.OpportunityDB, ControlIconList.Sales, "Opportunity.Editor.Modules.OpportunityEditor", "Opportunity.Module.SalesLogPanel", "Lead.Module.ListPanel")
        {
            InitializeComponent();
            m_properties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            m_currencies = ServerProvider.Server.CurrencyDB.LoadAll();
            InitControls();
            RegisterHandlers();
            InitEvents();
            InitDrop();
        }

        #region IBaseUserControl Members
        protected override ItemType ItemType
        {
            get { return ItemType.Opportunity; }
        }

        protected override string ItemName
        {
            get { return LanguageService.GetString("Common.Entity.Sale"); }
        }

        protected override string ItemNamePlural
        {
            get { return LanguageService.GetString("Common.Entity.SalePlural"); }
        }
        #endregion

        void InitEvents()
        {
        }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();

            // The load-lead action is how the panel learns which entity to show. It is routed to
            // OnLoad.
            AddSupportedAction("Opportunity.ListPanel.SupportedKeys.LoadLead", OnLoad);
        }

        /// <summary>
        /// Handles a newly created sale. The sale is added as a row, and an Insert request is
        /// queued with the background manager, only when the sale belongs to the signed-in user, is
        /// linked to the first entity of the last request, and has a closed stage. Every path
        /// returns null.
        /// </summary>
        protected override EventArgs OnItemCreated(string key, object sender, EventArgs e)
        {
            NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>)e;

            // Events for sales created by other users are ignored.
            if (log.UserId != Global.Global.LoginUserId)
                return null;

            // apply relation
            bool relationMatched = false;
            // Lists the relations of this sale as a Lead-type item. The left side of each relation
            // names the entity the sale is linked to.
            IList<PELDEBEX.ServerCluster.Common.ItemRelation> relationship = ServerProvider.Server.ItemRelationDB.ListAll(PELDEBEX.ServerCluster.Common.ItemType.Lead, log.Item.Id);
            foreach (PELDEBEX.ServerCluster.Common.ItemRelation relation in relationship)
            {
                // Only the first entity of the last request is compared, so a sale counts only
                // when it is linked to that entity with the same id and entity type; a request
                // with no entities matches none.
                if (this.m_lastRequest.Entities.Length > 0 && relation.LeftId == this.m_lastRequest.Entities[0].Id && relation.LeftType == this.m_lastRequest.Entities[0].EntityType)
                    relationMatched = true;
            }

            // An unrelated sale stops here. After this, a sale whose stage property exists but is
            // neither completed won nor completed lost is also left out.
            if(!relationMatched)
                return null;

            // apply stage
            if (PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId] != null &&
                !PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedWon &&
                !PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedLost)
                return null;

            // OK, add it
            m_lvwList.AddArgs(log);

            // The row is added locally first. Then an Insert request for the same args goes to the
            // background manager's loader named after the Opportunity type, that is
            // "OpportunityLoader".
            List<RequestInfo> requests = new List<RequestInfo>();
            requests.Add(new RequestInfo(m_lvwList, RequestType.Insert, ItemType, log.Item.ItemId, null, log));
            Actions.PerformAction("Background.Modules.BackgroundManager", "Background.SupportedKeys.AddRequests", typeof(PELDEBEX.ServerCluster.Opportunity.Opportunity).Name + "Loader", new RequestEventArgs(requests));

            return null;
        }

        /// <summary>
        /// Handles the load action. On its first call it loads the list and sets the captions. Then
        /// it records the incoming MultiEntityArgs as m_lastRequest and refreshes when that request
        /// names at least one entity. It always returns null.
        /// </summary>
        EventArgs OnLoad(string key, object sender, EventArgs e)
        {
            if (!m_isLoaded)
            {
                this.m_lvwList.LoadData(this);
                SetColName();
                m_isLoaded = true;
            }
            
            MultiEntityArgs args = (MultiEntityArgs)e;
            // A request equal to the previous one changes nothing, so the list is not reloaded for
            // the same selection.
            if (m_lastRequest != null && args.Equals(m_lastRequest))
                return null;

            m_lastRequest = args;

            // A request with no entities is still stored but causes no refresh. GetLoadWorker and
            // OnRemove read Entities[0], so they need at least one entity.
            if (args.Entities.Length > 0)
            {
                RefreshData();
            }

            return null;
        }

        /// <summary>
        /// Removes the selected sales after confirmation. A sale linked to exactly one entity is
        /// deleted from the server. Any other sale is only unlinked from the entity the list is
        /// showing. Remove then runs once for the whole selection.
        /// </summary>
        protected override void OnRemove()
        {
            // If any selected sale is owned by another user, the whole removal is refused with an
            // information box, and nothing is deleted or unlinked.
            if (Selection.Any(s => s.Item.OwnerId != Global.Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opportunity.ConfirmDelete.Message3"),
                    LanguageService.GetString("Form.Opportunity.ConfirmDelete.Caption"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return;
            }

            // Only a Yes answer goes on. The default button is the second one (No), and Cancel
            // behaves like No.
            if (PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opportunity.ConfirmDelete.Message2"),
                LanguageService.GetString("Form.Opportunity.ConfirmDelete.Caption"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                foreach (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> args in Selection)
                {
                    IList<PELDEBEX.ServerCluster.Common.ItemRelation> relationShip = ServerProvider.Server.ItemRelationDB.ListAll(PELDEBEX.ServerCluster.Common.ItemType.Lead, args.Item.Id);
                    // With exactly one relation, the sales log panel is told the item was deleted
                    // before the server delete. With zero or several relations, the else branch
                    // runs and only the current link is removed.
                    if (relationShip.Count == 1)
                    {
                        NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> deleted = new NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>(args.Item, args.Item.OwnerId, true);
                        Actions.PerformAction<PELDEBEX.ServerCluster.Opportunity.Opportunity, PELDEBEX.Client.Framework.Generic.StandardKeys>("Opportunity.Module.SalesLogPanel", PELDEBEX.Client.Framework.Generic.StandardKeys.ItemDeleted, this, deleted);

                        // remove include sub sales
                        this.Server.OpportunityDB.Delete(args.Item.Id);
                    }
                    else
                    {
                        // The parent is the system entity when the request has a multiple relation
                        // and its first entity is a system one. Otherwise it is the first entity
                        // itself. GetLoadWorker picks its contact the same way, so the link
                        // removed matches the one the list was loaded for.
                        EntityBase parent;
                        if (this.m_lastRequest.ParentRelation == EntityRelationType.Multiple && this.m_lastRequest.Entities[0].IfSystem)
                            parent = new EntityBase(this.m_lastRequest.Entities[0].Entity.EntityType, this.m_lastRequest.Entities[0].SystemId);
                        else
                            parent = this.m_lastRequest.Entities[0].Entity;

                        ServerProvider.Server.ItemRelationDB.Delete(
                            parent.EntityType,
                            parent.Id,
                            PELDEBEX.ServerCluster.Common.ItemType.Lead,
                            args.Item.Id);
                    }
                }

                // Called once, after every server delete or unlink for the selection has been
                // issued.
                Remove();
            }
        }

        /// <summary>
        /// Handles a single sale update from the signed-in user, including one made from another
        /// session of the same login. A sale already listed gets the base update. A sale not yet
        /// listed is treated as newly created once its stage is closed.
        /// </summary>
        protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            // when my other login on another computer, update happens on this computer as well.
            NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>)e;
            if (log.UserId != Global.Global.LoginUserId)
                return null;

            // if this log is in list, handle as usual
            NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> matched = m_lvwList.FindArgs(log.UID);
            // Sales already in the list go through the normal base update.
            if (matched != null)
            {
                return base.OnItemUpdated(key, sender, e);
            }
            // if not, check if parent match done in UpdatedEvent()
            else
            {
                // A sale that is not listed but whose stage is now completed won or lost goes to
                // the base class's creation handler, not to the override above. The relation check
                // in that override therefore does not run on this path.
                if (PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId] != null &&
                (PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedWon ||
                PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedLost))
                {
                    return base.OnItemCreated(key, sender, e);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Handles a batch of updated sales. It looks for closed-stage sales that are missing from
        /// the list but linked to the current first entity, and refreshes once if any are found.
        /// Event args of any other type are ignored, and null is returned either way.
        /// </summary>
        protected override EventArgs OnItemUpdatedEvent(string key, object sender, EventArgs e)
        {
            if (e.GetType() == typeof(ItemUpdatedEventArgs<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>>))
            {
                // add support to create-then-update when save is delayed, add is done in update step
                ItemUpdatedEventArgs<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>> args = (ItemUpdatedEventArgs<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>>)e;

                bool needRefresh = false;

                // Each sale in the batch is checked on its own. Open-stage sales are skipped
                // before any list or relation lookup.
                for (int i = 0; i < args.Args.Count; i++)
                {
                    NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log = args.Args[i];

                    // A Sales staying in Lead is promoted to Opportunity when then
                    // Stage is changed to CompletedWon or CompletedLost

                    // check if this one is one of Opportunity's.
                    if (PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId] == null ||
                        (!PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedWon &&
                        !PELDEBEX.Client.Access.Proxy.ServerProvider.Server.OpportunityPropertyDB.LoadAll()[log.Item.StageId].IsCompletedLost))
                        continue;

                    // check if on current list
                    NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> existing = m_lvwList.FindArgs(log.UID);
                    // Rows already present need nothing here. Only a missing closed sale can
                    // trigger a refresh.
                    if (existing == null)
                    {
                        // check parent match
                        IList<PELDEBEX.ServerCluster.Common.ItemRelation> relationShip = ServerProvider.Server.ItemRelationDB.ListAll(PELDEBEX.ServerCluster.Common.ItemType.Lead, log.Item.ItemId);
                        // One relation to the request's first entity, matched by both id and
                        // entity type, is enough. The loop stops at the first match.
                        foreach (PELDEBEX.ServerCluster.Common.ItemRelation relation in relationShip)
                        {
                            if (m_lastRequest.Entities.Length > 0 && m_lastRequest.Entities[0].Id == relation.LeftId &&
                                m_lastRequest.Entities[0].EntityType == relation.LeftType)
                            {
                                needRefresh = true;
                                break;
                            }
                        }
                    }
                }

                // A whole batch causes at most one RefreshData call, however many sales matched.
                if (needRefresh)
                    RefreshData();

                return null;
            }

            return null;
        }

        /// <summary>
        /// Sets captions, widths and formatting for the columns named in GetDataTable, starting
        /// with the Opp image column.
        /// </summary>
        public override void CustomizeColumns()
        {
            CustomizeImageColumn("Opp");
            this.m_lvwList.Columns["SalesAmount"].Caption = "Sales Amount";

            this.m_lvwList.Columns["Name"].Caption = "Name";
            this.m_lvwList.Columns["Name"].Width = 100;
            this.m_lvwList.Columns["DueDate"].Caption = "Close Date";
            this.m_lvwList.Columns["DueDate"].Format.FormatType = DevExpress.Utils.FormatType.DateTime;
            // "d" is the short date pattern, so the close date shows without a time. The
            // descending sort puts the latest close dates first.
            this.m_lvwList.Columns["DueDate"].Format.FormatString = "d";
            this.m_lvwList.Columns["DueDate"].SortOrder = SortOrder.Descending;
            this.m_lvwList.Columns["Type"].Width = 90;
            this.m_lvwList.Columns["Stage"].Width = 90;
            this.m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Task.Column.LinkedTo");
            this.m_lvwList.Columns["LinkedTo"].OptionsColumn.AllowSize = true;
            this.m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("Task.Column.AssignedTo");
        }

        /// <summary>
        /// Turns the named column into a small icon column. A borderless picture editor clips the
        /// image, and the column is fixed at 20 pixels, read-only and unfocusable. It stays
        /// sortable but cannot be moved, resized or dragged into the customization form.
        /// </summary>
        protected override void CustomizeImageColumn(string columnName)
        {
            RepositoryItemPictureEdit repository = new RepositoryItemPictureEdit()
            {
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder,
                SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Clip,
                Name = "picNote_" + columnName
            };

            this.m_lvwList.Columns[columnName].ColumnEdit = repository;
            this.m_lvwList.Columns[columnName].Caption = " ";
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
        /// Builds the empty row schema. The column names here must match the keys used by
        /// GetDataRow, CustomizeColumns and SetColName, so renaming one breaks those lookups.
        /// </summary>
        public override DataTable GetDataTable()
        {
            DataTable logTable = new DataTable("OpportunityLog");
            // UID is the primary key, so the table cannot hold two rows with the same UID.
            logTable.PrimaryKey = new DataColumn[] { logTable.Columns.Add("UID", typeof(string)) };
            logTable.Columns.Add("ParentID", typeof(string));
            logTable.Columns.Add("ImageIndex", typeof(int));
            logTable.Columns.Add("Opp", typeof(Image));
            logTable.Columns.Add("Name", typeof(string));
            logTable.Columns.Add("DueDate", typeof(DateTime));
            logTable.Columns.Add("Type", typeof(string));
            logTable.Columns.Add("Stage", typeof(string));
            logTable.Columns.Add("SalesAmount", typeof(float));
            logTable.Columns.Add("Currency", typeof(string));
            logTable.Columns.Add("AssignedTo", typeof(string));
            logTable.Columns.Add("LinkedTo", typeof(string));

            return logTable;
        }

        /// <summary>
        /// Fills one row from a sale. It uses the constructor's property and currency snapshots and
        /// the sales log panel's formatters, and it always returns true.
        /// </summary>
        public override bool GetDataRow(NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log, DataRow row)
        {
            row["UID"] = log.UID;
            row["ParentID"] = log.ParentID;

            row["ImageIndex"] = log.ImageIndex;
            row["Opp"] = ControlIconList.ImageList.Images[ControlIconList.Sales];
            row["Name"] = log.Item.Name;
            // A date at or below the SQL minimum counts as unset, and the cell stays DBNull. Later
            // dates are stored in local time.
            if (log.Item.ExpiryDate > PELDEBEX.ServerCluster.Common.Constants.SqlMinimumDateTime)
                row["DueDate"] = log.Item.ExpiryDate.ToLocalTime();

            // An unknown currency id gives an empty currency name rather than an error.
            Currency saleCurrency = m_currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            string currency = saleCurrency == null ? string.Empty : saleCurrency.Name;
            row["SalesAmount"] = log.Item.SaleAmount;
            row["Currency"] = currency;
            // Stage and type names use First, so a StageId or TypeId missing from the property
            // snapshot throws InvalidOperationException.
            string stage = m_properties.Values.Where(t => t.Id == log.Item.StageId).First().Name;
            row["Stage"] = stage;

            string type = m_properties.Values.Where(t => t.Id == log.Item.TypeId).First().Name;
            row["Type"] = type;
            row["LinkedTo"] = PopulateLinkedTo(log.Item);
            row["AssignedTo"] = PopulateAssignedTo(log.Item);

            return true;
        }

        /// <summary>
        /// Both helpers delegate to the static formatters of ctrlOpportunityLog, so the list and
        /// the log build these strings the same way.
        /// </summary>
        string PopulateAssignedTo(PELDEBEX.ServerCluster.Opportunity.Opportunity opportunity)
        {
            return ctrlOpportunityLog.PopulateAssignedTo(opportunity);
        }

        string PopulateLinkedTo(PELDEBEX.ServerCluster.Opportunity.Opportunity opportunity)
        {
            return ctrlOpportunityLog.PopulateLinkedTo(opportunity);
        }

        /// <summary>
        /// Runs after the first LoadData in OnLoad. The Name, Close Date, Sales Amount and Stage
        /// captions are fixed text, while Linked To and Assigned To come from the language service.
        /// </summary>
        protected override void SetColName()
        {
            this.m_lvwList.Columns["Name"].Caption = "Name";
            this.m_lvwList.Columns["DueDate"].Caption = "Close Date";
            this.m_lvwList.Columns["SalesAmount"].Caption = "Sales Amount";
            this.m_lvwList.Columns["Stage"].Caption = "Stage";
            this.m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Task.Column.LinkedTo");
            this.m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("Task.Column.AssignedTo");
        }


        /// <summary>
        /// Only the Opp column is reported for icon drawing.
        /// </summary>
        protected override bool DrawIcon(TreeListColumn treeListColumn)
        {
            return treeListColumn.FieldName == "Opp";
        }

        SalesLoadWorker m_queryWorker;
        /// <summary>
        /// Returns the single reusable worker, aimed at the latest request. The worker is created
        /// and its handlers are attached only once, so repeated calls never subscribe twice. Its
        /// targets are overwritten on every call, and m_lastRequest must hold at least one entity.
        /// </summary>
        protected override PELDEBEX.Library.BasePanels.LoadWorker<PELDEBEX.ServerCluster.Opportunity.Opportunity> GetLoadWorker()
        {
            if (m_queryWorker == null)
            {
                m_queryWorker = new SalesLoadWorker(
                    this, null, null);

                m_queryWorker.WorkerException += new AsyncWorker<bool, System.Collections.Generic.IList<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>>>.WorkerExceptionDelegate(m_queryWorker_WorkerException);
                m_queryWorker.WorkerCompleted += new AsyncWorker<bool, System.Collections.Generic.IList<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>>>.WorkerCompletedDelegate(m_queryWorker_WorkerCompleted);
            }

            // A parent is passed only for a multiple relation whose parent is not a project that
            // shares items. Otherwise the worker gets null.
            EntityBase parent = null;
            if (this.m_lastRequest.ParentRelation == EntityRelationType.Multiple && !ShareItem)
                parent = this.m_lastRequest.ParentEntity.Entity;

            // Chosen with the same system-entity rule as the parent in OnRemove.
            EntityBase contact;
            if (this.m_lastRequest.ParentRelation == EntityRelationType.Multiple && this.m_lastRequest.Entities[0].IfSystem)
                contact = new EntityBase(this.m_lastRequest.Entities[0].Entity.EntityType, this.m_lastRequest.Entities[0].SystemId);
            else
                contact = this.m_lastRequest.Entities[0].Entity;

            m_queryWorker.Entity = contact;
            m_queryWorker.ParentEntity = parent;

            return m_queryWorker;
        }

        void m_queryWorker_WorkerCompleted(object sender, bool ifSuccessful, IList<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>> ret)
        {
        }

        /// <summary>
        /// Load failures are shown to the user as the exception message under a localized caption.
        /// </summary>
        void m_queryWorker_WorkerException(object sender, Exception ex)
        {
            string caption = LanguageService.GetString("Common.Dialog.12");
            PELDEBEXMessageBox.Show(ex.Message, caption);
        }

        /// <summary>
        /// True only when the last request's parent is a project whose ShareItems flag is set. A
        /// missing request, a missing parent or a non-project parent all give false.
        /// </summary>
        bool ShareItem
        {
            get
            {
                if (m_lastRequest != null && m_lastRequest.ParentEntity != null && m_lastRequest.ParentEntity.EntityType == EntityType.Project)
                {
                    Guid projectID = m_lastRequest.ParentEntity.Id;
                    PELDEBEX.Client.Framework.Business.ProjectItem project = ProjectDB.ProjectFromProjectId(projectID);
                    return project.ShareItems;
                }
                else
                    return false;
            }
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only on an explicit dispose, and the base cleanup
            // always runs.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
