using PELDEBEX.Client.Config;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Library.BasePanels
{
  /// <summary>What a list loads: the items of Entity (under ParentEntity, when given) at Level.</summary>
  public class QueryParam
  {
    public EntityBase Entity { get; set; }
    public EntityBase ParentEntity { get; set; }
    public EntityLevel Level { get; set; }
  }
}
