// Stand-in for the server's task type (not the real server): tasks reach the client only as the
// items of drag items and link actions.
namespace PELDEBEX.ServerCluster.Task
{
  [System.Serializable]
  public class Task : Common.ObjectBase<Task>
  {
  }
}
