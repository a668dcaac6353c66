using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public enum DiagnosticCode
{
    AutomaticReportSent,
    CleanStartup,
    CloseToTrayChanged,
    ComponentExited,
    ConfigRejected,
    ConnectionCancelled,
    ConnectionClosed,
    ConnectionFailed,
    ConnectionReady,
    NetworkCheckFailed,
    NetworkCheckRecovered,
    NetworkCheckStopped,
    PowerResume,
    PowerSuspend,
    ProfileFailure,
    RecoveryAttempt,
    RecoveryFailed,
    RecoverySucceeded,
    ReportFailed,
    ReportSaved,
    Shutdown,
    SingletonAlreadyRunning,
    StartupRegistrationChanged,
    StartupRegistrationFailed,
    SubscriptionFailed,
    SubscriptionOldProfileRestored,
    SubscriptionRefreshStarted,
    SubscriptionRefreshed,
    SubscriptionUpdateSkipped,
    Success,
    TunnelProcessExited,
    UnhandledException,
    UnhandledFailure,
    UpdateCheckFailed,
    UpdateCheckStarted,
    UpdateManifestVerified,
    UpdateSignatureInvalid,
    UpdateSucceeded,
    UserCancel,
    UserConnectIntent,
    UserDisconnectIntent,
    UserFailure,
}
