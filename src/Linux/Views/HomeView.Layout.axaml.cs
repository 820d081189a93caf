/*
 * Builds the home screen's whole control tree in code rather than from markup. A Viewbox scales a
 * centered grid holding a top card and a side column. The top card has the logo, a scrolling
 * marquee, layered splash images, a history ticker and a hidden history overlay. The side column
 * has the Quick Connect tiles and a five-button shortcut grid, and a screen-effect layer sits over
 * everything. Each named control is kept in a field and registered in one NameScope, which is
 * attached to the view and completed only after the tree is built. Tiles and shortcut buttons get
 * their images, labels, visibility and commands through bindings on property names, so the
 * DataContext must expose those names.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Converters;
using TERMinator.Linux.Effects;

namespace TERMinator.Linux.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// These start as null and are assigned only inside InitializeComponent, so nothing may read
    /// them before it has run.
    /// </summary>
    private Viewbox HomeViewbox = null!;
    private Grid HomeLayoutGrid = null!;
    private Grid HomeTopCard = null!;
    private StackPanel HomeTopPanel = null!;
    private Image HeaderLogo = null!;
    private Canvas MarqueeCanvas = null!;
    private TextBlock MarqueeText = null!;
    private Grid SplashContainer = null!;
    private Image SplashImage = null!;
    private Image StaticBurstImage = null!;
    private Image ScanlineImage = null!;
    private Canvas GlitchCanvas = null!;
    private HistoryTicker FactsTicker = null!;
    private Grid FactsOverlay = null!;
    private Border FactsBackdrop = null!;
    private HomeCard FactsCard = null!;
    private Button FactsClose = null!;
    private ItemsControl FactsList = null!;
    private Grid HomeSideColumn = null!;
    private HomeCard HomeBottomCard = null!;
    private StackPanel HomeBottomPanel = null!;
    private CrtImage QuickConnectImage1 = null!;
    private CrtImage QuickConnectImage2 = null!;
    private CrtImage QuickConnectImage3 = null!;
    private CrtImage QuickConnectImage4 = null!;
    private StackPanel QuickConnectRow2 = null!;
    private HomeCard HomeShortcutsCard = null!;
    private Grid HomeShortcutsPanel = null!;
    private ScreenEffectOverlay PhosphorLayer = null!;

    /// <summary>
    /// Child order matters because a Grid draws later children on top. The static burst, scanline
    /// and glitch layers cover the splash image, FactsOverlay covers the top card, and
    /// PhosphorLayer covers the whole Viewbox. The scope is completed only at the very end, after
    /// every control is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Background = ResourceBrush("BackgroundDarkBrush");

        // Top card: logo, marquee, splash stack and history ticker.
        HeaderLogo = Register(nameScope, new Image
        {
            Name = "HeaderLogo",
            Source = LoadAsset("avares://TERMinator/Assets/header_logo.png"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Stretch = Stretch.Uniform,
            MaxHeight = 80,
            Margin = new Thickness(0, 0, 0, 8)
        });
        RenderOptions.SetBitmapInterpolationMode(HeaderLogo, BitmapInterpolationMode.None);

        MarqueeText = Register(nameScope, new TextBlock
        {
            Name = "MarqueeText",
            FontFamily = new FontFamily("JetBrains Mono, DejaVu Sans Mono, monospace"),
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF66EE66),
            Text = OriginalMarqueeText,
            RenderTransform = new TranslateTransform()
        });
        Canvas.SetTop(MarqueeText, 1);

        MarqueeCanvas = Register(nameScope, new Canvas
        {
            Name = "MarqueeCanvas",
            Height = 18,
            ClipToBounds = true
        });
        MarqueeCanvas.Children.Add(MarqueeText);

        var marqueeBorder = new Border
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 16),
            Child = MarqueeCanvas
        };

        SplashImage = Register(nameScope, new Image
        {
            Name = "SplashImage",
            Source = LoadAsset("avares://TERMinator/Assets/splash_screen.png"),
            Stretch = Stretch.Uniform,
            MaxHeight = 450
        });
        RenderOptions.SetBitmapInterpolationMode(SplashImage, BitmapInterpolationMode.None);

        StaticBurstImage = Register(nameScope, new Image
        {
            Name = "StaticBurstImage",
            IsHitTestVisible = false,
            Stretch = Stretch.Uniform,
            MaxHeight = 450
        });
        RenderOptions.SetBitmapInterpolationMode(StaticBurstImage, BitmapInterpolationMode.None);

        ScanlineImage = Register(nameScope, new Image
        {
            Name = "ScanlineImage",
            IsHitTestVisible = false,
            Stretch = Stretch.Uniform,
            MaxHeight = 450
        });
        RenderOptions.SetBitmapInterpolationMode(ScanlineImage, BitmapInterpolationMode.None);

        GlitchCanvas = Register(nameScope, new Canvas
        {
            Name = "GlitchCanvas",
            IsHitTestVisible = false,
            ClipToBounds = true
        });

        SplashContainer = Register(nameScope, new Grid
        {
            Name = "SplashContainer",
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 16),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent
        });
        SplashContainer.Children.Add(SplashImage);
        SplashContainer.Children.Add(StaticBurstImage);
        SplashContainer.Children.Add(ScanlineImage);
        SplashContainer.Children.Add(GlitchCanvas);

        FactsTicker = Register(nameScope, new HistoryTicker { Name = "FactsTicker" });

        HomeTopPanel = Register(nameScope, new StackPanel
        {
            Name = "HomeTopPanel",
            Width = 600,
            VerticalAlignment = VerticalAlignment.Top
        });
        HomeTopPanel.Children.Add(HeaderLogo);
        HomeTopPanel.Children.Add(marqueeBorder);
        HomeTopPanel.Children.Add(SplashContainer);
        HomeTopPanel.Children.Add(FactsTicker);

        var topCard = new HomeCard
        {
            OutlineColor = Color.FromUInt32(0xFFFF2BD6),
            Content = HomeTopPanel
        };

        // History overlay laid over the top card.
        FactsBackdrop = Register(nameScope, new Border
        {
            Name = "FactsBackdrop",
            CornerRadius = new CornerRadius(10),
            Background = new ImmutableSolidColorBrush(0xB30D0D1A)
        });

        var factsTitle = new TextBlock
        {
            Foreground = ResourceBrush("AccentAmberBrush"),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        DecryptText.SetText(factsTitle, "COMPUTING & BBS HISTORY");

        FactsClose = Register(nameScope, new Button
        {
            Name = "FactsClose",
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M0,0 L9,9 M9,0 L0,9"),
                Stroke = ResourceBrush("AccentGreenBrush"),
                StrokeThickness = 1.5,
                Width = 9,
                Height = 9,
                Stretch = Stretch.None
            }
        });
        ToolTip.SetTip(FactsClose, "Close (Esc)");

        var factsHeader = new Grid { Margin = new Thickness(0, 0, 8, 10) };
        DockPanel.SetDock(factsHeader, Dock.Top);
        factsHeader.Children.Add(factsTitle);
        factsHeader.Children.Add(FactsClose);

        FactsList = Register(nameScope, new ItemsControl { Name = "FactsList" });

        var factsScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 8, 0),
            Content = FactsList
        };

        var factsDock = new DockPanel();
        factsDock.Children.Add(factsHeader);
        factsDock.Children.Add(factsScroller);

        FactsCard = Register(nameScope, new HomeCard
        {
            Name = "FactsCard",
            OutlineColor = Color.FromUInt32(0xFFFFAA00),
            Padding = new Thickness(18, 14, 10, 14),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = factsDock
        });

        FactsOverlay = Register(nameScope, new Grid
        {
            Name = "FactsOverlay",
            IsVisible = false,
            Focusable = true
        });
        FactsOverlay.Children.Add(FactsBackdrop);
        FactsOverlay.Children.Add(FactsCard);

        HomeTopCard = Register(nameScope, new Grid { Name = "HomeTopCard" });
        Grid.SetRow(HomeTopCard, 0);
        Grid.SetColumn(HomeTopCard, 0);
        HomeTopCard.Children.Add(topCard);
        HomeTopCard.Children.Add(FactsOverlay);

        // Quick Connect card: two rows of two tiles, the second row hidden at start.
        var quickConnectTitle = new TextBlock
        {
            Foreground = ResourceBrush("AccentAmberBrush"),
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DecryptText.SetText(quickConnectTitle, "QUICK CONNECT");

        var tile1 = CreateQuickConnectTile(1, nameScope, out QuickConnectImage1);
        var tile2 = CreateQuickConnectTile(2, nameScope, out QuickConnectImage2);
        tile2.Margin = new Thickness(12, 0, 0, 0);
        var quickConnectRow1 = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        quickConnectRow1.Children.Add(tile1);
        quickConnectRow1.Children.Add(tile2);

        var tile3 = CreateQuickConnectTile(3, nameScope, out QuickConnectImage3);
        var tile4 = CreateQuickConnectTile(4, nameScope, out QuickConnectImage4);
        tile4.Margin = new Thickness(12, 0, 0, 0);
        QuickConnectRow2 = Register(nameScope, new StackPanel
        {
            Name = "QuickConnectRow2",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0),
            IsVisible = false
        });
        QuickConnectRow2.Children.Add(tile3);
        QuickConnectRow2.Children.Add(tile4);

        var quickConnectStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        quickConnectStack.Children.Add(quickConnectTitle);
        quickConnectStack.Children.Add(quickConnectRow1);
        quickConnectStack.Children.Add(QuickConnectRow2);

        HomeBottomPanel = Register(nameScope, new StackPanel
        {
            Name = "HomeBottomPanel",
            Width = 600,
            VerticalAlignment = VerticalAlignment.Top
        });
        HomeBottomPanel.Children.Add(quickConnectStack);

        HomeBottomCard = Register(nameScope, new HomeCard
        {
            Name = "HomeBottomCard",
            OutlineColor = Color.FromUInt32(0xFF22E6FF),
            Padding = new Thickness(20, 14, 20, 14),
            Content = HomeBottomPanel
        });
        Grid.SetRow(HomeBottomCard, 0);

        // Shortcut card.
        var shortcutGrid = new UniformGrid
        {
            Columns = 5,
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        shortcutGrid.Children.Add(CreateShortcutButton("OpenPhonebookCommand",
            "M2.5,4.5 H21.5 V19.5 H2.5 Z M8.5,8 A2.5,2.5 0 1 0 8.5,13 A2.5,2.5 0 1 0 8.5,8 M4.5,17 C4.5,14.5 6.3,13.5 8.5,13.5 C10.7,13.5 12.5,14.5 12.5,17 M14.5,9.5 H19 M14.5,13 H19",
            "PHONEBOOK"));
        shortcutGrid.Children.Add(CreateShortcutButton("OpenCrtCommand",
            "M2.5,4 H21.5 V16.5 H2.5 Z M12,16.5 V20.5 M7.5,20.5 H16.5",
            "CRT MODE"));
        shortcutGrid.Children.Add(CreateShortcutButton("ToggleLayoutCommand",
            "M2.5,4 H10.5 V20 H2.5 Z M13.5,4 H21.5 V20 H13.5 Z",
            "LAYOUT"));
        shortcutGrid.Children.Add(CreateShortcutButton("OpenCommandLineCommand",
            "M2.5,4 H21.5 V20 H2.5 Z M6.5,9 L10,12 L6.5,15 M12,15.5 H17.5",
            "COMMAND"));
        shortcutGrid.Children.Add(CreateShortcutButton("OpenSettingsCommand",
            "M12,8 A4,4 0 1 0 12,16 A4,4 0 1 0 12,8 M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9",
            "SETTINGS"));

        HomeShortcutsPanel = Register(nameScope, new Grid
        {
            Name = "HomeShortcutsPanel",
            Width = 600
        });
        HomeShortcutsPanel.Children.Add(shortcutGrid);

        HomeShortcutsCard = Register(nameScope, new HomeCard
        {
            Name = "HomeShortcutsCard",
            Margin = new Thickness(0, 16, 0, 0),
            OutlineColor = Color.FromUInt32(0xFF7B5CFF),
            Padding = new Thickness(20, 14, 20, 14),
            Content = HomeShortcutsPanel
        });
        Grid.SetRow(HomeShortcutsCard, 1);

        HomeSideColumn = Register(nameScope, new Grid
        {
            Name = "HomeSideColumn",
            Margin = new Thickness(0, 16, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            RowDefinitions = new RowDefinitions("*,Auto")
        });
        Grid.SetRow(HomeSideColumn, 1);
        Grid.SetColumn(HomeSideColumn, 0);
        HomeSideColumn.Children.Add(HomeBottomCard);
        HomeSideColumn.Children.Add(HomeShortcutsCard);

        HomeLayoutGrid = Register(nameScope, new Grid
        {
            Name = "HomeLayoutGrid",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(20),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto")
        });
        HomeLayoutGrid.Children.Add(HomeTopCard);
        HomeLayoutGrid.Children.Add(HomeSideColumn);

        HomeViewbox = Register(nameScope, new Viewbox
        {
            Name = "HomeViewbox",
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            Child = HomeLayoutGrid
        });

        PhosphorLayer = Register(nameScope, new ScreenEffectOverlay { Name = "PhosphorLayer" });

        var root = new Grid();
        root.Children.Add(HomeViewbox);
        root.Children.Add(PhosphorLayer);
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one Quick Connect tile: a pick button showing either the chosen image with its label or
    /// an empty prompt, and a Connect button underneath.
    /// </summary>
    private StackPanel CreateQuickConnectTile(int number, INameScope nameScope, out CrtImage image)
    {
        // The name comes from the tile number, so tile 3 becomes "QuickConnectImage3". Each call
        // needs its own number because all names go into the one shared scope.
        image = Register(nameScope, new CrtImage
        {
            Name = $"QuickConnectImage{number}",
            Width = 172,
            Height = 129
        });
        // The image source is the view model's QuickConnect{number}Image value, converted through
        // AvaresImageConverter.
        image.Bind(CrtImage.SourceProperty,
            new Binding($"QuickConnect{number}Image") { Converter = AvaresImageConverter.Instance });

        // The lock overlay is added after the image in the same 172×129 frame, so it is drawn over
        // the picture.
        var lockOverlay = new TargetLockOverlay();
        lockOverlay.Bind(TargetLockOverlay.TargetProperty, new Binding($"QuickConnect{number}Target"));

        var frame = new Grid { Width = 172, Height = 129 };
        frame.Children.Add(image);
        frame.Children.Add(lockOverlay);

        var label = new TextBlock
        {
            Foreground = ResourceBrush("AccentGreenBrush"),
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0)
        };
        label.Bind(DecryptText.TextProperty, new Binding($"QuickConnect{number}Label"));
        DecryptText.SetReplayOnHover(label, true);

        // The filled view and the empty prompt share one cell, and each is shown by its own
        // property. They only alternate cleanly when HasQuickConnectN and HasNoQuickConnectN stay
        // opposite.
        var filled = new StackPanel();
        filled.Bind(IsVisibleProperty, new Binding($"HasQuickConnect{number}"));
        filled.Children.Add(frame);
        filled.Children.Add(label);

        var promptTitle = new TextBlock
        {
            Text = $"Quick Connect {number}",
            Foreground = ResourceBrush("AccentAmberBrush"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center
        };
        var promptHint = new TextBlock
        {
            Text = "Click to choose",
            Foreground = ResourceBrush("TextSecondaryBrush"),
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var addPrompt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        addPrompt.Bind(IsVisibleProperty, new Binding($"HasNoQuickConnect{number}"));
        addPrompt.Children.Add(promptTitle);
        addPrompt.Children.Add(promptHint);

        var tileContent = new Grid { Width = 172, Height = 150 };
        tileContent.Children.Add(filled);
        tileContent.Children.Add(addPrompt);

        // Clicking anywhere on the tile runs PickQuickConnect{number}Command, while the button
        // below runs ConnectQuick{number}Command.
        var pickButton = new Button { Classes = { "quicktile" }, Content = tileContent };
        pickButton.Bind(Button.CommandProperty, new Binding($"PickQuickConnect{number}Command"));

        var connect = new Button
        {
            Content = "CONNECT",
            Classes = { "amber" },
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 6, 0, 0)
        };
        connect.Bind(Button.CommandProperty, new Binding($"ConnectQuick{number}Command"));

        var column = new StackPanel();
        column.Children.Add(pickButton);
        column.Children.Add(connect);
        return column;
    }

    /// <summary>
    /// The icon shape is parsed from path data, and the caption uses DecryptText with replay on
    /// hover. Size and colour come only from the style classes, and the command is bound by the
    /// given path name.
    /// </summary>
    private static Button CreateShortcutButton(string commandPath, string iconData, string caption)
    {
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Classes = { "shortcutIcon" },
            Data = Geometry.Parse(iconData)
        };
        var label = new TextBlock { Classes = { "shortcutLabel" } };
        DecryptText.SetText(label, caption);
        DecryptText.SetReplayOnHover(label, true);

        var content = new StackPanel();
        content.Children.Add(icon);
        content.Children.Add(label);

        var button = new Button { Classes = { "quicktile", "shortcut" }, Content = content };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// This reads element.Name, so every control passed in must have its Name set before
    /// registration.
    /// </summary>
    private static T Register<T>(INameScope nameScope, T element) where T : StyledElement
    {
        nameScope.Register(element.Name!, element);
        return element;
    }

    /// <summary>
    /// Returns null when there is no running application, the key is missing, or the resource is
    /// not a brush; the property is then set to null.
    /// </summary>
    private static IBrush? ResourceBrush(string key)
        => Application.Current is { } app && app.TryFindResource(key, out var value) ? value as IBrush : null;

    /// <summary>
    /// The URI must point to a packaged asset, because the stream is opened at once while the view
    /// is being built.
    /// </summary>
    private static Bitmap LoadAsset(string uri)
        => new(AssetLoader.Open(new Uri(uri)));
}
