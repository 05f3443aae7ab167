using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Client.Framework.Business
{
  public class ProjectItem : EntityItem
  {
    public ProjectItem(EntityRecord record) : base(record) { ShareItems = record.ShareItems; }

    /// <summary>Whether the project shares its items, so that lists under it are not scoped to it.</summary>
    public bool ShareItems { get; private set; }
  }
}
