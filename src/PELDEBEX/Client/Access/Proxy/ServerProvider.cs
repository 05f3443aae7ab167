using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Access.Proxy
{
  /// <summary>The client's way to the server; the start connects it.</summary>
  public static class ServerProvider
  {
    public static Server Server { get; set; }
  }
}
