using DevExpress.XtraTreeList.Nodes;

namespace PELDEBEX.Client.Framework.DragDrop
{
  /// <summary>A drop or a paste on a tree list row; DestItem is null off the rows.</summary>
  public class TreeListParam : IDragParam
  {
    public TreeListParam(TreeListNode destItem) { DestItem = destItem; }

    public TreeListNode DestItem { get; private set; }
  }
}
