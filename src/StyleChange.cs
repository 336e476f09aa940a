/*
 * Five style change kinds, numbered 0 to 4 in declaration order.
 */
namespace NorbeNor;

public enum StyleChange
{
    Renk,
    Kalinlik,
    Opaklik,
    Dolgu,
    Cerceve,
}
