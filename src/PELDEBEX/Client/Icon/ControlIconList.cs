/*
 * Builds one shared image list on first use and returns it on every later call, with a slot for
 * each index constant, so panels and toolbars can name icons by number.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PELDEBEX.Client.Icon
{
  /// <summary>The icons the program names, by index; each is a blank placeholder.</summary>
  public static class ControlIconList
  {
    public const int Opportunity = 0;
    public const int Sales = 1;
    public const int Lead = 2;
    public const int AnyLevel = 3;
    public const int AnyLevelOrNonSys = 4;
    public const int Self = 5;
    public const int AllUsers = 6;

    private static ImageList s_imageList;

    public static ImageList ImageList
    {
      get
      {
        if (s_imageList == null)
        {
          s_imageList = new ImageList();
          // Adds one blank 16×16 bitmap for each constant from Opportunity (0) to AllUsers (6),
          // seven in all; a constant added after AllUsers also needs this loop bound moved.
          for (int index = Opportunity; index <= AllUsers; index++)
            s_imageList.Images.Add(new Bitmap(16, 16));
        }
        return s_imageList;
      }
    }
  }
}
