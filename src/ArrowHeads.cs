/*
 * Both enums set explicit values, 0–1 and 0–3, so stored numbers do not shift if members are
 * reordered.
 */
namespace NorbeNor;

public enum ArrowHeadKind
{
    Dolu = 0,
    Acik = 1,
}

public enum ArrowHeads
{
    Sonda = 0,
    Basta = 1,
    IkiUcta = 2,
    Yok = 3,
}
