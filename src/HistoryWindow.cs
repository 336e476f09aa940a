/*
 * The history window: Storage.History, newest first, as title and address. Opening an entry (double
 * click or Enter) hands its address to open; the clear button calls clear, which asks what to
 * delete, and the list is read again when Storage reports the change.
 */
using System.Windows.Input;

namespace NorbeNor;

// Geçmiş penceresi
public class HistoryWindow : Window
{
    readonly ListBox _list = new() { BorderThickness = new Thickness(0) };

    public HistoryWindow(Action<string> open, Action clear)
    {
        Title = "Geçmiş";
        Width = 640;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        void OpenSelected() { if (_list.SelectedItem is ListBoxItem { Tag: string url }) open(url); }
        _list.MouseDoubleClick += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) => { if (e.Key == Key.Enter) OpenSelected(); };

        var clearButton = new Button { Content = "Geçmişi sil...", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
        clearButton.Click += (_, _) => clear();
        var root = new DockPanel();
        DockPanel.SetDock(clearButton, Dock.Bottom);
        root.Children.Add(clearButton);
        root.Children.Add(_list);
        Content = root;
        Action refresh = () => Dispatcher.BeginInvoke(new Action(Fill));
        Storage.Changed += refresh;
        Closed += (_, _) => Storage.Changed -= refresh;
        Fill();
    }

    void Fill()
    {
        _list.Items.Clear();
        foreach (var v in Storage.History.ToList())
        {
            var item = new StackPanel { Margin = new Thickness(4, 3, 4, 3) };
            item.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(v.Title) ? v.Url : v.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            item.Children.Add(new TextBlock { Text = $"{v.Time:g}  {v.Url}", Opacity = .7, TextTrimming = TextTrimming.CharacterEllipsis });
            _list.Items.Add(new ListBoxItem { Content = item, Tag = v.Url, ToolTip = v.Url });
        }
        if (_list.Items.Count == 0) _list.Items.Add(new ListBoxItem { Content = "(Geçmiş boş)", IsEnabled = false });
    }
}
