/*
 * Maps a date to a national day's name when the date is that day or the day before it. The table
 * is checked in order, and null is returned when nothing matches. For example, 28 October returns
 * the 29 October entry because the following day matches.
 */
namespace NorbeNor;

// Ulusal bayramlar; bayramın arifesi de bayram sayılır.
public static class NationalDays
{
    public static string For(DateTime day)
    {
        foreach (var (m, d, name) in Days)
        {
            if (day.Month == m && day.Day == d) return name;
            // ertesi gün bayramsa bugün arifedir
            var next = day.AddDays(1);
            if (next.Month == m && next.Day == d) return name;
        }
        return null;
    }

    public static string Today() => For(DateTime.Today);

    private static readonly (int, int, string)[] Days =
    {
        (4, 23,  "23 Nisan Ulusal Egemenlik ve Çocuk Bayramı"),
        (5, 19,  "19 Mayıs Atatürk'ü Anma, Gençlik ve Spor Bayramı"),
        (7, 15,  "15 Temmuz Demokrasi ve Millî Birlik Günü"),
        (8, 30,  "30 Ağustos Zafer Bayramı"),
        (10, 29, "29 Ekim Cumhuriyet Bayramı"),
    };
}
