namespace PELDEBEX.Client.Framework.Generic
{
  /// <summary>The keys of item events.</summary>
  public enum StandardKeys { Created, Updated, BeforeItemRemoved, Remove, ItemDeleted }
}
