/*
 * Loads the opportunities a list panel shows for an entity, keeping only opportunity-type
 * properties that are neither completed-lost nor completed-won. For a company not nested under an
 * opportunity, it adds the opportunities of the company's related contacts to the company's own.
 * It merges the two sets by Id. Otherwise it returns the server's rows as they come. SetParam
 * replaces the entity pair set in the constructor before loading.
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
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.Client.Opportunity.ListPanel {
    public class OpportunityLoadWorker : QueryWorker<PELDEBEX.ServerCluster.Opportunity.Opportunity> {
        public EntityBase Entity { get; set; }
        public EntityBase ParentEntity { get; set; }

        public OpportunityLoadWorker(ITreeListHost<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>> host, EntityBase entity = null, EntityBase parentEntity = null)
            : base(host, ServerProvider.Server.OpportunityDB, ItemType.Opportunity)
        {
            this.Entity = entity;
            this.ParentEntity = parentEntity;
        }

        /// <summary>
        /// After the base handling, the query's Entity and ParentEntity overwrite the values given
        /// to the constructor.
        /// </summary>
        public override void SetParam(QueryParam param) {
            base.SetParam(param);
            this.Entity = param.Entity;
            this.ParentEntity = param.ParentEntity;
        }

        protected override IList<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>> LoadDB(DateTime fromTimestamp)
        {
            // The Where filter is deferred, so it runs again each time propIds is copied into a
            // list for a ReadAll call.
            var propIds = ServerProvider.Server.OpportunityPropertyDB.LoadAll().Values.Where(x => x.PropertyType == OpportunityPropertyType.Opportunity &&
                                                                                                 !x.IsCompletedLost && !x.IsCompletedWon).Select(x => x.Id);

            // The contact merge applies only to a company with no parent or a non-opportunity
            // parent. A company shown under an opportunity takes the plain path below.
            if (this.Entity.EntityType == EntityType.Company &&
               (this.ParentEntity == null || this.ParentEntity.EntityType != EntityType.Opportunity))
            {
                var items = ServerProvider.Server.OpportunityDB.ReadAll(null, new List<Guid>(), new List<Guid>(propIds), new List<Guid>(), this.Entity, this.ParentEntity, fromTimestamp);
                var list = new List<NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>>();
                // Deduplicates by Id, keeping the first occurrence, and company rows come before
                // contact rows. Example: company returns A, contacts return A and B, so the list
                // is A, B.
                var keys = new Dictionary<Guid, PELDEBEX.ServerCluster.Opportunity.Opportunity>();

                foreach (var item in items) {
                    if (!keys.ContainsKey(item.Id)) {
                        keys.Add(item.Id, item);
                        list.Add(GetArgs(item));
                    }
                }

                var contactitems = GetContactsItems(this.Entity, fromTimestamp, propIds);

                foreach (var item in contactitems) {
                    try {
                        if (!keys.ContainsKey(item.Id))
                        {
                            keys.Add(item.Id, item);
                            list.Add(GetArgs(item));
                        }
                    }
                    catch {
                    }
                }

                return list;
            }
            else {
                // No deduplication here; the order of the server's rows is kept.
                var items = ServerProvider.Server.OpportunityDB.ReadAll(null, new List<Guid>(), new List<Guid>(propIds), new List<Guid>(), this.Entity, this.ParentEntity, fromTimestamp);
                return items.Select(x => this.GetArgs(x)).ToList();
            }
        }

        /// <summary>
        /// Reads the company's contacts through the In relation and queries each one as the entity
        /// with no parent. The results are concatenated, so duplicates across contacts remain for
        /// the caller to drop. Null ids or any exception give an empty array, leaving only the
        /// company's own rows.
        /// </summary>
        private PELDEBEX.ServerCluster.Opportunity.Opportunity[] GetContactsItems(EntityBase company, DateTime fromTimestamp, IEnumerable<Guid> ids) {
            try {
                var contactIds = Shared.EntityRelationDB.ListAllIds(EntityType.Company, company.Id, EntityType.Contact, EntityRelationType.In);

                if (contactIds == null)
                    return new PELDEBEX.ServerCluster.Opportunity.Opportunity[]{};

                var items = new List<PELDEBEX.ServerCluster.Opportunity.Opportunity>();

                foreach (var id in contactIds)
                {
                    var contact = new EntityBase(EntityType.Contact, id);
                    // Contacts with no stored entity item are skipped. A result that is not a
                    // ContactItem throws, ending the whole lookup in the catch.
                    var contactItem = (ContactItem)Shared.CommonDB.GetEntityItem(contact);
                    if (contactItem == null)
                        continue;

                    var cItems = ServerProvider.Server.OpportunityDB.ReadAll(null , new List<Guid>(), new List<Guid>(ids), new List<Guid>(), contact, null, fromTimestamp);
                    items.AddRange(cItems);
                }

                return items.ToArray();
            }
            catch {
                return new PELDEBEX.ServerCluster.Opportunity.Opportunity[]{};
            }
        }
    }
}
