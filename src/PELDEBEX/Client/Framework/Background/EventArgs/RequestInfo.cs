/*
 * Describes one row request: the list to update, the kind of request, the item's type and id, and
 * two free objects passed along. The background manager uses only the list and the id: it reads
 * the item by id and hands it to that list.
 */
using System;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Background.EventArgs
{
  public enum RequestType { Load, LoadItem, Insert, GetAddRelatedItem }

  /// <summary>A request to the background manager for the data of one row of a list.</summary>
  public class RequestInfo
  {
    public RequestInfo(IItemList list, RequestType type, ItemType itemType, Guid itemId, object tag, object args)
    {
      List = list;
      Type = type;
      ItemType = itemType;
      ItemId = itemId;
      Tag = tag;
      Args = args;
    }

    public IItemList List { get; private set; }
    public RequestType Type { get; private set; }
    public ItemType ItemType { get; private set; }
    public Guid ItemId { get; private set; }
    public object Tag { get; private set; }
    public object Args { get; private set; }
  }
}
