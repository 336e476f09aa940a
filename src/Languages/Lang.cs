/*
 * Interface texts looked up by key. The program speaks Turkish; an unknown key returns the key
 * itself, so a missing text shows up on screen instead of breaking the caller.
 */
namespace NorbeNor.Languages;

// Arayüz metinleri
public static class Lang
{
    static readonly Dictionary<string, string> Texts = new()
    {
        ["TextRotateTip"] = "Döndürmek için sürükleyin",
    };

    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
