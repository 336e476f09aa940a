/*
 * Lets an object be set up inside an expression: With runs the action on the object and returns it,
 * as the menus in MainWindow chain it after an initializer.
 */
namespace NorbeNor;

public static class WithExtensions
{
    public static T With<T>(this T x, Action<T> a)
    {
        a(x);
        return x;
    }
}
