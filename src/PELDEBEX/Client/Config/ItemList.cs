/*
 * Keeps the per-list display settings as one lazily loaded instance. On first use it is read from
 * an XML file under the user's application data folder with DataContractSerializer, or built with
 * defaults when no file exists. The static shortcuts all go through InstanceOf, and SaveConfig
 * writes an instance back to the current file name.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace PELDEBEX.Client.Config
{
  /// <summary>The settings of the item lists, kept in a file from one start to the next.</summary>
  [DataContract]
  public class ItemList
  {
    private static string s_fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PELDEBEX", "ItemList.xml");
    private static ItemList s_instance;

    /// <summary>The settings file; setting it reads the settings from there at their next use.</summary>
    public static string FileName
    {
      get { return s_fileName; }
      set
      {
        s_fileName = value;
        // Dropping the instance makes the next InstanceOf read the new file, or fall back to
        // defaults when that file is missing.
        s_instance = null;
      }
    }

    [DataMember] public ItemListConfig OpportunityList { get; set; } = new ItemListConfig(EntityLevel.AnyLevel);
    [DataMember] public ItemListConfig SalesList { get; set; } = new ItemListConfig(EntityLevel.AllUsers);
    [DataMember] public ItemListConfig TaskList { get; set; } = new ItemListConfig(EntityLevel.AnyLevel);

    public static ItemListConfig Opportunity { get { return InstanceOf().OpportunityList; } }
    public static ItemListConfig Sales { get { return InstanceOf().SalesList; } }
    public static ItemListConfig Task { get { return InstanceOf().TaskList; } }

    public static ItemList InstanceOf()
    {
      // DataContractSerializer skips constructors and initializers, so a list missing from the
      // file stays null rather than getting its default.
      if (s_instance == null && File.Exists(FileName))
        using (FileStream stream = File.OpenRead(FileName))
          s_instance = (ItemList)new DataContractSerializer(typeof(ItemList)).ReadObject(stream);
      return s_instance ?? (s_instance = new ItemList());
    }

    public void SaveConfig()
    {
      // Creates the settings folder first, because File.Create fails when the folder does not
      // exist.
      Directory.CreateDirectory(Path.GetDirectoryName(FileName));
      using (FileStream stream = File.Create(FileName))
        new DataContractSerializer(typeof(ItemList)).WriteObject(stream, this);
    }
  }
}
