/*
 * ShapeKind numbers its 13 members 0 to 12 by order, with only the first set explicitly. PenTool
 * gives each of its eight members an explicit value from 0 to 7.
 */
namespace NorbeNor;

public enum ShapeKind
{
    Cizgi       = 0,
    NoktaliCizgi,
    Ok,
    Daire,
    Cember,
    Ucgen,
    Dikdortgen,
    Besgen,
    Altigen,
    Yedigen,
    Sekizgen,
    Dokuzgen,
    Ongen
}

public enum PenTool
{
    Kalem   = 0,
    Marker  = 1,
    Silgi   = 2,
    Sekil   = 3,
    Ok      = 4,
    Metin   = 5,
    Sec     = 6,
    Kaydir  = 7,
}
