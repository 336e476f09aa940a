/*
 * Declares LineStyle with three members, numbered 0 to 2 by declaration order.
 */
namespace NorbeNor;

public enum LineStyle
{
    Duz,
    Kesikli,
    Noktali,
}
