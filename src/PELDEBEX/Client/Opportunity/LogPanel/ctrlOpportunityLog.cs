// Stand-in for the opportunity log panel of another screen, which is not part of this program:
// only the two helpers that the other version's list panels call.
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Opportunity.LogPanel
{
  public static class ctrlOpportunityLog
  {
    public static string PopulateAssignedTo(ServerCluster.Opportunity.Opportunity opportunity)
    {
      return Names(opportunity.AssignedTo.Select(id => new EntityBase(EntityType.User, id)));
    }

    public static string PopulateLinkedTo(ServerCluster.Opportunity.Opportunity opportunity)
    {
      return Names(opportunity.LinkedTo);
    }

    private static string Names(IEnumerable<EntityBase> entities)
    {
      return string.Join("; ", entities.Select(Shared.CommonDB.GetEntityItem).Where(item => item != null).Select(item => item.Name));
    }
  }
}
