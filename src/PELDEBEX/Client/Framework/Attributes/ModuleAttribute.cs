using System;

namespace PELDEBEX.Client.Framework.Attributes
{
  /// <summary>Names the module under which a panel takes its actions.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ModuleAttribute : Attribute
  {
    public ModuleAttribute(string name) { Name = name; }

    public string Name { get; private set; }
  }
}
