/*
 * Provides a settings window for one panel's display options: title, title bar, labels, border,
 * colour preset, and icon-size and opacity levels. Each change is written straight into the data
 * object shared with the panel, and the panel is then asked to redraw. The constructor fills the
 * controls from that data while _loading is set, so the change handlers that run during setup
 * write nothing back. Level buttons are rebuilt after each level change so that the highlight
 * follows the stored value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BBoundry.Models;

namespace BBoundry.Views;

public partial class BBoundrySettingsDialog : Window
{
    private readonly BBoundryWindow _fence;
    private readonly BBoundryData _data;
    /// <summary>
    /// While true, the text and check-box handlers return at once, so filling controls from data
    /// does not echo back into the data or trigger redraws.
    /// </summary>
    private bool _loading = true;
    private bool _closing;

    /// <summary>
    /// Key is passed to BBoundryWindow.ColorPreset to get the colour string; Label is the text
    /// shown on the swatch button.
    /// </summary>
    private static readonly (string Key, string Label)[] Swatches =
    {
        ("dark", "다크"), ("blue", "블루"), ("green", "그린"), ("purple", "퍼플"),
        ("gray", "그레이"), ("red", "레드"), ("teal", "틸"), ("indigo", "인디고")
    };

    public BBoundrySettingsDialog(BBoundryWindow fence)
    {
        _fence = fence;
        // The same object the panel holds, so every assignment below changes the panel's data
        // directly rather than a copy kept by the dialog.
        _data = fence.Data;
        InitializeComponent();

        TitleBox.Text = _data.Title;
        ShowTitleCheck.IsChecked = _data.ShowTitleBar;
        ShowLabelsCheck.IsChecked = _data.ShowLabels;
        ShowBorderCheck.IsChecked = _data.ShowBorder;

        BuildSwatches();
        BuildLevelButtons();
        // Cleared only after every control has been populated from the data.
        _loading = false;

        // Every change is applied to the panel at once, so closing on focus loss has nothing left
        // to commit. A window that is already closing deactivates too, and must not be closed again.
        Closing += (_, _) => _closing = true;
        Deactivated += (_, _) => { if (!_closing) Close(); };
    }

    private void BuildLevelButtons()
    {
        IconLevels.Children.Clear();
        OpacityLevels.Children.Clear();
        // Stored values need not match a table entry exactly, so the highlighted button is the
        // nearest level.
        int iconSel = NearestLevel(BBoundryWindow.IconLevelPx, _data.IconSize);
        int opSel = NearestLevel(BBoundryWindow.OpacityLevelVal, _data.Opacity);
        // Level numbers run from 1, matching the 1-based result of NearestLevel.
        for (int lvl = 1; lvl <= 5; lvl++)
        {
            IconLevels.Children.Add(MakeLevelButton(lvl, lvl == iconSel, IconLevel_Click));
            OpacityLevels.Children.Add(MakeLevelButton(lvl, lvl == opSel, OpacityLevel_Click));
        }
    }

    /// <summary>
    /// Scans every entry and returns the 1-based position of the closest; ties keep the earlier
    /// entry because the comparison is strict. Example: table {12, 16, 24}, value 20 gives diffs 8,
    /// 4, 4 and returns 2. An empty table returns 1.
    /// </summary>
    private static int NearestLevel(IReadOnlyList<double> table, double value)
    {
        int best = 1;
        double bestDiff = double.MaxValue;
        for (int i = 0; i < table.Count; i++)
        {
            double diff = Math.Abs(table[i] - value);
            if (diff < bestDiff) { bestDiff = diff; best = i + 1; }
        }
        return best;
    }

    /// <summary>
    /// Copies the int table into doubles and reuses the double overload.
    /// </summary>
    private static int NearestLevel(IReadOnlyList<int> table, double value)
    {
        var doubles = new List<double>();
        foreach (int v in table) doubles.Add(v);
        return NearestLevel(doubles, value);
    }

    private static System.Windows.Controls.Button MakeLevelButton(int lvl, bool active, RoutedEventHandler onClick)
    {
        // Tag carries the level number that the click handlers read back; the active level is bold
        // on a blue background.
        var btn = new System.Windows.Controls.Button
        {
            Width = 38,
            Height = 30,
            Margin = new Thickness(0, 0, 6, 0),
            Content = lvl.ToString(),
            Tag = lvl,
            FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
            Foreground = System.Windows.Media.Brushes.White,
            Background = new System.Windows.Media.SolidColorBrush(active
                ? System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0xD1)
                : System.Windows.Media.Color.FromRgb(0x33, 0x3B, 0x44)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF))
        };
        btn.Click += onClick;
        return btn;
    }

    private void IconLevel_Click(object sender, RoutedEventArgs e)
    {
        // Only a button whose Tag holds an int passes; lvl is the 1-based level.
        if (_loading || sender is not System.Windows.Controls.Button { Tag: int lvl }) return;
        _fence.SetIconLevel(lvl);
        // Buttons are not updated in place, so the row is rebuilt to move the highlight.
        BuildLevelButtons();
    }

    private void OpacityLevel_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not System.Windows.Controls.Button { Tag: int lvl }) return;
        _fence.SetOpacityLevel(lvl);
        BuildLevelButtons();
    }

    private void BuildSwatches()
    {
        foreach (var (key, label) in Swatches)
        {
            // ColorPreset's string is parsed by ColorConverter; a string it cannot parse throws
            // here.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(BBoundryWindow.ColorPreset(key));
            var btn = new System.Windows.Controls.Button
            {
                Width = 64, Height = 30, Margin = new Thickness(0, 0, 6, 6),
                Content = label, Tag = key,
                Foreground = System.Windows.Media.Brushes.White,
                Background = new System.Windows.Media.SolidColorBrush(color),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF))
            };
            btn.Click += Swatch_Click;
            SwatchPanel.Children.Add(btn);
        }
    }

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { Tag: string key })
        {
            _data.Color = BBoundryWindow.ColorPreset(key);
            _fence.RefreshAll();
        }
    }

    private void TitleBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_loading) return;
        _data.Title = TitleBox.Text;
        _fence.RefreshAll();
    }

    private void ShowTitleCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // IsChecked is nullable; comparing with true turns null into false.
        _data.ShowTitleBar = ShowTitleCheck.IsChecked == true;
        _fence.RefreshAll();
    }

    private void ShowLabelsCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _data.ShowLabels = ShowLabelsCheck.IsChecked == true;
        _fence.RefreshAll();
    }

    private void ShowBorderCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _data.ShowBorder = ShowBorderCheck.IsChecked == true;
        _fence.RefreshAll();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Resets the data and mirrors the check boxes under the flag; the title is left unchanged.
        _loading = true;
        _data.Color = BBoundryWindow.ColorPreset("dark");
        _data.Opacity = 0.9;
        _data.IconSize = 16;
        _data.ShowTitleBar = true;
        _data.ShowLabels = true;
        _data.ShowBorder = false;
        ShowTitleCheck.IsChecked = true;
        ShowLabelsCheck.IsChecked = true;
        ShowBorderCheck.IsChecked = false;
        _loading = false;
        // Rebuilding moves the level highlights to the reset opacity and icon size before the
        // single redraw.
        BuildLevelButtons();
        _fence.RefreshAll();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
