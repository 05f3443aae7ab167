// Stand-in for the DevExpress editor settings (not the real library): the picture editor that a
// tree list column names as its cell editor. The Windows Forms grid under the tree list draws
// image cells itself, so these only carry the settings.
namespace DevExpress.XtraEditors.Controls
{
  public enum BorderStyles { Default, NoBorder }

  public enum PictureSizeMode { Clip, Zoom }
}

namespace DevExpress.XtraEditors.Repository
{
  using DevExpress.XtraEditors.Controls;

  public class RepositoryItemPictureEdit
  {
    public string Name { get; set; }
    public BorderStyles BorderStyle { get; set; }
    public PictureSizeMode SizeMode { get; set; }
  }
}

namespace DevExpress.Utils
{
  public enum FormatType { None, Numeric, DateTime }

  public class FormatInfo
  {
    private readonly System.Windows.Forms.DataGridViewColumn column;

    public FormatInfo(System.Windows.Forms.DataGridViewColumn column) { this.column = column; }

    public FormatType FormatType { get; set; }

    public string FormatString
    {
      get { return column.DefaultCellStyle.Format; }
      set { column.DefaultCellStyle.Format = value; }
    }
  }
}
