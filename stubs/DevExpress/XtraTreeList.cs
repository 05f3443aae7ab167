// Stand-in for the DevExpress tree list (not the real library): only the members the program
// calls, on a Windows Forms DataGridView bound to a DataTable. Rows are shown flat, one per record.
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList
{
  public class TreeList : UserControl
  {
    private readonly DataGridView grid = new DataGridView
    {
      Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false,
      AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
      BackgroundColor = SystemColors.Window
    };
    private DataView view;

    public TreeList()
    {
      Columns = new TreeListColumnCollection();
      Controls.Add(grid);
      grid.CurrentCellChanged += (s, e) => OnFocusedNodeChanged();
      grid.DragOver += (s, e) => OnDragOver(e);
      grid.DragDrop += (s, e) => OnDragDrop(e);
    }

    public event System.EventHandler FocusedNodeChanged;

    public TreeListColumnCollection Columns { get; private set; }

    public override bool AllowDrop
    {
      get { return grid.AllowDrop; }
      set { grid.AllowDrop = value; }
    }

    /// <summary>Binds the table: one column per table column, one row per table row.</summary>
    public DataTable DataSource
    {
      get { return view == null ? null : view.Table; }
      set
      {
        grid.Columns.Clear();
        Columns.Clear();
        view = new DataView(value);
        foreach (DataColumn dataColumn in value.Columns)
        {
          DataGridViewColumn gridColumn = dataColumn.DataType == typeof(Image)
            ? new DataGridViewImageColumn { ImageLayout = DataGridViewImageCellLayout.Normal }
            : (DataGridViewColumn)new DataGridViewTextBoxColumn();
          gridColumn.Name = gridColumn.DataPropertyName = gridColumn.HeaderText = dataColumn.ColumnName;
          grid.Columns.Add(gridColumn);
          Columns.Add(new TreeListColumn(this, gridColumn));
        }
        grid.DataSource = view;
      }
    }

    public TreeListNode FocusedNode
    {
      get { return NodeOf(grid.CurrentRow); }
    }

    public IEnumerable<TreeListNode> Selection
    {
      get { return grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(NodeOf).Where(n => n != null).ToList(); }
    }

    /// <summary>The node under a point given in screen coordinates, or null.</summary>
    public TreeListNode GetNodeAt(Point screenPoint)
    {
      Point client = grid.PointToClient(screenPoint);
      int row = grid.HitTest(client.X, client.Y).RowIndex;
      return row < 0 ? null : NodeOf(grid.Rows[row]);
    }

    internal void Sort(string sort) { view.Sort = sort; }

    protected virtual void OnFocusedNodeChanged()
    {
      if (FocusedNodeChanged != null) FocusedNodeChanged(this, System.EventArgs.Empty);
    }

    private static TreeListNode NodeOf(DataGridViewRow row)
    {
      var item = row == null ? null : row.DataBoundItem as DataRowView;
      // Each call wraps the row in a new TreeListNode, so two lookups of the same row give
      // different objects; in DevExpress a node is a lasting object of the tree.
      return item == null ? null : new TreeListNode(item.Row);
    }
  }
}

namespace DevExpress.XtraTreeList.Nodes
{
  public class TreeListNode
  {
    private readonly DataRow row;

    public TreeListNode(DataRow row) { this.row = row; }

    public object GetValue(string fieldName) { return row[fieldName]; }
  }
}

namespace DevExpress.XtraTreeList.Columns
{
  public class TreeListColumnCollection : List<TreeListColumn>
  {
    public TreeListColumn this[string fieldName]
    {
      get { return this.First(c => c.FieldName == fieldName); }
    }
  }

  public class TreeListColumn
  {
    private readonly TreeList owner;
    private SortOrder sortOrder;

    public TreeListColumn(TreeList owner, DataGridViewColumn column)
    {
      this.owner = owner;
      GridColumn = column;
      Format = new FormatInfo(column);
      OptionsColumn = new OptionsColumn(column);
    }

    public DataGridViewColumn GridColumn { get; private set; }
    public string FieldName { get { return GridColumn.DataPropertyName; } }
    public FormatInfo Format { get; private set; }
    public OptionsColumn OptionsColumn { get; private set; }
    /// <summary>
    /// Only stored here: the grid keeps drawing the cells itself, unlike DevExpress, where this
    /// editor shows the cells.
    /// </summary>
    public RepositoryItemPictureEdit ColumnEdit { get; set; }

    public string Caption
    {
      get { return GridColumn.HeaderText; }
      set { GridColumn.HeaderText = value; }
    }

    public int Width
    {
      get { return GridColumn.Width; }
      set { GridColumn.Width = value; }
    }

    public bool Visible
    {
      get { return GridColumn.Visible; }
      set { GridColumn.Visible = value; }
    }

    public SortOrder SortOrder
    {
      get { return sortOrder; }
      set
      {
        sortOrder = value;
        owner.Sort(value == SortOrder.None ? "" : "[" + FieldName + "]" + (value == SortOrder.Descending ? " DESC" : " ASC"));
      }
    }
  }

  public class OptionsColumn
  {
    private readonly DataGridViewColumn column;

    public OptionsColumn(DataGridViewColumn column) { this.column = column; }

    /// <summary>
    /// In this stub these six options are only stored and change nothing on the grid, unlike
    /// DevExpress, where they take effect on the column.
    /// </summary>
    public bool AllowEdit { get; set; }
    public bool AllowFocus { get; set; }
    public bool AllowMove { get; set; }
    public bool AllowMoveToCustomizationForm { get; set; }
    public bool FixedWidth { get; set; }
    public bool ShowInCustomizationForm { get; set; }

    public bool AllowSize
    {
      get { return column.Resizable != DataGridViewTriState.False; }
      set { column.Resizable = value ? DataGridViewTriState.True : DataGridViewTriState.False; }
    }

    public bool AllowSort
    {
      get { return column.SortMode != DataGridViewColumnSortMode.NotSortable; }
      set { column.SortMode = value ? DataGridViewColumnSortMode.Automatic : DataGridViewColumnSortMode.NotSortable; }
    }

    public bool ReadOnly
    {
      get { return column.ReadOnly; }
      set { column.ReadOnly = value; }
    }
  }
}
