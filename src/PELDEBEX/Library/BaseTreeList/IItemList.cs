namespace PELDEBEX.Library.BaseTreeList
{
  /// <summary>A list whose rows can be redrawn from an item read again.</summary>
  public interface IItemList
  {
    /// <summary>Redraws the row of the item, where the list shows it.</summary>
    void UpdateItem(object item);
  }
}
