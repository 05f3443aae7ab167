using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Background.EventArgs;

namespace PELDEBEX.Client.Framework.Background
{
  /// <summary>Serves the lists' requests for the data of new rows.</summary>
  public static class BackgroundManager
  {
    public static void Start()
    {
      Actions.Register(ActionModule.Module, ActionKey.Created, AddRequests);
    }

    /// <summary>Reads each requested item from the server again and redraws its row.</summary>
    private static System.EventArgs AddRequests(string key, object sender, System.EventArgs e)
    {
      foreach (RequestInfo request in ((RequestEventArgs)e).Requests)
      {
        // Opportunities (listed as opportunities or as sales) are the only items requested.
        ServerCluster.Opportunity.Opportunity item = ServerProvider.Server.OpportunityDB.Read(request.ItemId);
        if (item != null)
          request.List.UpdateItem(item);
      }
      return null;
    }
  }
}
