namespace PELDEBEX.Client.Framework.DragDrop
{
  /// <summary>Where a drop or a paste lands.</summary>
  public interface IDragParam
  {
  }
}
