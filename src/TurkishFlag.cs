/*
 * Draws the flag once on a 1200 by 800 canvas and caches it. On a red field, a white disc of
 * radius 200 is overlapped by a red disc of radius 160 set 50 units to the right, which leaves a
 * crescent. A white star path is filled with the nonzero rule, so its centre is solid too. The
 * drawing and the image are frozen so the single cached instance can be shared.
 */
namespace NorbeNor;

public static class TurkishFlag
{
    private static ImageSource _image;

    public static ImageSource Image => _image ??= Build();

    private static ImageSource Build()
    {
        var red = new SolidColorBrush(Color.FromRgb(0xE3, 0x0A, 0x17));
        var white = Brushes.White;

        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(red, null, new RectangleGeometry(new Rect(0, 0, 1200, 800))));
        group.Children.Add(new GeometryDrawing(white, null, new EllipseGeometry(new Point(425, 400), 200, 200)));
        group.Children.Add(new GeometryDrawing(red, null, new EllipseGeometry(new Point(475, 400), 160, 160)));
        group.Children.Add(new GeometryDrawing(white, null,
            Geometry.Parse("F1 M583.334,400 L764.235,458.779 L652.431,304.894 L652.431,495.106 L764.235,341.221 Z")));

        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
