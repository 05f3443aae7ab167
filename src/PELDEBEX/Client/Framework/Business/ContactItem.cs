/*
 * A contact entity item; the common cache builds one for each contact record.
 */
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Client.Framework.Business
{
  public class ContactItem : EntityItem
  {
    public ContactItem(EntityRecord record) : base(record) { }
  }
}
