using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Access.Cache
{
  public class PermissionCache
  {
    private readonly CommonCache m_common;

    public PermissionCache(CommonCache common) { m_common = common; }

    /// <summary>
    /// Whether the login user holds the right over every item: over their own items they hold
    /// every right, over other users' items the rights their user record gives.
    /// </summary>
    public bool IsAuthorized(IEnumerable<IOwnerItem> items, AccessRight right)
    {
      AccessRight rights = new UserCache(m_common).UserFromUserId(Global.Global.LoginUserId).Rights;
      return items.All(item => item.OwnerId == Global.Global.LoginUserId || (rights & right) == right);
    }
  }
}
