using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Framework.DragDrop;

namespace PELDEBEX.Client.DragDrop
{
  public delegate DragDropEffects DropEffectHandler(object sender, IDragParam param);

  public delegate void DropHandler(object sender, IDragParam param);

  /// <summary>Keeps what each control takes as a drop, and runs drops and pastes on it.</summary>
  public static class Facade
  {
    private class SupportedDrop
    {
      public Type Type;
      public int Priority;
      public string Name;
      public string PluralName;
      public DropEffectHandler Effect;
      public DropHandler Drop;
    }

    private static readonly Dictionary<Control, List<SupportedDrop>> s_drops = new Dictionary<Control, List<SupportedDrop>>();

    /// <summary>The control takes data of the type; of several that fit, the highest priority wins.</summary>
    public static void AddSupportedDrop(Control control, Type type, int priority, string name, string pluralName,
                                        DropEffectHandler effect, DropHandler drop)
    {
      if (!s_drops.ContainsKey(control))
      {
        s_drops[control] = new List<SupportedDrop>();
        control.Disposed += (s, e) => s_drops.Remove(control);
      }
      s_drops[control].Add(new SupportedDrop { Type = type, Priority = priority, Name = name, PluralName = pluralName, Effect = effect, Drop = drop });
    }

    /// <summary>What dropping the data would do: the registered check's effect.</summary>
    public static DragDropEffects GetDropEffect(Control control, IDragParam param, IDataObject data)
    {
      SupportedDrop drop = Find(control, data);
      if (drop == null)
        return DragDropEffects.None;
      return drop.Effect(data.GetData(drop.Type), param);
    }

    /// <summary>
    /// Runs the drop that the control registered for the data (the clipboard's content where no
    /// data is given), handing it the dropped items as an array.
    /// </summary>
    public static void DoDropAction(Control control, IDragParam param, IDataObject data = null)
    {
      data = data ?? Clipboard.GetDataObject();
      SupportedDrop drop = Find(control, data);
      if (drop != null)
        drop.Drop(Items(data.GetData(drop.Type), drop.Type), param);
    }

    private static SupportedDrop Find(Control control, IDataObject data)
    {
      List<SupportedDrop> drops;
      if (data == null || !s_drops.TryGetValue(control, out drops))
        return null;
      return drops.OrderByDescending(d => d.Priority).FirstOrDefault(d => data.GetDataPresent(d.Type));
    }

    private static Array Items(object dropped, Type type)
    {
      var dragItem = dropped as DragItem;
      if (dragItem != null)
        return dragItem.Items;
      Array items = Array.CreateInstance(type, 1);
      items.SetValue(dropped, 0);
      return items;
    }
  }
}
