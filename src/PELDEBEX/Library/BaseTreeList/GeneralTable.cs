namespace PELDEBEX.Library.BaseTreeList
{
  /// <summary>Column names that list tables share.</summary>
  public static class GeneralTable
  {
    public const string Image = "Image";
  }
}
