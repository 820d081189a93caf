/*
 * Builds a static look-alike of a spreadsheet application window from WPF panels, borders and text
 * blocks, all assembled in the constructor. The constructor first generates a seeded budget table,
 * stored as a dictionary of cells keyed by row and column. It then stacks seven rows: title bar,
 * menu tabs, ribbon, formula bar, sheet grid, sheet tabs and status bar. The sheet grid renders
 * the dictionary, and the status bar shows the grand total that the budget step hands back through
 * a field, so the budget must be built before the status bar. Every colour comes from a shared
 * frozen brush.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

/// <summary>A fake spreadsheet drawn over the window when the boss key is
/// pressed: a believable budget workbook built from plain panels and text.</summary>
public sealed class BossKeyOverlay : Grid
{
    /// <summary>
    /// Exposed publicly, and it matches the workbook name that appears in the title bar text.
    /// </summary>
    public const string FakeTitle = "Q3 Budget Forecast.xlsx - Excel";

    /// <summary>
    /// Each brush is frozen once and shared by every instance; a frozen brush is immutable, so
    /// sharing one across many elements cannot let a change to it show up elsewhere.
    /// </summary>
    private static readonly Brush Green = Frozen(33, 115, 70);
    private static readonly Brush DarkGreen = Frozen(26, 92, 56);
    private static readonly Brush Chrome = Frozen(243, 243, 243);
    private static readonly Brush ChromeText = Frozen(68, 68, 68);
    private static readonly Brush GridLine = Frozen(225, 225, 225);
    private static readonly Brush HeaderLine = Frozen(198, 198, 198);
    private static readonly Brush CellText = Frozen(34, 34, 34);
    private static readonly Brush Negative = Frozen(192, 0, 0);
    private static readonly Brush HeaderFill = Frozen(221, 235, 247);
    private static readonly Brush LightText = Frozen(221, 238, 228);
    private static readonly FontFamily UiFont = new("Segoe UI");
    private static readonly FontFamily CellFont = new("Calibri");

    /// <summary>
    /// Pixel widths of sheet columns A through N, one entry per column. The count also sets how
    /// many column letters are drawn, and letters come from 'A' plus the index, so more than 26
    /// entries would run past Z.
    /// </summary>
    private static readonly double[] ColumnWidths = { 190, 96, 96, 96, 104, 104, 96, 90, 72, 72, 72, 72, 72, 72 };
    /// <summary>
    /// Count of numbered rows drawn under the letter header; the lowest budget row BuildBudget
    /// fills is row 22, well inside it.
    /// </summary>
    private const int SheetRows = 48;

    /// <summary>
    /// Row 18 is the row BuildBudget computes for Total (5 + 12 departments + 1), and column index
    /// 4 is the Q3 Total column, so the highlighted cell holds the grand total.
    /// </summary>
    private const int ActiveRow = 18, ActiveColumn = 4; // E18, Sum(B18:D18)

    /// <summary>
    /// Grand Q3 total from BuildBudget, kept in a field so BuildStatusBar can read it after the
    /// sheet is built.
    /// </summary>
    private readonly long _activeValue;

    public BossKeyOverlay()
    {
        Background = Brushes.White;
        Focusable = true;
        Cursor = Cursors.Arrow;
        ClipToBounds = true;

        // BuildBudget has to run before BuildStatusBar below, because it assigns _activeValue,
        // which the status bar reads.
        var budget = BuildBudget(out _activeValue);

        // Only the sheet row is star-sized, so the chrome rows keep their fixed heights (210 px
        // together) and the sheet takes whatever space a resize leaves.
        RowDefinitions.Add(new() { Height = new(32) });  // title bar
        RowDefinitions.Add(new() { Height = new(30) });  // tabs
        RowDefinitions.Add(new() { Height = new(66) });  // ribbon
        RowDefinitions.Add(new() { Height = new(30) });  // formula bar
        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); // sheet
        RowDefinitions.Add(new() { Height = new(28) });  // sheet tabs
        RowDefinitions.Add(new() { Height = new(24) });  // status bar

        // Title bar
        Place(BuildTitleBar(), 0);
        Place(BuildTabs(), 1);
        Place(BuildRibbon(), 2);
        Place(BuildFormulaBar(), 3);

        // The sheet grid has fixed column and row sizes and is aligned top-left, so this clipping
        // border crops it to its star row instead of letting it draw over the sheet tabs and
        // status bar.
        var sheet = new Border { ClipToBounds = true, Child = BuildSheet(budget) };
        Place(sheet, 4);

        Place(BuildSheetTabs(), 5);
        Place(BuildStatusBar(), 6);
    }

    /// <summary>
    /// Sets the Grid.Row attached property, then adds the element as a child of this overlay.
    /// </summary>
    private void Place(UIElement element, int row)
    {
        SetRow(element, row);
        Children.Add(element);
    }

    private static UIElement BuildTitleBar()
    {
        // A DockPanel gives its last child the leftover width, so the left-docked group keeps its
        // natural width and the search box centres in the remaining space.
        var bar = new DockPanel { Background = Green };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(12, 0, 0, 0) };
        left.Children.Add(Label("AutoSave", foreground: Brushes.White));
        // A pill outline with a small round knob held against its left edge, imitating a toggle
        // switch.
        left.Children.Add(new Border
        {
            Width = 30, Height = 14, CornerRadius = new(7), BorderBrush = Brushes.White,
            BorderThickness = new(1), Margin = new(6, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Border { Width = 8, Height = 8, CornerRadius = new(4), Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new(2, 0, 0, 0) }
        });
        left.Children.Add(Label("Q3 Budget Forecast.xlsx  ·  Saved", foreground: Brushes.White));
        DockPanel.SetDock(left, Dock.Left);
        bar.Children.Add(left);
        bar.Children.Add(new Border
        {
            Background = DarkGreen, CornerRadius = new(4), Width = 320, Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Label("   Search", foreground: LightText)
        });
        return bar;
    }

    private static UIElement BuildTabs()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = Chrome };
        row.Children.Add(new Border { Background = Green, Padding = new(14, 0, 14, 0),
            Child = Label("File", size: 13, foreground: Brushes.White) });
        // Only "Home" gets the 3-pixel green underline, green text and semibold weight; the others
        // get a zero-width border.
        foreach (var tab in new[] { "Home", "Insert", "Page Layout", "Formulas", "Data", "Review", "View", "Help" })
        {
            bool current = tab == "Home";
            row.Children.Add(new Border
            {
                Padding = new(12, 0, 12, 0),
                BorderBrush = Green, BorderThickness = new(0, 0, 0, current ? 3 : 0),
                Child = Label(tab, size: 13, foreground: current ? Green : ChromeText, bold: current)
            });
        }
        return row;
    }

    private static UIElement BuildRibbon()
    {
        var ribbon = new StackPanel { Orientation = Orientation.Horizontal, Background = Chrome };
        // Each tuple holds a ribbon group's upper control line, its lower control line and the
        // caption shown beneath them.
        foreach (var (top, bottom, group) in new[]
        {
            ("Paste ▾", "Cut  ·  Copy  ·  Format Painter", "Clipboard"),
            ("Calibri          ▾   11 ▾", "B    I    U ▾    A ▾", "Font"),
            ("≡   ≡   ≡      Wrap Text", "Merge & Center ▾", "Alignment"),
            ("Currency            ▾", "$ ▾    %    ,    .0   .00", "Number"),
            ("Conditional Formatting ▾", "Format as Table ▾   Cell Styles ▾", "Styles"),
            ("Insert ▾   Delete ▾", "Format ▾", "Cells"),
            ("Σ AutoSum ▾    Sort & Filter ▾", "Fill ▾    Clear ▾    Find & Select ▾", "Editing")
        })
        {
            var group_panel = new StackPanel { Margin = new(12, 5, 12, 2) };
            group_panel.Children.Add(Label(top, foreground: CellText));
            var second = Label(bottom, foreground: CellText);
            second.Margin = new(0, 3, 0, 0);
            group_panel.Children.Add(second);
            var caption = Label(group, size: 11);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.Margin = new(0, 5, 0, 0);
            group_panel.Children.Add(caption);
            ribbon.Children.Add(group_panel);
            // A thin divider follows every group, including the last one.
            ribbon.Children.Add(new Border { Width = 1, Background = HeaderLine, Margin = new(0, 8, 0, 8) });
        }
        return ribbon;
    }

    private static UIElement BuildFormulaBar()
    {
        var bar = new DockPanel { Background = Brushes.White };
        var name = new Border { Width = 90, BorderBrush = HeaderLine, BorderThickness = new(0, 0, 1, 1) };
        // 'A' + 4 is 'E', so with row 18 the name box reads "  E18"; the leading spaces only
        // indent the text.
        name.Child = Label($"  {(char)('A' + ActiveColumn)}{ActiveRow}", foreground: CellText);
        DockPanel.SetDock(name, Dock.Left);
        bar.Children.Add(name);
        var fx = new Border { BorderBrush = HeaderLine, BorderThickness = new(0, 0, 1, 1), Padding = new(14, 0, 14, 0) };
        fx.Child = Label("✕    ✓    fx");
        DockPanel.SetDock(fx, Dock.Left);
        bar.Children.Add(fx);
        // Added last with no dock setting, so it fills the width left after the name box and fx
        // box.
        bar.Children.Add(new Border
        {
            BorderBrush = HeaderLine, BorderThickness = new(0, 0, 0, 1), Padding = new(8, 0, 0, 0),
            Child = Label("=SUM(E5:E16)", size: 13, foreground: CellText)
        });
        return bar;
    }

    private static UIElement BuildSheetTabs()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = Chrome };
        row.Children.Add(new Border { Padding = new(12, 0, 16, 0), Child = Label("◀   ▶", size: 11) });
        foreach (var tab in new[] { "Summary", "Q3 Detail", "Assumptions" })
        {
            // "Q3 Detail" is drawn as the selected sheet, with a white background and a green
            // bottom bar; the other tabs get a grey right divider.
            bool current = tab == "Q3 Detail";
            row.Children.Add(new Border
            {
                Background = current ? Brushes.White : Chrome,
                BorderBrush = current ? Green : HeaderLine,
                BorderThickness = current ? new(0, 0, 0, 3) : new(0, 0, 1, 0),
                Padding = new(16, 0, 16, 0),
                Child = Label(tab, foreground: current ? Green : ChromeText, bold: current)
            });
        }
        row.Children.Add(new Border { Padding = new(12, 0, 12, 0), Child = Label("+", size: 15) });
        return row;
    }

    private UIElement BuildStatusBar()
    {
        var bar = new DockPanel { Background = Chrome };
        // Money(_activeValue) puts the same grand total that cell E18 shows into the status bar,
        // followed by fixed view and zoom glyphs.
        var sum = Label("Sum: " + Money(_activeValue) + "            ▦   ▤   ▥       ────────●────────   100%");
        sum.Margin = new(0, 0, 14, 0);
        // Docked right and added before "Ready", which, as the last child, fills the rest of the
        // bar from the left.
        DockPanel.SetDock(sum, Dock.Right);
        bar.Children.Add(sum);
        var ready = Label("Ready");
        ready.Margin = new(12, 0, 0, 0);
        bar.Children.Add(ready);
        return bar;
    }

    /// <summary>
    /// Renders the cell map in three passes: backgrounds and gridlines for every cell, then text
    /// for cells that have it, then the active-cell frame. Later children draw on top, so this
    /// order keeps text above fills and the frame above both. Dictionary column 0 is sheet column A
    /// and sits in grid column 1, because grid column 0 holds the row numbers.
    /// </summary>
    private static Grid BuildSheet(Dictionary<(int Row, int Col), Cell> cells)
    {
        var sheet = new Grid { Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        sheet.ColumnDefinitions.Add(new() { Width = new(44) });
        foreach (var width in ColumnWidths) sheet.ColumnDefinitions.Add(new() { Width = new(width) });
        // The <= bound yields 49 row definitions: the letter header plus rows 1 to 48, so sheet
        // row r lands in grid row r.
        for (int r = 0; r <= SheetRows; r++) sheet.RowDefinitions.Add(new() { Height = new(r == 0 ? 22 : 21) });

        Add(sheet, 0, 0, HeaderCell(""));
        for (int c = 0; c < ColumnWidths.Length; c++) Add(sheet, 0, c + 1, HeaderCell(((char)('A' + c)).ToString()));

        for (int r = 1; r <= SheetRows; r++)
        {
            Add(sheet, r, 0, HeaderCell(r.ToString(CultureInfo.InvariantCulture)));
            for (int c = 0; c < ColumnWidths.Length; c++)
            {
                // A missing key leaves cell null, so Fill is null and that border has no
                // background.
                cells.TryGetValue((r, c), out var cell);
                Add(sheet, r, c + 1, new Border
                {
                    BorderBrush = GridLine, BorderThickness = new(0, 0, 1, 1), Background = cell?.Fill
                });
            }
        }

        // Text goes in a separate pass from the borders so that a spanned cell can stretch across
        // neighbouring cells whose gridlines were already drawn.
        foreach (var ((row, col), cell) in cells)
        {
            if (cell.Text.Length == 0) continue;
            var text = new TextBlock
            {
                Text = cell.Text,
                FontFamily = CellFont,
                FontSize = cell.Size,
                FontWeight = cell.Bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = cell.Foreground ?? CellText,
                HorizontalAlignment = cell.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(5, 0, 5, 0)
            };
            // Span lets the title, subtitle and note lines run across 5 or 6 columns instead of
            // being cut off at column A's 190 px.
            SetColumnSpan(text, cell.Span);
            Add(sheet, row, col + 1, text);
        }

        // The cell the cursor rests on (Excel shows the active cell like this).
        Add(sheet, ActiveRow, ActiveColumn + 1, new Border
        {
            BorderBrush = Green, BorderThickness = new(2), Margin = new(-1, -1, 0, 0)
        });

        return sheet;
    }

    /// <summary>A plausible Q3 cost-center detail. The numbers are deterministic
    /// so the same sheet is shown every time.</summary>
    private static Dictionary<(int Row, int Col), Cell> BuildBudget(out long activeValue)
    {
        // Layout: title rows 1 and 2, header row 4, departments in rows 5 to 16, row 17 blank,
        // totals in row 18, and notes in rows 20 to 22.
        var cells = new Dictionary<(int, int), Cell>
        {
            [(1, 0)] = new("Q3 Budget Forecast — FY2026", false, true, null, null, 20, 5),
            [(2, 0)] = new("Cost center 4410 · Operations · All figures USD", false, false, ChromeText, null, 14.5, 5),
        };
        string[] headers = { "Department", "July", "August", "September", "Q3 Total", "Budget", "Variance", "% of Budget" };
        // The condition c > 0 right-aligns every header except Department, matching the numeric
        // columns beneath them.
        for (int c = 0; c < headers.Length; c++)
            cells[(4, c)] = new(headers[c], c > 0, true, null, HeaderFill, 14.5);

        var departments = new[]
        {
            "Facilities", "IT Infrastructure", "Software Licenses", "Telecom", "Travel & Expenses",
            "Training", "Contractors", "Marketing Programs", "Office Supplies", "Insurance",
            "Legal & Compliance", "Equipment Leases"
        };
        // Every Next and NextDouble call takes the following value in the seeded sequence, so
        // adding or reordering calls would change every later number on the sheet.
        var random = new System.Random(4410);
        var monthly = new long[3];
        long total = 0, budgetTotal = 0;
        for (int i = 0; i < departments.Length; i++)
        {
            int row = 5 + i;
            // Next's upper bound is exclusive, so the thousands run from 4 to 59 and the baseline
            // lands between 4,000 and 59,999.
            long baseline = random.Next(4, 60) * 1000L + random.Next(0, 1000);
            long rowTotal = 0;
            cells[(row, 0)] = new(departments[i]);
            for (int m = 0; m < 3; m++)
            {
                // Each month is the baseline scaled by a factor in [0.85, 1.15); for example, a
                // baseline of 20,000 gives 17,000 up to just under 23,000, truncated to whole
                // dollars by the cast.
                long value = (long)(baseline * (0.85 + random.NextDouble() * 0.30));
                monthly[m] += value;
                rowTotal += value;
                cells[(row, 1 + m)] = new(Money(value), true);
            }
            // The budget is the row's Q3 total times a factor in [0.92, 1.08), rounded to the
            // nearest hundred; for example, 61,234 × 1.0 gives 612.34 hundreds, which rounds to
            // 612, or 61,200. Math.Round's default sends exact halves to the even neighbour.
            long rowBudget = (long)System.Math.Round(rowTotal * (0.92 + random.NextDouble() * 0.16) / 100) * 100;
            AddTotals(cells, row, rowTotal, rowBudget, bold: false);
            total += rowTotal;
            budgetTotal += rowBudget;
        }

        // The extra +1 leaves row 17 empty between the last department (row 16) and the totals,
        // which land on row 18, the same as ActiveRow.
        int totalRow = 5 + departments.Length + 1;
        cells[(totalRow, 0)] = new("Total", false, true);
        // Month totals come from the running sums, so the Total row always agrees with the
        // department rows above it.
        for (int m = 0; m < 3; m++) cells[(totalRow, 1 + m)] = new(Money(monthly[m]), true, true);
        AddTotals(cells, totalRow, total, budgetTotal, bold: true);

        cells[(totalRow + 2, 0)] = new("Notes", false, true);
        cells[(totalRow + 3, 0)] = new("Travel freeze extended through the end of the quarter per the CFO memo.", false, false, ChromeText, null, 14.5, 6);
        cells[(totalRow + 4, 0)] = new("Reforecast is due to Finance by the 15th. Any variance over 5% needs a comment.", false, false, ChromeText, null, 14.5, 6);

        activeValue = total;
        return cells;
    }

    private static void AddTotals(
        Dictionary<(int, int), Cell> cells, int row, long total, long budget, bool bold)
    {
        // Variance is budget minus actual, so overspending is negative; for example, a total of
        // 52,000 against a budget of 50,000 gives -2,000, shown in red as "($2,000)".
        long variance = budget - total;
        cells[(row, 4)] = new(Money(total), true, bold);
        cells[(row, 5)] = new(Money(budget), true, bold);
        cells[(row, 6)] = new(variance < 0 ? "(" + Money(-variance) + ")" : Money(variance), true, bold,
            variance < 0 ? Negative : null);
        // Actual as a percentage of budget to one decimal place, for example 52,000 / 50,000 gives
        // "104.0%"; the invariant culture keeps a dot as the decimal separator.
        cells[(row, 7)] = new((total * 100.0 / budget).ToString("0.0", CultureInfo.InvariantCulture) + "%", true, bold);
    }

    private static void Add(Grid grid, int row, int column, UIElement element)
    {
        SetRow(element, row);
        SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Grey cell used for the column letters, the row numbers and the blank corner where the two
    /// headers meet.
    /// </summary>
    private static Border HeaderCell(string text) => new()
    {
        Background = Chrome, BorderBrush = HeaderLine, BorderThickness = new(0, 0, 1, 1),
        Child = new TextBlock
        {
            Text = text, FontFamily = UiFont, FontSize = 12, Foreground = ChromeText,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>
    /// A null foreground falls back to ChromeText, and bold here means SemiBold, lighter than the
    /// Bold used for sheet cells.
    /// </summary>
    private static TextBlock Label(
        string text, double size = 12, Brush foreground = null, bool bold = false)
        => new()
        {
            Text = text, FontFamily = UiFont, FontSize = size, Foreground = foreground ?? ChromeText,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// Whole dollars with thousands separators, for example 1234567 becomes "$1,234,567"; the
    /// invariant culture keeps the comma grouping whatever the user's locale.
    /// </summary>
    private static string Money(long amount) => amount.ToString("$#,##0", CultureInfo.InvariantCulture);

    private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, which is what lets the static fields above be shared
        // by every element that uses them.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The defaults describe a plain, left-aligned, 14.5-point cell one column wide; a null
    /// Foreground falls back to CellText in BuildSheet, and a null Fill leaves the background
    /// empty.
    /// </summary>
    private sealed record Cell(
        string Text, bool Right = false, bool Bold = false, Brush Foreground = null,
        Brush Fill = null, double Size = 14.5, int Span = 1);
}
