using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Access.Cache
{
  /// <summary>Which entities stand in which: asked of the server each time.</summary>
  public class EntityRelationCache
  {
    private readonly Server m_server;

    public EntityRelationCache(Server server) { m_server = server; }

    public IList<Guid> ListAllIds(EntityType leftType, Guid leftId, EntityType rightType, EntityRelationType relationType)
    {
      return m_server.EntityRelationDB.ListAllIds(leftType, leftId, rightType, relationType);
    }
  }
}
