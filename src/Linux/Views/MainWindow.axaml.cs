using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using TERMinator.Linux;
using TERMinator.Linux.Controls;
using TERMinator.Linux.Effects;
using TERMinator.Linux.Models;
using TERMinator.Linux.RainwireWm;
using TERMinator.Linux.Services;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views
{
    public partial class MainWindow : Window, ICommandLineHost
    {
        public const string AppVersion = AppInfoText.Version;

        /// <summary>
        /// A fixed mask shown in place of a stored password, so the real value never goes into the
        /// field. It is eight characters whatever the password's length.
        /// </summary>
        private const string PasswordPlaceholder = "••••••••";

        private readonly HomeViewModel _homeVm;
        private readonly PhonebookViewModel _phonebookVm;
        private readonly TerminalViewModel _terminalVm;
        private readonly SettingsViewModel _settingsVm;

        private HomeView? _homeView;
        private PhonebookView? _phonebookView;
        private TerminalView? _terminalView;
        private SettingsView? _settingsView;

        // Windowed (not fullscreen) size+position, restored when the fullscreen connection ends.
        private NormalBounds? _preConnectBounds;

        // The normal (windowed) bounds from the most recent layout, so closing can restore
        // the window where the user last had it rather than the bounds captured when a
        // connection started.
        private NormalBounds? _lastNormalBounds;

        // Opening on Home: fit the window to Home's width once the layout has run.
        private bool _fitHomeOnOpen;

        // Reentrancy guard while the window is being fitted.
        private bool _fitting;

        // The Home layout was switched while Home was away: fit the window to it when Home is back.
        private bool _fitHomeOnReturn;

        private Rect _lastHomeBounds;

        /// <summary>
        /// The saved board behind the terminal the user most recently activated.
        /// </summary>
        private SavedConnection? _activeConnection;

        // Multi-window guard: once the user confirms quitting all the sessions,
        // the close events that follow don't each ask again.
        private bool _sessionsConfirmed;

        // Session-only: watches for the signal file a quitting launcher touches for this session.
        private DispatcherTimer? _closeSignalWatch;

        /// <summary>
        /// Set once the session has begun closing, so a later close signal doesn't start the
        /// shutdown again.
        /// </summary>
        private bool _sessionClosing;

        #region F11 fullscreen

        private bool _isFullScreen;
        private WindowState _savedWindowState;
        private double _savedTop, _savedLeft, _savedWidth, _savedHeight;

        // Aspect ratio lock for terminal window
        private double _terminalAspectRatio; // width/height ratio for 80x24 terminal
        /// <summary>
        /// Held apart from the terminal area so the aspect lock applies only to the 80x24 area and
        /// not to the status bar below it.
        /// </summary>
        private double _statusBarHeight;
        private bool _aspectRatioLocked;
        private bool _adjustingSize; // guard against recursive resize
        private Rect _lastTerminalBounds;

        private BossKeyOverlay? _bossOverlay;

        private TraceSessionManager? _trace;

        private RainwireDesk? _rainwireDesk;

        private RainwireFileDrops? _fileDrops;

        // The X11 OS file-drop target (drop a file ONTO a window from the file manager).
        private X11FileDropTarget? _osFileDrop;

        private BoardNotifier? _boardNotifier;

        // The window's state just before it was minimized — restored on activation.
        private WindowState _stateBeforeMinimize;

        // The Enter half of the Alt+Enter fullscreen chord is held until the release.
        private bool _altEnterHeld;

        // The boss key is held while its chord is down and commits on release; while held,
        // the chord's own text events are swallowed so a focused terminal doesn't type them.
        private Key? _bossKeyHeld;
        /// <summary>
        /// Stays set until the boss-key chord is released, so every text event the chord produces
        /// is swallowed, not only the first.
        /// </summary>
        private bool _swallowBossText;

        private BootSequenceOverlay? _bootOverlay;

        #endregion






        #region Command line

        private CommandLineOverlay? _commandLine;
        /// <summary>
        /// After a connection ends, the window goes back to the command line rather than the page
        /// it came from.
        /// </summary>
        private bool _returnToCommandLine;

        #endregion

        private DispatcherTimer? _idleTimer;
        private List<(string File, Bitmap Image)>? _saverSlides;
        /// <summary>
        /// Records which slide files were loaded, so the slides are read again only when that set
        /// changes.
        /// </summary>
        private string? _saverSlidesSignature;
        /// <summary>
        /// The screensaver starts after five minutes with no input.
        /// </summary>
        private static readonly TimeSpan ScreensaverIdleTime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Stored in the order the keys must be pressed, ten in all; a match needs the whole
        /// sequence in order.
        /// </summary>
        private static readonly Key[] KonamiCode =
        {
            Key.Up, Key.Up, Key.Down, Key.Down,
            Key.Left, Key.Right, Key.Left, Key.Right,
            Key.B, Key.A,
        };

        #region Title-card connection status

        private const string BlankLoginNeedsCredentials =
            "This board wants an SSH username/password: tick Save credentials and enter them";

        // The floor for the connecting log once its lines are displayed — just long enough to read
        // after the last one lands.
        private static readonly TimeSpan MinConnectLogDisplay = TimeSpan.FromMilliseconds(1000);

        // Bounds how long the card waits on the log animation.
        private static readonly TimeSpan MaxConnectLogTypingWait = TimeSpan.FromSeconds(12);
        // Set by the page-level Back button — the aborted connection's stale result must
        // not switch anything when it lands.
        private bool _connectCancelled;

        #endregion

        private CancellationTokenSource? _connectCts;

        // The connect returned as an external Back swapped the page away: the connection
        // is being disposed in the background, and it must finish before a new connection
        // starts on the engine.
        private Task? _abortedConnectTask;

        // Watches for a request to bring this window to the foreground.
        private DispatcherTimer? _raiseSignalWatch;
        private string? _commandLineSessionBoard;
        /// <summary>
        /// Set when the board named in _commandLineSessionBoard actually connected.
        /// </summary>
        private bool _commandLineSessionConnected;

        // Closing in progress: the shutdown sequence is armed, so Closing goes through.
        private bool _poweredOffForClose;

        /// <summary>
        /// Board gestures are compared against this window in milliseconds, so 10_000 means two
        /// gestures must fall within ten seconds of each other to count as a link.
        /// </summary>
        private const long LinkGestureWindowMs = 10_000;
        private CrtSettingsWindow? _crtOptionsWindow;
        private HelpWindow? _helpWindow;
        private bool _contextMenuHooked;

        /// <summary>
        /// A window counts as a session only while App.SessionConnection is set; the main window
        /// leaves it null.
        /// </summary>
        private static bool IsSession => App.SessionConnection != null;

        /// <summary>
        /// Only the main window launches sessions, and only when MultiWindow is on in settings, so
        /// a session never spawns further sessions.
        /// </summary>
        private static bool LaunchesSessions => !IsSession && App.SettingsService.Settings.MultiWindow;

        /// <summary>
        /// The main window's process id is part of the file name, so each main window has its own
        /// signal file in the temp folder. A session watches this path, and a quitting launcher
        /// touches it.
        /// </summary>
        private static string CloseSessionsSignalPath(int mainPid)
        {
            return Path.Combine(Path.GetTempPath(), $"TERMinator-CloseSessions-{mainPid}");
        }
    }
}
