using System.Windows;
using System.Windows.Media;

namespace ChartPackage
{
  /// <summary>
  /// Holds all flux dots as one DrawingGroup, so thousands of points render as a single element and
  /// can be panned with one transform.
  /// </summary>
  public class FluxEnsemble : FrameworkElement
  {
    #region static_members
    /// <summary>
    /// Ellipse with its colorIndex
    /// </summary>
    public struct FluxPoint
    {
      public System.Windows.Media.EllipseGeometry ellipseGeometry;
      public int colorIndex;
    }
    #endregion

    System.Windows.Media.DrawingGroup _drawingGroup;
    private TranslateTransform _tt = new TranslateTransform(0.0, 0.0);

    /// <summary>
    /// Constructor of Flux Ensemble
    /// </summary>
    /// <param name="fluxEllipses">Bunch of flux ellipses</param>
    public FluxEnsemble(FluxPoint[] fluxEllipses)
    {
      _drawingGroup = new DrawingGroup();
      for (int i = 0; i < fluxEllipses.Length; i++)
      {
        EllipseGeometry ellipseGeometry = fluxEllipses[i].ellipseGeometry;
        Brush brush = Brushes.Black;
        switch (fluxEllipses[i].colorIndex)
        {
          case 0:
            brush = Brushes.Blue;
            break;
          case 1:
            brush = Brushes.MidnightBlue;
            break;
          case 2:
            brush = Brushes.LimeGreen;
            break;
          case 3:
            brush = Brushes.Green;
            break;
          case 4:
            brush = Brushes.Orange;
            break;
          case 5:
            brush = Brushes.Red;
            break;
          case 6:
            brush = Brushes.Black;
            break;
          default:
            break;
        }
        // Freezing is valid here because only predefined Brushes are used, and those are already
        // frozen.
        brush.Freeze();
        GeometryDrawing geomEllipsesDrawing = new GeometryDrawing(brush, null, ellipseGeometry);
        _drawingGroup.Children.Add(geomEllipsesDrawing);
      }
      // The shared TranslateTransform lets translateFluxes move every dot during a drag without
      // rebuilding the geometry.
      _drawingGroup.Transform = _tt;
    }
    /// <summary>
    /// Translate the flux ensemble of coordinate x and y.
    /// </summary>
    /// <param name="x">Translation distance in x</param>
    /// <param name="y">Translation in y</param>
    public void translateFluxes(double x, double y)
    {
      _tt.X = x;
      _tt.Y = y;
    }

    /// <summary>
    /// Main rendering procedure
    /// </summary>
    /// <param name="drawingContext">Context in which rendering is done</param>
    protected override void OnRender(DrawingContext drawingContext)
    {
      base.OnRender(drawingContext);
      drawingContext.DrawDrawing(_drawingGroup);
    }
  }
}
