/*
 * Declares the private state of the main Avalonia window as a partial class: flags, timers,
 * cancellation sources and cached results, plus one Win32 system-color import.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

using Avalonia.VisualTree;
using Dalneto.Core;
using Dalneto.Desktop.Services;

using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;



using Avalonia.Markup.Xaml;

using System.Text.Json;


namespace Dalneto.Desktop;

/// <summary>
/// Provides the primary desktop window for browsing available locations and
/// issuing commands to the installed Vpn service.
/// </summary>
public partial class MainWindow : Window
{
    private bool changingTheme;
    /// <summary>
    /// Starts as an empty string rather than null, so it can be compared without a null check; the
    /// other string fields initialized this way below behave the same.
    /// </summary>
    private string measurementSubscriptionId = string.Empty;
    private bool automaticCheck;
    private DispatcherTimer? automaticTimer;
    private DispatcherTimer? automaticReportTimer;
    private CancellationTokenSource? automaticReportCancellation;
    private bool updatingAutomaticReports;
    private bool automaticReportSending;
    /// <summary>
    /// The readonly fields from here through subscriptionFactory can only be assigned during
    /// construction, so the store, the engine and these delegates stay fixed for the window's
    /// lifetime.
    /// </summary>
    private readonly SecureStore store;
    private readonly IVpnEngine engine;
    /// <summary>
    /// Kept as a factory delegate, so code invokes it to obtain an IVpnEngine instead of reading a
    /// stored instance.
    /// </summary>
    private readonly Func<IVpnEngine> probeFactory;
    private readonly Func<bool> isAdministrator;
    /// <summary>
    /// The delegate's return type is nullable, so callers must handle a null result.
    /// </summary>
    private readonly Func<string?> activeTunnel;
    private readonly Func<SubscriptionClient?> subscriptionFactory;
    private Task? activeOperation;
    private CancellationTokenSource? actionCancellation;
    private CancellationTokenSource? recoveryCancellation;
    /// <summary>
    /// Unlike the other timers, this one is readonly and non-nullable, so it is expected to exist
    /// from construction on.
    /// </summary>
    private readonly DispatcherTimer timer;
    private ServerProfile? activeProfile;
    /// <summary>
    /// The explicit initializer makes Proxy the mode before anything assigns it.
    /// </summary>
    private ConnectionMode activeMode = ConnectionMode.Proxy;
    private bool lastImportSucceeded;
    private bool connectingRequest;
    private bool busy;
    private bool closing;
    private bool filtering;
    private bool probing;
    private bool switching;
    private bool allowClose;
    private WindowsIntegration? windowsIntegration;
    private DiagnosticReport? diagnosticPreview;
    private bool elevating;
    private PowerNotifications? powerNotifications;
    private Task? powerOperation;
    private CancellationTokenSource? resumeCancellation;
    private bool wantsConnection;
    private bool suspended;
    private bool resuming;
    private bool clipboardReading;
    private bool pendingConnectionRecovery;
    private DateTimeOffset? selectedAutomaticallyAt;
    private string selectedAutomaticallyId = string.Empty;
    private IInputElement? previousFocus;
    private GuardState? guardState;
    private bool guardChanging;
    private bool guardPolling;
    private long guardGeneration;
    private DispatcherTimer? guardTimer;
    private string pendingDeleteId = string.Empty;
    private bool qrReading;
    private CancellationTokenSource? inspectionCancellation;
    private Uri? portalAddress;
    private bool updatingLibrary;
    private SubscriptionDownload? migrationPreview;
    private string migrationSource = string.Empty;
    private string migrationUrl = string.Empty;
    private CancellationTokenSource? migrationCancellation;
    private bool trayAvailable;
    private bool quitRequested;
    private DispatcherTimer? networkTimer;
    private string physicalNetwork = string.Empty;
    private bool pendingNetworkChange;
    private bool reportOperation;
    private CancellationTokenSource? reportCancellation;
    private bool updatingRouting;
    private DispatcherTimer? subscriptionTimer;
    private CancellationTokenSource? subscriptionCancellation;
    private Task? subscriptionOperation;
    private bool subscriptionCancellationRequested;
    private bool refreshingSubscription;
    private bool settingSubscriptionControls;
    private bool pendingConnectionRefresh;
    private bool wasConnected;
    private string refreshMessage = string.Empty;
    private bool readingTraffic;
    private TrafficSnapshot? lastTraffic;
    private CancellationTokenSource? updateCancellation;
    private PreparedUpdate? preparedUpdate;
    /// <summary>
    /// Each offer pairs a release manifest with a source string; null means no offer is held.
    /// </summary>
    private (ReleaseManifest Manifest, string Source)? pendingUpdateOffer;
    private (ReleaseManifest Manifest, string Source)? currentUpdateOffer;
    private bool startupUpdateChecked;
    private bool changingUpdateReminder;
    private bool installingApplicationUpdate;
    private bool updateHandedOff;
    /// <summary>
    /// Static, so a single callback is shared by every MainWindow instance.
    /// </summary>
    private static Action<object>? dispatchCallback;

    /// <summary>
    /// Binds to the Win32 GetSysColor export in user32.dll, which returns a COLORREF for a system
    /// color index; that library exists only on Windows, so calling this elsewhere throws at the
    /// call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetSysColor")]
    private static extern uint GetSysColor(int index);
}
