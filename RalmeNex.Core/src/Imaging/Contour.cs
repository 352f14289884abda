/*
 * A rectangle built on RegionOfInterest that adds width, height, area and a lazily cached center.
 * It also carries sort, row and score values that start unset.
 */
using System.Drawing;
using RalmeNex.Imaging;

namespace RalmeNex.Imaging
{
  [System.Serializable]
  public class Contour : RegionOfInterest
  {
    /// <summary>
    /// Right and bottom are derived from the size: x 10 with width 20 gives right 30.
    /// </summary>
    public Contour(int x, int y, int width, int height)
      : base(string.Empty, x, y, x + width, y + height)
    {
      this.init();
      this.Width = width;
      this.Height = height;
    }

    /// <summary>
    /// Takes top before left, but passes them to the base in left, top order.
    /// </summary>
    public Contour(string name, int top, int left, int right, int bottom)
      : base(name, left, top, right, bottom)
    {
      this.init();
      this.Width = right - left;
      this.Height = bottom - top;
    }

    public string Name
    {
      get { return base.Name; }
      set { base.Name = value; }
    }

    Point _center = Point.Empty;

    public Point Center
    {
      get
      {
        // Computed on first read and cached: for Left 10, Right 30, Top 0, Bottom 20 the center is
        // (20, 10). A center of (0,0) equals Point.Empty, so it is recomputed on every read.
        if (_center == Point.Empty && Right >= Left && Bottom >= Top)
        {
          _center = new Point(
            Left + (Right - Left) / 2
            , Top + (Bottom - Top) / 2);
        }
        return _center;
      }
    }

    public override Rectangle Rectangle
    {
      get { return base.Rectangle; }
      set
      {
        base.Rectangle = value;
        // Clears the cached center so that the next read uses the new bounds.
        _center = Point.Empty;
        this.Width = value.Width;
        this.Height = value.Height;
      }
    }

    public int Area
    {
      get { return this.Width * this.Height; }
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int SortIndex { get; set; }
    public int RowIndex { get; set; }
    public double Score { get; set; }

    private void init()
    {
      // -1 marks that no sort or row position has been assigned yet.
      this.SortIndex = -1;
      this.RowIndex = -1;
    }
  }
}
