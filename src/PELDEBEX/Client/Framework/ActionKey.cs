namespace PELDEBEX.Client.Framework
{
  public static class ActionKey
  {
    /// <summary>The key under which the background manager takes the requests for new rows.</summary>
    public const string Created = "Background.SupportedKeys.AddRequests";
  }
}
