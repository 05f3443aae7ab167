using System;
using System.Collections.Generic;
using System.Linq;

namespace PELDEBEX.Client.Framework
{
  public delegate EventArgs ActionHandler(string key, object sender, EventArgs e);

  /// <summary>
  /// The action bus: handlers taken under a module and key, and item events told to every listener
  /// of the item's class.
  /// </summary>
  public static class Actions
  {
    private static readonly Dictionary<string, ActionHandler> s_handlers = new Dictionary<string, ActionHandler>();
    private static readonly Dictionary<Type, List<ActionHandler>> s_itemHandlers = new Dictionary<Type, List<ActionHandler>>();

    /// <summary>Takes the handler for the module and key, in place of any taken before.</summary>
    public static void Register(string module, string key, ActionHandler handler)
    {
      s_handlers[module + "/" + key] = handler;
    }

    /// <summary>Runs the handler of the module and key; null where there is none.</summary>
    public static EventArgs PerformAction(string module, string key, object sender, EventArgs e)
    {
      ActionHandler handler;
      return s_handlers.TryGetValue(module + "/" + key, out handler) ? handler(key, sender, e) : null;
    }

    public static void AddItemHandler(Type itemType, ActionHandler handler)
    {
      if (!s_itemHandlers.ContainsKey(itemType))
        s_itemHandlers[itemType] = new List<ActionHandler>();
      if (!s_itemHandlers[itemType].Contains(handler))
        s_itemHandlers[itemType].Add(handler);
    }

    public static void RemoveItemHandler(Type itemType, ActionHandler handler)
    {
      if (s_itemHandlers.ContainsKey(itemType))
        s_itemHandlers[itemType].Remove(handler);
    }

    /// <summary>
    /// Tells every listener of items of class T but the sender itself that an item of that class
    /// was created, updated or removed (the key says which), on behalf of the module.
    /// </summary>
    public static void PerformAction<T, TKey>(string module, TKey key, object sender, EventArgs e)
    {
      List<ActionHandler> handlers;
      if (!s_itemHandlers.TryGetValue(typeof(T), out handlers))
        return;
      foreach (ActionHandler handler in handlers.Where(h => h.Target != sender).ToList())
        handler(key.ToString(), sender, e);
    }
  }
}
