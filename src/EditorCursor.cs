/*
 * Builds a small draggable marker: a Thumb whose template is created in code as a Grid holding a
 * named Canvas. The constructor then places a downward-pointing triangle in that canvas, recolours
 * it on hover and shows a horizontal resize pointer over it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Solrivik;

public class EditorCursor : Thumb
{
    public const double ArrowSize = 10;

    private const string CanvasName = "contentCanvas";

    private Canvas contentCanvas;
    private Polygon contentPolygon;

    #region Initializations

    public EditorCursor()
    {
        Template = CreateControlTemplate();
        // The template has to be applied before FindName, because the named Canvas exists only
        // after the visual tree has been built from the template.
        ApplyTemplate();

        contentCanvas = (Canvas)Template.FindName(CanvasName, this);

        contentCanvas.Width = ArrowSize;
        contentCanvas.Height = ArrowSize;

        contentPolygon = new Polygon
        {
            Stroke = Brushes.Gray,
            Fill = Brushes.Blue,
        };

        // The points (0,0), (10,0) and (5,10) make a triangle with a flat top edge and its tip at
        // the bottom centre.
        contentPolygon.Points.Add(new System.Windows.Point(0, 0));
        contentPolygon.Points.Add(new System.Windows.Point(ArrowSize, 0));
        contentPolygon.Points.Add(new System.Windows.Point(ArrowSize / 2, ArrowSize));

        Canvas.SetTop(contentPolygon, 0);
        Canvas.SetLeft(contentPolygon, 0);

        contentCanvas.Children.Add(contentPolygon);

        contentPolygon.MouseEnter += (s, e) => contentPolygon.Fill = Brushes.SlateGray;
        contentPolygon.MouseLeave += (s, e) => contentPolygon.Fill = Brushes.Blue;

        Width = ArrowSize;
        Height = ArrowSize;
        Cursor = Cursors.SizeWE;
    }

    private static ControlTemplate CreateControlTemplate()
    {
        // キャンバスを作成
        var canvas = new FrameworkElementFactory(typeof(Canvas), CanvasName);

        // グリッドを作成
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.AppendChild(canvas);

        // コントロールのテンプレートを作成
        var template = new ControlTemplate();
        template.VisualTree = grid;

        return template;
    }

    #endregion
}
