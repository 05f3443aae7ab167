/*
 * Looks up a project in the common cache by id; the cast yields null when no project with that id
 * is cached.
 */
using System;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Access.Cache
{
  public class ProjectCache
  {
    private readonly CommonCache m_common;

    public ProjectCache(CommonCache common) { m_common = common; }

    public ProjectItem ProjectFromProjectId(Guid projectId)
    {
      return (ProjectItem)m_common.GetEntityItem(new EntityBase(EntityType.Project, projectId));
    }
  }
}
