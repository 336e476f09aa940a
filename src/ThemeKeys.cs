/*
 * Names the resource keys that Program.ApplyDefaultColors and ThemeManager.Apply fill with
 * brushes, so the windows look them up without retyping the strings. Toolbar and TabActive share
 * one brush, and so do ToolbarText and TabText.
 */
namespace NorbeNor;

// Tema renklerinin program kaynaklarındaki anahtarları.
public static class ThemeKeys
{
    public const string Window = "T.Window";
    public const string Menu = "T.Menu";
    public const string MenuText = "T.MenuText";
    public const string Toolbar = "T.Toolbar";
    public const string ToolbarText = "T.ToolbarText";
    public const string TabActive = "T.TabActive";
    public const string TabInactive = "T.TabInactive";
    public const string TabText = "T.TabText";
    public const string TabInactiveText = "T.TabInactiveText";
    public const string ProgramButton = "T.ProgramButton";
    public const string ProgramButtonText = "T.ProgramButtonText";
    public const string SiteButton = "T.SiteButton";
    public const string SiteButtonText = "T.SiteButtonText";
    public const string Address = "T.Address";
    public const string AddressText = "T.AddressText";
    public const string Border = "T.Border";
    public const string ClearButton = "T.ClearButton";
    public const string ClearButtonText = "T.ClearButtonText";
}
