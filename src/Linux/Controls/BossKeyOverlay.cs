using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TERMinator.Linux.Controls;

/// <summary>
/// A fake spreadsheet window drawn over playback. It has a title bar with the budget file's
/// caption, a ribbon, a formula bar and a sheet of budget figures. It also has sheet tabs and a
/// status bar that shows the sheet's total. Everything is built from coloured shapes, a grid and
/// text rather than images, and the figures are computed from seeded data, so every rendering is
/// identical.
/// </summary>
public sealed class BossKeyOverlay : Grid
{
    /// <summary>The title the overlay presents.</summary>
    public const string FakeTitle = "Q3 Budget Forecast.xlsx - Excel";

    /// <summary>Number of sheet rows drawn below the column headers.</summary>
    private const int SheetRows = 48;

    /// <summary>The row the cell cursor is parked on.</summary>
    private const int ActiveRow = 18;
    /// <summary>
    /// Column index 4 holds "Q3 Total". Together with ActiveRow it must point at the cell that the
    /// formula bar's =SUM(E5:E16) and the status bar's sum describe. Changing the number of
    /// departments moves that cell.
    /// </summary>
    private const int ActiveColumn = 4;    // E

    /// <summary>The sheet's Q3 total, shown as the status bar's sum.</summary>
    private readonly long _activeValue;

    public BossKeyOverlay()
    {
        Background = White;
        // Focusable, so the overlay can take keyboard focus while it covers playback.
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Arrow);
        // A thumbnail behind the overlay must not be able to see around its edges.
        ClipToBounds = true;

        // This must run before BuildStatusBar, because that method reads _activeValue.
        var cells = BuildBudget(out _activeValue);

        RowDefinitions.Add(new RowDefinition(32, GridUnitType.Pixel));   // title
        RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));   // tabs
        RowDefinitions.Add(new RowDefinition(66, GridUnitType.Pixel));   // ribbon
        RowDefinitions.Add(new RowDefinition(30, GridUnitType.Pixel));   // formula bar
        RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));     // sheet
        RowDefinitions.Add(new RowDefinition(28, GridUnitType.Pixel));   // sheet tabs
        RowDefinitions.Add(new RowDefinition(24, GridUnitType.Pixel));   // status bar

        Place(BuildTitleBar(), 0);
        Place(BuildTabs(), 1);
        Place(BuildRibbon(), 2);
        Place(BuildFormulaBar(), 3);
        Place(new Avalonia.Controls.Border { ClipToBounds = true, Child = BuildSheet(cells) }, 4);
        Place(BuildSheetTabs(), 5);
        Place(BuildStatusBar(), 6);
    }

    private void Place(Control element, int row)
    {
        Grid.SetRow(element, row);
        Children.Add(element);
    }

    /// <summary>The title bar: the AutoSave switch in the off position, the budget file's name and
    /// the search box.</summary>
    private static Control BuildTitleBar()
    {
        var bar = new DockPanel { Background = Green };

        var caption = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
        caption.Children.Add(Label("AutoSave", foreground: White));
        // The handle sits at the left edge, so the switch reads as off.
        caption.Children.Add(new Avalonia.Controls.Border          // the switch, handle at rest
        {
            Width = 30,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            BorderBrush = White,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Avalonia.Controls.Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = White,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0)
            }
        });
        caption.Children.Add(Label("Q3 Budget Forecast.xlsx  ·  Saved", foreground: White));

        DockPanel.SetDock(caption, Dock.Left);
        bar.Children.Add(caption);

        var search = new Avalonia.Controls.Border
        {
            Background = DarkGreen,
            CornerRadius = new CornerRadius(4),
            Width = 320,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Label("   Search", foreground: LightText)
        };
        // As the last child of the DockPanel, the search box fills the remaining space and is
        // centred within it.
        bar.Children.Add(search);

        return bar;
    }

    private static Control BuildTabs()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Background = Chrome };
        strip.Children.Add(new Avalonia.Controls.Border
        {
            Background = Green,
            Padding = new Thickness(14, 0, 14, 0),
            Child = Label("File", size: 13, foreground: White)
        });
        foreach (var tab in new[] { "Home", "Insert", "Page Layout", "Formulas", "Data", "Review", "View", "Help" })
        {
            // Only the Home tab is shown as selected, matching the Home ribbon built below.
            var active = tab == "Home";
            strip.Children.Add(new Avalonia.Controls.Border
            {
                Padding = new Thickness(12, 0, 12, 0),
                BorderBrush = Green,
                BorderThickness = new Thickness(0, 0, 0, active ? 3 : 0),
                Child = Label(tab, size: 13, foreground: active ? Green : ChromeText, bold: active)
            });
        }
        return strip;
    }

    /// <summary>The Home ribbon as groups of two rows of buttons above a small centred caption,
    /// each group followed by a thin rule.</summary>
    private static Control BuildRibbon()
    {
        var ribbon = new StackPanel { Orientation = Orientation.Horizontal, Background = Chrome };
        var groups = new[]
        {
            ("Paste ▾", "Cut  ·  Copy  ·  Format Painter", "Clipboard"),
            ("Calibri          ▾   11 ▾", "B    I    U ▾    A ▾", "Font"),
            ("≡   ≡   ≡      Wrap Text", "Merge & Center ▾", "Alignment"),
            ("Currency            ▾", "$ ▾    %    ,    .0   .00", "Number"),
            ("Conditional Formatting ▾", "Format as Table ▾   Cell Styles ▾", "Styles"),
            ("Insert ▾   Delete ▾", "Format ▾", "Cells"),
            ("Σ AutoSum ▾    Sort & Filter ▾", "Fill ▾    Clear ▾    Find & Select ▾", "Editing")
        };
        foreach (var (top, bottom, caption) in groups)
        {
            var group = new StackPanel { Margin = new Thickness(12, 5, 12, 2) };
            group.Children.Add(Label(top, foreground: CellText));
            group.Children.Add(Label(bottom, foreground: CellText, margin: new Thickness(0, 3, 0, 0)));
            group.Children.Add(Label(caption, size: 11, horizontal: HorizontalAlignment.Center, margin: new Thickness(0, 5, 0, 0)));
            ribbon.Children.Add(group);
            // A thin vertical rule follows every group, including the last one.
            ribbon.Children.Add(new Avalonia.Controls.Border
            {
                Width = 1,
                Background = HeaderLine,
                Margin = new Thickness(0, 8, 0, 8)
            });
        }
        return ribbon;
    }

    private static Control BuildFormulaBar()
    {
        var bar = new DockPanel { Background = White };
        var name = new Avalonia.Controls.Border
        {
            Width = 90,
            BorderBrush = HeaderLine,
            BorderThickness = new Thickness(0, 0, 1, 1),
            Child = Label($"  {(char)(65 + ActiveColumn)}{ActiveRow}", foreground: CellText)
        };
        DockPanel.SetDock(name, Dock.Left);
        bar.Children.Add(name);

        var buttons = new Avalonia.Controls.Border
        {
            BorderBrush = HeaderLine,
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(14, 0, 14, 0),
            Child = Label("✕    ✓    fx", foreground: ChromeText)
        };
        DockPanel.SetDock(buttons, Dock.Left);
        bar.Children.Add(buttons);

        bar.Children.Add(new Avalonia.Controls.Border
        {
            BorderBrush = HeaderLine,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 0, 0, 0),
            Child = Label("=SUM(E5:E16)", size: 13, foreground: CellText)
        });
        return bar;
    }

    /// <summary>The sheet tab strip beneath the grid: scroll arrows, three sheet tabs and the add
    /// button. The active tab is white with a green rule at its foot.</summary>
    private static Control BuildSheetTabs()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Background = Chrome };
        strip.Children.Add(new Avalonia.Controls.Border
        {
            Padding = new Thickness(12, 0, 16, 0),
            Child = Label("◀   ▶", size: 11)
        });
        foreach (var (sheet, active) in new[] { ("Summary", false), ("Q3 Detail", true), ("Assumptions", false) })
        {
            strip.Children.Add(new Avalonia.Controls.Border
            {
                Background = active ? White : Chrome,
                BorderBrush = active ? Green : HeaderLine,
                BorderThickness = active ? new Thickness(0, 0, 0, 3) : new Thickness(0, 0, 1, 0),
                Padding = new Thickness(16, 0, 16, 0),
                Child = Label(sheet, foreground: active ? Green : ChromeText, bold: active)
            });
        }
        strip.Children.Add(new Avalonia.Controls.Border
        {
            Padding = new Thickness(12, 0, 12, 0),
            Child = Label("+", size: 15)
        });
        return strip;
    }

    /// <summary>
    /// The status bar: "Ready" on the left, and on the right the sum readout, the view buttons and
    /// the zoom slider with "100%" beside it.
    /// </summary>
    private Control BuildStatusBar()
    {
        var bar = new DockPanel { Background = Chrome };

        // The sum is the same total written into the total row's Q3 Total cell, so the status bar
        // and the grid always agree.
        var readout = Label("Sum: " + Money(_activeValue) + "            ▦   ▤   ▥       ────────●────────   100%", size: 12, margin: new Thickness(0, 0, 14, 0));
        // Docking right before the "Ready" label is added lets the label take the remaining space
        // on the left.
        DockPanel.SetDock(readout, Dock.Right);
        bar.Children.Add(readout);

        bar.Children.Add(Label("Ready", size: 12, margin: new Thickness(12, 0, 0, 0)));
        return bar;
    }

    /// <summary>
    /// The sheet itself: a row header column, one column per entry in <see cref="ColumnWidths"/>
    /// and <see cref="SheetRows"/> rows, with the cell cursor drawn on the active cell.
    /// </summary>
    private static Grid BuildSheet(Dictionary<(int Row, int Column), Cell> cells)
    {
        // Top and left alignment keep the sheet at its fixed pixel size, anchored to the corner.
        // The clipping border around it cuts off whatever does not fit.
        var sheet = new Grid { Background = White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        sheet.ColumnDefinitions.Add(new ColumnDefinition(44, GridUnitType.Pixel));
        foreach (var width in ColumnWidths)
            sheet.ColumnDefinitions.Add(new ColumnDefinition(width, GridUnitType.Pixel));
        // Index 0 is the column-letter header row, so the loop runs through SheetRows inclusive to
        // give 48 data rows numbered 1 to 48.
        for (var row = 0; row <= SheetRows; row++)
            sheet.RowDefinitions.Add(new RowDefinition(row == 0 ? 22 : 21, GridUnitType.Pixel));

        Add(sheet, 0, 0, HeaderCell(string.Empty));
        // There are 14 widths, so the headers run from A to N and the single-letter rule never
        // goes past Z.
        for (var column = 0; column < ColumnWidths.Length; column++)
            Add(sheet, 0, column + 1, HeaderCell(((char)(65 + column)).ToString()));

        for (var row = 1; row <= SheetRows; row++)
        {
            Add(sheet, row, 0, HeaderCell(row.ToString(CultureInfo.InvariantCulture)));
            for (var column = 0; column < ColumnWidths.Length; column++)
            {
                // Every cell gets a border, whether or not it holds data, so the gridlines cover
                // the whole sheet. Only mapped cells can carry a fill, such as the header row.
                var placed = cells.TryGetValue((row, column), out var c);
                Add(sheet, row, column + 1, new Avalonia.Controls.Border
                {
                    BorderBrush = GridLine,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Background = placed ? c?.Fill : null
                });
            }
        }

        // Data column c sits in grid column c + 1, because grid column 0 holds the row numbers.
        // Text is added after the cell borders so it draws above their fills.
        foreach (var ((row, column), c) in cells)
        {
            // Text with a span of more than one overflows into empty neighbouring columns. This
            // works only because those neighbours hold no text of their own.
            if (c.Text.Length == 0) continue;
            var tb = new TextBlock
            {
                Text = c.Text,
                FontSize = c.Size,
                FontWeight = c.Bold ? FontWeight.Bold : FontWeight.Normal,
                Foreground = c.Foreground ?? CellText,
                HorizontalAlignment = c.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0)
            };
            // Titles and notes run across several columns.
            Grid.SetColumnSpan(tb, c.Span);
            Add(sheet, row, column + 1, tb);
        }

        // Active cell outline.
        Add(sheet, ActiveRow, ActiveColumn + 1, new Avalonia.Controls.Border
        {
            BorderBrush = Green,
            BorderThickness = new Thickness(2),
            Margin = new Thickness(-1, -1, 0, 0)
        });

        return sheet;
    }

    /// <summary>The reference data: one department per row, summed across three months against a
    /// budget. The derived columns are computed rather than typed, so the grid foots to its total
    /// line and the status bar shows the same total.</summary>
    private static Dictionary<(int Row, int Column), Cell> BuildBudget(out long activeValue)
    {
        var grid = new Dictionary<(int, int), Cell>
        {
            // Sheet rows are numbered from 1, like the row headers, so row 0 is never used for
            // data.
            [(1, 0)] = new("Q3 Budget Forecast — FY2026", Bold: true, Size: 20, Span: 5),
            [(2, 0)] = new("Cost center 4410 · Operations · All figures USD", Size: 14.5, Span: 5, Foreground: ChromeText)
        };

        var headers = new[] { "Department", "July", "August", "September", "Q3 Total", "Budget", "Variance", "% of Budget" };
        for (var c = 0; c < headers.Length; c++)
            grid[(4, c)] = new(headers[c], Right: c != 0, Bold: true, Size: 14.5, Fill: HeaderFill);

        var departments = new[]
        {
            "Facilities", "IT Infrastructure", "Software Licenses", "Telecom", "Travel & Expenses", "Training", "Contractors",
            "Marketing Programs", "Office Supplies", "Insurance", "Legal & Compliance", "Equipment Leases"
        };

        // The fixed seed makes every rendering show the same figures. Every Next and NextDouble
        // call draws from one shared sequence, so adding, removing or reordering a call changes
        // every figure that comes after it.
        var random = new Random(4410);
        var monthTotals = new long[3];
        long total = 0, budget = 0;
        for (var i = 0; i < departments.Length; i++)
        {
            var row = 5 + i;
            // Base monthly amount between 4,000 and 59,999 dollars. Both Next calls exclude their
            // upper bound.
            var monthly = random.Next(4, 60) * 1_000L + random.Next(0, 1_000);
            long rowTotal = 0;
            grid[(row, 0)] = new(departments[i], Size: 14.5);
            for (var m = 0; m < 3; m++)
            {
                // Each month is the department's base figure scaled by a factor from 0.85 to 1.15
                // and truncated to whole dollars. For example, a base of 20,500 with a factor of
                // 1.1 gives 22,550.
                var value = (long)(monthly * (0.85 + random.NextDouble() * 0.3));
                monthTotals[m] += value;
                // The same loop feeds the column totals, the row total and the grand total, so the
                // total row always equals the sum of the cells shown above it.
                rowTotal += value;
                grid[(row, 1 + m)] = new(Money(value), Right: true, Size: 14.5);
            }
            // The budget is the Q3 total scaled by 0.92 to 1.08 and rounded to the nearest
            // hundred. For example, 30,000 × 0.95 = 28,500. The smallest possible row total is 3 ×
            // 3,400 = 10,200, so a budget can never be zero and the percentage column never
            // divides by zero.
            var rowBudget = (long)Math.Round(rowTotal * (0.92 + random.NextDouble() * 0.16) / 100.0) * 100;
            AddTotals(grid, row, rowTotal, rowBudget, bold: false);
            total += rowTotal;
            budget += rowBudget;
        }

        // The total row sits one blank row below the last department. With 12 departments that is
        // row 18, which is ActiveRow, so the cell cursor lands on the Q3 total.
        var totalRow = 5 + departments.Length + 1;
        grid[(totalRow, 0)] = new("Total", Bold: true, Size: 14.5);
        for (var m = 0; m < 3; m++)
            grid[(totalRow, 1 + m)] = new(Money(monthTotals[m]), Right: true, Bold: true, Size: 14.5);
        AddTotals(grid, totalRow, total, budget, bold: true);

        grid[(totalRow + 2, 0)] = new("Notes", Bold: true, Size: 14.5);
        grid[(totalRow + 3, 0)] = new("Travel freeze extended through the end of the quarter per the CFO memo.", Size: 14.5, Span: 6, Foreground: ChromeText);
        grid[(totalRow + 4, 0)] = new("Reforecast is due to Finance by the 15th. Any variance over 5% needs a comment.", Size: 14.5, Span: 6, Foreground: ChromeText);

        activeValue = total;
        return grid;
    }

    private static void AddTotals(Dictionary<(int, int), Cell> cells, int row, long total, long budget, bool bold)
    {
        // A positive variance means the department is under budget. Money would format a negative
        // amount with a leading minus, so the amount is negated and wrapped in parentheses to keep
        // the accounting style.
        var variance = budget - total;
        cells[(row, 4)] = new(Money(total), Right: true, Bold: bold, Size: 14.5);
        cells[(row, 5)] = new(Money(budget), Right: true, Bold: bold, Size: 14.5);
        cells[(row, 6)] = new(variance < 0 ? "(" + Money(-variance) + ")" : Money(variance),
            Right: true, Bold: bold, Size: 14.5, Foreground: variance < 0 ? Negative : null);
        // Q3 total as a percentage of budget with one decimal, for example 28,500 against 30,000
        // gives "95.0%". Invariant culture keeps the decimal point regardless of the system
        // locale.
        cells[(row, 7)] = new((total * 100.0 / budget).ToString("0.0", CultureInfo.InvariantCulture) + "%",
            Right: true, Bold: bold, Size: 14.5);
    }

    private static void Add(Grid grid, int row, int column, Control element)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>A column letter or row number header: grey chrome with a hairline to its right
    /// and below.</summary>
    private static Avalonia.Controls.Border HeaderCell(string text) => new()
    {
        Background = Chrome,
        BorderBrush = HeaderLine,
        BorderThickness = new Thickness(0, 0, 1, 1),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = ChromeText,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>Plain chrome text, vertically centred in its row, in the chrome text colour unless
    /// another is given.</summary>
    private static TextBlock Label(string text, double size = 12, IBrush foreground = null, bool bold = false,
        HorizontalAlignment horizontal = HorizontalAlignment.Stretch, Thickness? margin = null) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = foreground ?? ChromeText,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = horizontal,
            Margin = margin ?? new Thickness(0)
        };

    /// <summary>A money cell: a leading dollar sign, comma grouping, rounded to whole dollars.</summary>
    private static string Money(long amount) => amount.ToString("$#,##0", CultureInfo.InvariantCulture);

    private static IBrush Solid(byte r, byte g, byte b) => new ImmutableSolidColorBrush(Color.FromRgb(r, g, b));

    private static readonly IBrush White = new ImmutableSolidColorBrush(Colors.White);
    private static readonly IBrush Green = Solid(33, 115, 70);
    private static readonly IBrush DarkGreen = Solid(26, 92, 56);
    private static readonly IBrush Chrome = Solid(243, 243, 243);
    private static readonly IBrush ChromeText = Solid(68, 68, 68);
    private static readonly IBrush GridLine = Solid(225, 225, 225);
    private static readonly IBrush HeaderLine = Solid(198, 198, 198);
    private static readonly IBrush CellText = Solid(34, 34, 34);
    private static readonly IBrush Negative = Solid(192, 0, 0);
    private static readonly IBrush HeaderFill = Solid(221, 235, 247);
    private static readonly IBrush LightText = Solid(221, 238, 228);

    /// <summary>The sheet's column widths, column A first.</summary>
    private static readonly double[] ColumnWidths = [190, 96, 96, 96, 104, 104, 96, 90, 72, 72, 72, 72, 72, 72];

    /// <summary>
    /// Span is the number of sheet columns the text covers. Size is in device-independent pixels.
    /// </summary>
    private sealed record Cell(
        string Text,
        bool Right = false,
        bool Bold = false,
        IBrush Foreground = null,
        IBrush Fill = null,
        double Size = 14.5,
        int Span = 1);
}
