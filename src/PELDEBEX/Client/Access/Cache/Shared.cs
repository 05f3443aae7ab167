/*
 * Hands out caches for the current server connection. The user, project and permission caches read
 * through the one common cache, and each property builds a new wrapper on every access.
 */
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Access.Cache
{
  /// <summary>The client's caches of what the server it is connected to holds.</summary>
  public static class Shared
  {
    private static Server s_server;
    private static CommonCache s_common;

    public static CommonCache CommonDB
    {
      get
      {
        // Reference comparison: a replaced server object rebuilds the cache and rereads all
        // entities, while the same object reuses it.
        if (s_server != ServerProvider.Server)
        {
          s_server = ServerProvider.Server;
          s_common = new CommonCache(s_server);
        }
        return s_common;
      }
    }

    public static UserCache UserDB { get { return new UserCache(CommonDB); } }
    public static ProjectCache ProjectDB { get { return new ProjectCache(CommonDB); } }
    public static PermissionCache PermissionDB { get { return new PermissionCache(CommonDB); } }
    public static EntityRelationCache EntityRelationDB { get { return new EntityRelationCache(ServerProvider.Server); } }
  }
}
