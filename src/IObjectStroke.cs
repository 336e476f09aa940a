/*
 * Declares two hit tests for a drawn object: one against a geometry area and one against a single
 * point.
 */
namespace NorbeNor;

public interface IObjectStroke
{
    bool Touches(Geometry area);
    bool ContainsPoint(Point p);
}
