/*
 * Gives typed views of the users in the common cache: all of them sorted by name, or one by id,
 * with null when no user with that id is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Access.Cache
{
  public class UserCache
  {
    private readonly CommonCache m_common;

    public UserCache(CommonCache common) { m_common = common; }

    public IList<UserItem> ReadAll()
    {
      return m_common.Items(EntityType.User).Cast<UserItem>().ToList();
    }

    public UserItem UserFromUserId(Guid userId)
    {
      return (UserItem)m_common.GetEntityItem(new EntityBase(EntityType.User, userId));
    }
  }
}
