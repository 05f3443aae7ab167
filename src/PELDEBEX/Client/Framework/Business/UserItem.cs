using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Client.Framework.Business
{
  public class UserItem : EntityItem
  {
    public UserItem(EntityRecord record) : base(record) { Rights = record.Rights; }

    /// <summary>The rights the user holds over other users' items.</summary>
    public AccessRight Rights { get; private set; }
  }
}
