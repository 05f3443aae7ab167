// Stand-in for the DevExpress bar items (not the real library): only the members the program
// calls, each item a Windows Forms ToolStrip item that the panel's ToolStrip shows.
using System.Windows.Forms;

namespace DevExpress.XtraBars
{
  public enum BarItemVisibility { Always, Never }

  public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

  public class ItemClickEventArgs : System.EventArgs
  {
    public ItemClickEventArgs(BarItem item) { Item = item; }
    public BarItem Item { get; private set; }
  }

  public abstract class BarItem
  {
    private int imageIndex = -1;
    private BarItemVisibility visibility;

    protected BarItem(ToolStripItem link)
    {
      Link = link;
      link.Click += (s, e) => { if (ItemClick != null) ItemClick(this, new ItemClickEventArgs(this)); };
    }

    public event ItemClickEventHandler ItemClick;

    /// <summary>The ToolStrip item that shows this bar item.</summary>
    public ToolStripItem Link { get; private set; }

    public string Caption
    {
      get { return Link.Text; }
      set { Link.Text = value; }
    }

    public int ImageIndex
    {
      get { return imageIndex; }
      set { imageIndex = value; Link.ImageIndex = value; }
    }

    public BarItemVisibility Visibility
    {
      get { return visibility; }
      set { visibility = value; Link.Visible = value == BarItemVisibility.Always; }
    }
  }

  public class BarButtonItem : BarItem
  {
    /// <param name="toggle">A toggle button stays down after a click until the next one.</param>
    public BarButtonItem(bool toggle = false) : base(new ToolStripButton { CheckOnClick = toggle }) { }

    public bool Down
    {
      get { return ((ToolStripButton)Link).Checked; }
      set { ((ToolStripButton)Link).Checked = value; }
    }
  }

  public class BarCheckItem : BarItem
  {
    public BarCheckItem() : base(new ToolStripMenuItem()) { }

    public bool Checked
    {
      get { return ((ToolStripMenuItem)Link).Checked; }
      set { ((ToolStripMenuItem)Link).Checked = value; }
    }
  }

  public class BarSubItem : BarItem
  {
    public BarSubItem() : base(new ToolStripDropDownButton()) { }

    public void AddItem(BarItem item)
    {
      var dropDown = ((ToolStripDropDownButton)Link).DropDown;
      dropDown.ImageList = Link.Owner == null ? null : Link.Owner.ImageList;
      dropDown.Items.Add(item.Link);
    }
  }
}
