namespace PELDEBEX.Client.Framework
{
  public static class ActionModule
  {
    /// <summary>The module of the background manager.</summary>
    public const string Module = "Background.Modules.BackgroundManager";
    public const string Business = "Business";
    /// <summary>The key under which the sales list takes a selection.</summary>
    public const string Updated = "Updated";
  }
}
