// Stand-in for the phone's screen and touch: shows the page on the screen as text and passes on
// taps, button presses, typing, switches, the slider, plot drags, the menu and the back button,
// the way the Forms renderers hand them to the app, and saves a plot as drawn. Every member runs
// its work on the main loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FormsPlatform;
using HivePlots;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using AutoLabel = MivaRa.Controls.AutoLabel;
using EntryCell = MivaRa.Controls.EntryCell;
using LabeledCell = MivaRa.Controls.LabeledCell;

namespace PhoneHost
{
    /// <summary>A row a tap reaches: a cell of a TableView or ListView, numbered from 1 as Show prints it.</summary>
    public sealed class Row
    {
        public int Number { get; internal set; }
        public Cell Cell { get; internal set; }
        public string Text { get; internal set; }

        internal TableView Table;
        internal ListView List;
        internal int Section;
        internal int Index;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen as text: the menu, the page title, its content (each table section title,
        /// each numbered row, buttons as [text]), then any waiting alert and the open camera.
        /// </summary>
        public static string Show() => Platform.Invoke(() => new Walker().Page().Text);

        /// <summary>The numbered rows of the current page, as Show prints them.</summary>
        public static IReadOnlyList<Row> Rows() => Platform.Invoke(() => new Walker().Page().Rows);

        /// <summary>The names of the entries on the current page (an entry cell's label, else the entry's placeholder or name).</summary>
        public static IReadOnlyList<string> EntryNames() => Platform.Invoke(() => Entries().Select(e => e.Name).ToList());

        /// <summary>Taps row N of a list or table.</summary>
        public static void Tap(int number) => Platform.Invoke(() =>
        {
            var row = RowAt(number);
            if (!row.Cell.IsEnabled)
                throw new InvalidOperationException($"Row {number} is disabled.");
            if (row.List != null)
                row.List.NotifyRowTapped(row.Index, row.Cell);
            else
                ((ITableViewController)row.Table).Model.RowSelected(row.Section, row.Index);
        });

        /// <summary>Answers the waiting alert with this button, or else clicks the page's button with this text.</summary>
        public static void Press(string text)
        {
            var alerts = Platform.Alerts;
            if (alerts.Any(alert => alert.Answer(text)))
                return;
            if (alerts.Count > 0)
                throw new InvalidOperationException($"An alert waits for an answer: {alerts[0]}");

            Platform.Invoke(() =>
            {
                var buttons = Platform.Descendants(Platform.CurrentPage).OfType<Button>()
                    .Where(b => IsShown(b) && string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase)).ToList();
                if (buttons.Count == 0)
                    throw new InvalidOperationException($"There is no button [{text}].");
                var button = buttons.FirstOrDefault(b => b.IsEnabled)
                    ?? throw new InvalidOperationException($"The button [{text}] is disabled.");
                ((IButtonController)button).SendClicked();
            });
        }

        /// <summary>Types the value into the named entry and completes it, as the keyboard's done key does.</summary>
        public static void Enter(string name, string value) => Platform.Invoke(() =>
        {
            var entry = Entries().FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)).Entry
                ?? throw new InvalidOperationException($"There is no entry '{name}'.");
            if (!entry.IsEnabled)
                throw new InvalidOperationException($"The entry '{name}' is disabled.");
            entry.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            entry.Text = value;
            ((IEntryController)entry).SendCompleted();
            entry.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        });

        /// <summary>Toggles the switch cell with this text.</summary>
        public static void Switch(string text) => Platform.Invoke(() =>
        {
            var cell = Platform.Descendants(Platform.CurrentPage).OfType<SwitchCell>()
                .FirstOrDefault(c => string.Equals(c.Text, text, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"There is no switch '{text}'.");
            if (!cell.IsEnabled)
                throw new InvalidOperationException($"The switch '{text}' is disabled.");
            cell.On = !cell.On;
        });

        /// <summary>Moves the page's slider to the value.</summary>
        public static void Slide(double value) => Platform.Invoke(() =>
        {
            var slider = Platform.Descendants(Platform.CurrentPage).OfType<Slider>().FirstOrDefault(IsShown)
                ?? throw new InvalidOperationException("There is no slider.");
            slider.Value = value;
        });

        /// <summary>Picks the Shell's flyout item with this title.</summary>
        public static void Menu(string title) => Platform.Invoke(() =>
        {
            var shell = Application.Current.MainPage as Shell ?? throw new InvalidOperationException("The app shows no menu.");
            var item = shell.Items.FirstOrDefault(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"There is no menu item '{title}'.");
            ((IShellController)shell).OnFlyoutItemSelected(item);
        });

        /// <summary>Drags the plot in row N by the pixels as a finger would; negative goes back to older samples.</summary>
        public static void Drag(int number, double pixels) => Platform.Invoke(() =>
        {
            var scroll = Plot(number).Children.OfType<ScrollView>().Single();
            Platform.Scroll(scroll, scroll.ScrollX + pixels, scroll.ScrollY);
        });

        /// <summary>Writes the plot in row N, as its canvas drew it last, to a PNG file.</summary>
        public static void Save(int number, string file) => Platform.Invoke(() =>
        {
            var image = Plot(number).Children.OfType<SKCanvasView>().Single().LastImage
                ?? throw new InvalidOperationException($"The plot in row {number} is not drawn.");
            using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(file, png.ToArray());
        });

        static PlotView Plot(int number) =>
            Platform.Descendants(RowAt(number).Cell).OfType<PlotView>().FirstOrDefault()
                ?? throw new InvalidOperationException($"Row {number} shows no plot.");

        /// <summary>Row N of the current page, as Show numbers it.</summary>
        static Row RowAt(int number)
        {
            var rows = new Walker().Page().Rows;
            if (number < 1 || number > rows.Count)
                throw new InvalidOperationException($"There is no row {number}.");
            return rows[number - 1];
        }

        /// <summary>The phone's back button; false when the app does not handle it (the phone would leave the app).</summary>
        public static bool Back() => Platform.Invoke(() => Application.Current.MainPage.SendBackButtonPressed());

        static List<(string Name, Entry Entry)> Entries()
        {
            var elements = Platform.Descendants(Platform.CurrentPage).ToList();
            var entries = elements.OfType<EntryCell>().Select(c => (c.Label, (Entry)c.Content)).ToList();
            entries.AddRange(elements.OfType<Entry>().Where(e => entries.All(x => x.Item2 != e)).Select(e => (EntryName(e), e)));
            return entries;
        }

        static string EntryName(Entry entry) => entry.Placeholder ?? entry.StyleId;

        static bool IsShown(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
                if (e is VisualElement visual && !visual.IsVisible)
                    return false;
            return true;
        }

        static readonly Dictionary<Color, string> s_colorNames = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(Color) && f.Name != nameof(Color.Default) && f.Name != nameof(Color.Transparent))
            .GroupBy(f => (Color)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        sealed class Walker
        {
            readonly StringBuilder _text = new StringBuilder();

            public readonly List<Row> Rows = new List<Row>();

            public string Text => _text.ToString();

            public Walker Page()
            {
                if (Application.Current?.MainPage is Shell shell)
                    Line(0, (Shell.GetFlyoutBehavior(shell.CurrentItem) == FlyoutBehavior.Locked ? "menu (locked open): " : "menu: ") + string.Join(" | ", shell.Items.Select(i => i == shell.CurrentItem ? $"*{i.Title}*" : i.Title)));
                var page = Platform.CurrentPage;
                if (page != null)
                {
                    Line(0, $"== {(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title)} ==");
                    Walk(page, 0);
                }
                foreach (var alert in Platform.Alerts)
                    Line(0, $"ALERT {alert}");
                if (QrCodeScanner.OpenMessage != null)
                    Line(0, $"CAMERA {QrCodeScanner.OpenMessage} (scan TEXT reads it, scan alone cancels)");
                return this;
            }

            void Walk(Element element, int indent)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                    return;

                switch (element)
                {
                    case TableView table:
                        for (int s = 0; s < table.Root.Count; s++)
                        {
                            var section = table.Root[s];
                            if (!string.IsNullOrEmpty(section.Title))
                                Line(indent, $"-- {section.Title} --");
                            for (int r = 0; r < section.Count; r++)
                                Cell(section[r], indent, new Row { Table = table, Section = s, Index = r });
                        }
                        return;

                    case ListView list:
                        var cells = Platform.Rows(list);
                        for (int i = 0; i < cells.Count; i++)
                            Cell(cells[i], indent, new Row { List = list, Index = i });
                        return;
                }

                var leaf = Leaf(element);
                if (leaf != null)
                {
                    if (leaf.Length > 0)
                        Line(indent, leaf);
                    return;
                }
                foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                    Walk(child, indent);
            }

            /// <summary>One line per row; lists inside it follow, indented.</summary>
            void Cell(Cell cell, int indent, Row row)
            {
                var parts = new List<string>();
                var nested = new List<Element>();
                switch (cell)
                {
                    case EntryCell entry:
                        parts.Add($"{entry.Label}: {EntryText((Entry)entry.Content)}");
                        break;
                    case LabeledCell labeled:
                        parts.Add($"{labeled.Label}:");
                        Collect(labeled.Content, parts, nested);
                        break;
                    case SwitchCell switchCell:
                        parts.Add($"{switchCell.Text}: {(switchCell.On ? "on" : "off")}");
                        break;
                    case TextCell text:
                        parts.Add(string.IsNullOrEmpty(text.Detail) ? text.Text : $"{text.Text}: {text.Detail}");
                        break;
                    case ViewCell view:
                        Collect(view.View, parts, nested);
                        break;
                }

                row.Number = Rows.Count + 1;
                row.Cell = cell;
                row.Text = string.Join("  ", parts.Where(p => !string.IsNullOrEmpty(p))) + (cell.IsEnabled ? "" : " (disabled)")
                    + (row.List?.SelectedItem != null && row.List.SelectedItem == cell.BindingContext ? " (selected)" : "");
                Rows.Add(row);
                Line(indent, $"{row.Number}. {row.Text}");
                foreach (var element in nested)
                    Walk(element, indent + 1);
            }

            static void Collect(Element element, List<string> parts, List<Element> nested)
            {
                if (element == null || element is VisualElement visual && !visual.IsVisible)
                    return;
                if (element is TableView || element is ListView)
                {
                    nested.Add(element);
                    return;
                }
                var leaf = Leaf(element);
                if (leaf != null)
                {
                    parts.Add(leaf);
                    return;
                }
                foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                    Collect(child, parts, nested);
            }

            /// <summary>The text of a view that shows something itself; null for a container.</summary>
            static string Leaf(Element element)
            {
                switch (element)
                {
                    case Label label:
                        // A warning shows in red; a named background colour (a counter channel's state) by its name.
                        var text = label.Text ?? label.FormattedText?.ToString() ?? "";
                        if (label is AutoLabel auto && auto.Warning && text.Length > 0)
                            text += " (!)";
                        if (s_colorNames.TryGetValue(label.BackgroundColor, out var color))
                            text += $" [{color}]";
                        return text;
                    case Button button:
                        return $"[{button.Text}]" + (button.IsEnabled ? "" : " (disabled)");
                    case Entry entry:
                        return $"{EntryName(entry)}: {EntryText(entry)}" + (entry.IsEnabled ? "" : " (disabled)");
                    case Switch toggle:
                        return toggle.IsToggled ? "(on)" : "(off)";
                    case Slider slider:
                        return string.Format(CultureInfo.InvariantCulture, "slider: {0} ({1}..{2})", slider.Value, slider.Minimum, slider.Maximum);
                    case ActivityIndicator activity:
                        return activity.IsRunning ? "(busy)" : "";
                    case PlotView plot:
                        return Plot(plot.Source);
                    case Image _:
                        return "";
                    default:
                        return null;
                }
            }

            static string EntryText(Entry entry)
            {
                if (string.IsNullOrEmpty(entry.Text))
                    return string.IsNullOrEmpty(entry.Placeholder) ? "" : $"({entry.Placeholder})";
                return entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text;
            }

            /// <summary>A plot as its sample count and the last value of each series.</summary>
            static string Plot(IPlotSource source)
            {
                if (!(source is IPlotLinearSource linear) || linear.XMax < linear.XMin)
                    return "(plot: empty)";
                var last = linear.Series.Select(s => s.GetPoints(linear.XMin, linear.XMax)).Select(p => p.Count > 0 ? p[p.Count - 1].Y.ToString(CultureInfo.InvariantCulture) : "-");
                return $"(plot: {linear.XMax - linear.XMin + 1} samples, last {string.Join(" / ", last)})";
            }

            void Line(int indent, string text) => _text.Append(' ', indent * 4).AppendLine(text);
        }
    }
}
