using System;
using System.Linq;
using PELDEBEX.Client.Framework.Attributes;

namespace PELDEBEX.Client.Framework
{
  public class ModuleInfo
  {
    /// <summary>The module that the type's Module attribute names.</summary>
    public ModuleInfo(Type type)
    {
      Name = type.GetCustomAttributes(typeof(ModuleAttribute), false).Cast<ModuleAttribute>().Single().Name;
    }

    public string Name { get; private set; }
  }
}
