/*
 * Loads the won and lost opportunities of one entity for the sales list, each wrapped by GetArgs
 * into the event arguments the tree list expects. Entity and ParentEntity come from the
 * constructor or from SetParam, and LoadDB reads whichever values were set last. LoadDB first
 * collects the won and lost stage ids, then reads opportunities for Entity. For a company that is
 * not shown under a person, it also reads the opportunities of the company's contacts through
 * GetContactsItems and merges them in, dropping any whose id is already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.BasePanels.Components;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Task;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.Client.Opportunity.ListPanel
{
    /// <summary>
    /// Query worker for the sales list panel. It loads the opportunities of Entity that are in a won
    /// or lost state.
    /// </summary>
    public class SalesLoadWorker : QueryWorker<global::PELDEBEX.ServerCluster.Opportunity.Opportunity>
    {
        public EntityBase Entity { get; set; }
        public EntityBase ParentEntity { get; set; }

        public SalesLoadWorker(ITreeListHost<NewEventArgs<global::PELDEBEX.ServerCluster.Opportunity.Opportunity>> host, EntityBase entity = null, EntityBase parentEntity = null)
            : base(host, ServerProvider.Server.OpportunityDB, ItemType.Sales)
        {
            Entity = entity;
            ParentEntity = parentEntity;
        }

        /// <summary>
        /// Runs the base setup first, then replaces whatever entities the constructor set, so a
        /// reused worker always queries the entities of the latest parameter.
        /// </summary>
        public override void SetParam(QueryParam param)
        {
            base.SetParam(param);
            Entity = param.Entity;
            ParentEntity = param.ParentEntity;
        }

        protected override IList<NewEventArgs<global::PELDEBEX.ServerCluster.Opportunity.Opportunity>> LoadDB(DateTime fromTimestamp)
        {
            // Property ids of the won and lost stages, whose opportunities are read. Each entry is
            // added only when a matching property exists, so the list may end up empty.
            List<Guid> ids = new List<Guid>();

            // LoadAll is queried once per stage, and only the first property flagged won and the
            // first flagged lost are used, so at most two ids are collected.
            OpportunityProperty property = ServerProvider.Server.OpportunityPropertyDB.LoadAll().Values.FirstOrDefault(x => x.IsCompletedWon);
            if (property != null) ids.Add(property.Id);
            property = ServerProvider.Server.OpportunityPropertyDB.LoadAll().Values.FirstOrDefault(x => x.IsCompletedLost);
            if (property != null) ids.Add(property.Id);

            // Entity must be set before LoadDB runs, since its type is read here. The merged path
            // is taken for a company whose parent is missing or is not a person. For example, a
            // company opened under a person parent falls to the else branch, and its contacts are
            // not read.
            if (Entity.EntityType == EntityType.Company && (ParentEntity == null || ParentEntity.EntityType != PELDEBEX.ServerCluster.Common.EntityType.Person))
            {
                IList<global::PELDEBEX.ServerCluster.Opportunity.Opportunity> items = ServerProvider.Server.OpportunityDB.ReadAll(null, new List<Guid>(), new List<Guid>(ids), new List<Guid>(), Entity, ParentEntity, fromTimestamp);
                List<NewEventArgs<global::PELDEBEX.ServerCluster.Opportunity.Opportunity>> retVal = new List<NewEventArgs<global::PELDEBEX.ServerCluster.Opportunity.Opportunity>>();
                // Keyed by opportunity id so that the first copy wins. Company items are added
                // before contact items, so an opportunity linked to both the company and a contact
                // appears once, in the company's position.
                Dictionary<Guid, global::PELDEBEX.ServerCluster.Opportunity.Opportunity> map = new Dictionary<Guid, global::PELDEBEX.ServerCluster.Opportunity.Opportunity>();
                foreach (global::PELDEBEX.ServerCluster.Opportunity.Opportunity item in items)
                {
                    if (!map.ContainsKey(item.Id))
                    {
                        map.Add(item.Id, item);
                        retVal.Add(GetArgs(item));
                    }
                }
                foreach (global::PELDEBEX.ServerCluster.Opportunity.Opportunity item in GetContactsItems(Entity, fromTimestamp, ids))
                {
                    // An exception while adding or wrapping a contact item is discarded, and the
                    // loop goes on with the next item.
                    try
                    {
                        if (!map.ContainsKey(item.Id))
                        {
                            map.Add(item.Id, item);
                            retVal.Add(GetArgs(item));
                        }
                    }
                    catch
                    {

                    }
                }
                return retVal;
            }
            else
            {
                IList<global::PELDEBEX.ServerCluster.Opportunity.Opportunity> items = ServerProvider.Server.OpportunityDB.ReadAll(null, new List<Guid>(), new List<Guid>(ids), new List<Guid>(), Entity, ParentEntity, fromTimestamp);
                // Unlike the company path, items are passed through as returned, with no check for
                // duplicate ids.
                return items.Select(x => GetArgs(x)).ToList();
            }
        }

        /// <summary>
        /// Returns the won or lost opportunities of every contact linked to the company, in contact
        /// order. The result is never null: an empty array stands for no contacts or any failure.
        /// </summary>
        private global::PELDEBEX.ServerCluster.Opportunity.Opportunity[] GetContactsItems(PELDEBEX.ServerCluster.Common.EntityBase company, DateTime fromTimestamp, IEnumerable<Guid> ids)
        {
            try
            {
                var contactIds = Shared.EntityRelationDB.ListAllIds(PELDEBEX.ServerCluster.Common.EntityType.Company, company.Id, PELDEBEX.ServerCluster.Common.EntityType.Contact, EntityRelationType.Company_Contact);
                if (contactIds == null) return new global::PELDEBEX.ServerCluster.Opportunity.Opportunity[0];

                List<global::PELDEBEX.ServerCluster.Opportunity.Opportunity> list = new List<global::PELDEBEX.ServerCluster.Opportunity.Opportunity>();
                foreach (var contactId in contactIds)
                {
                    PELDEBEX.ServerCluster.Common.EntityBase contactEntity = new PELDEBEX.ServerCluster.Common.EntityBase(PELDEBEX.ServerCluster.Common.EntityType.Contact, contactId);
                    // The contact item is loaded only to skip ids with no stored contact. The cast
                    // to ContactItem throws if another type comes back, and that exception lands
                    // in the outer catch.
                    ContactItem contact = (ContactItem)Shared.CommonDB.GetEntityItem(contactEntity);
                    if (contact == null) continue;

                    // Each contact is read without a parent, using the same stage ids and
                    // timestamp as the company read. A copy of the ids is passed on every call.
                    IList<global::PELDEBEX.ServerCluster.Opportunity.Opportunity> contactItems = ServerProvider.Server.OpportunityDB.ReadAll(null, new List<Guid>(), new List<Guid>(ids), new List<Guid>(), contactEntity, null, fromTimestamp);
                    list.AddRange(contactItems);
                }
                return list.ToArray();
            }
            catch
            {
                // Any failure, including one after some contacts were read, discards all collected
                // items and yields an empty result rather than a partial one.
                return new global::PELDEBEX.ServerCluster.Opportunity.Opportunity[0];
            }
        }
    }
}
