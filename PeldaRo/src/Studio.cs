/*
 * Keeps the state of the panel window and its services in one partial class. This part wires the
 * profile Support and Sign Out buttons and decides from `pipConfig`, `pipAccount` and
 * `accountGateSuspended` whether sign-in is required or snow is locked. `RenderSnowLock` turns
 * that lock decision into overlay visibility, disabled snow controls and texts chosen by trial
 * state, device problem and plan. The Sign Out handler rebinds the account and then defers the
 * market and device reloads. Render state that outlives one call lives in fields such as
 * `snowLockNotice`, `upgradePrice`, `upgradeLoading` and `trialStarting`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Media;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PeldaRo {
internal sealed partial class Studio:IDisposable {
private Action releasePipPlayer;
private readonly Application app;
internal readonly Window Panel;
private double lastTick;
private double nextScan;
private bool rendering;
private bool battery;
private readonly FrameClock frameClock;
/// <summary>
/// Bounds of 420 and 1200 seconds, that is 7 to 20 minutes.
/// </summary>
internal const int YetiMinSeconds=420;
internal const int YetiMaxSeconds=1200;
private int deviceGeneration;
private readonly MouseButtons buttons;
private bool buttonHeld;
private Overlay pressedOn;
private Overlay pointerScreen;
private bool accountGate;
private bool gateEditingEmail;
private string gateNotice;
private bool accountGateSuspended;
private string snowLockNotice;
private string upgradeKey;
private string upgradeMethod;
private MarketPrice upgradePrice;
private bool upgradeLoading;
private DateTime nextLockSync;
private CancellationTokenSource googleSignIn;
private void InitProfileActions() {
// Raises the Options button's click first, so whatever its handler opens is in place before
// `SelectSystemSection` picks Support.
Find<Button>("ProfileSupport").Click+=delegate {
Find<Button>("Options").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
SelectSystemSection("Support");
};
Find<Button>("SignOut").Click+=delegate {
// Keeps the account in a local, so a `pipAccount` that is replaced while `SignOut` runs can be
// told apart from the one signed out.
var account=pipAccount;
if(account==null||!account.SignedIn) return;
try {
account.SignOut();
// If another account took over during sign-out, the stored email and binding are left alone.
if(account!=pipAccount) return;
prefs.ActiveEmail=null;
prefs.Save(data);
BindPipAccount();
ProfileLabels();
// The market and device reloads wait for Background priority, and they check `disposed` because
// the Studio may be disposed before the queued delegate runs.
Panel.Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(delegate {
if(disposed) return;
ReloadMarket();
RefreshDevices();
}));
}
catch(Exception) {
// Any exception from sign-out, saving or rebinding ends up as the same profile message.
ProfileMessage("PipAccountError");
}
};
}
private bool AccountGateRequired {
// Without a service config the gate never applies. Otherwise it applies when there is no account
// or the account is not signed in, unless the gate is suspended.
get { return !accountGateSuspended&&pipConfig!=null&&(pipAccount==null||!pipAccount.SignedIn); }
}
private bool SnowLocked {
// `&&` binds tighter than `||`, so this locks when the account is unlicensed with no trial
// running, or when it has any device problem. For example, an unlicensed account whose trial is
// running with no device problem stays unlocked.
get { return !accountGateSuspended&&pipConfig!=null&&pipAccount!=null&&(pipAccount.Unlicensed&&!pipAccount.TrialRunning||pipAccount.DeviceProblem!=null); }
}
private void RenderSnowLock() {
// `RenderTrial` runs on every call, locked or not, before the lock-specific texts are set.
bool locked=SnowLocked;
Find<Border>("SnowLock").Visibility=locked?Visibility.Visible:Visibility.Collapsed;
Find<Border>("SnowSwitchArea").IsEnabled=Find<Border>("EffectControls").IsEnabled=Find<StackPanel>("SnowOptions").IsEnabled=!locked;
var alt=Find<Button>("SnowLockAlt");
var status=Find<TextBlock>("SnowLockStatus");
var trial=Find<Button>("SnowLockTrial");
RenderTrial();
if(!locked) {
// Unlocking drops any pending notice, so a later lock starts without stale status text.
snowLockNotice=null;
trial.Visibility=Visibility.Collapsed;
return;
}
// Because of the `SnowLocked` rule, a locked account that is licensed can only be locked by a
// device problem.
bool device=!pipAccount.Unlicensed;
// Trial state matters only for unlicensed accounts. For device locks it stays null, which makes
// both `available` and `used` false.
string trialState=device?null:pipAccount.TrialState;
bool available=trialState=="available";
bool used=trialState=="used";
// Called before the texts are picked, on every locked render, with whether a trial is currently
// available.
MaybeStartPendingTrial(available);
if(!device) ReportFunnelOnce("paywall");
trial.Visibility=available||used?Visibility.Visible:Visibility.Collapsed;
// "Used" wins over "starting". The button stays disabled while a start is in progress or when no
// trial is available.
trial.Content=T(used?"TrialUsedButton":trialStarting?"TrialStarting":"TrialStart");
trial.IsEnabled=available&&!trialStarting;
Find<TextBlock>("SnowLockTitle").Text=T(device?"SnowDeviceTitle":used?"TrialOverTitle":available?"TrialChoiceTitle":"SnowLockTitle");
// The device text formats in a device-count label: "PLAN_2" selects the three-device wording and
// any other plan code the one-device wording.
Find<TextBlock>("SnowLockText").Text=device?string.Format(T("SnowDeviceText"),T(pipAccount.PlanCode=="PLAN_2"?"BuyAppDevices3":"BuyAppDevices1")):T(used?"TrialOverText":available?"TrialChoiceText":"SnowLockText");
Find<Button>("SnowLockBuy").Content=T(device?"SnowDeviceMove":"BuyAppGo");
// The upgrade alternative appears only for a device lock on "PLAN_1" with sandbox checkout
// enabled.
bool upgrade=device&&pipAccount.PlanCode=="PLAN_1"&&pipAccount.SandboxCheckout;
alt.Visibility=upgrade?Visibility.Visible:Visibility.Collapsed;
if(upgrade) {
// The price is in minor units, so `amountMinor` 499 renders as "4.99" followed by the currency. A
// missing price leaves just the label, and a fetch starts unless one is already loading.
alt.Content=T("SnowDeviceUpgrade")+(upgradePrice==null?"":" · "+(upgradePrice.amountMinor/100m).ToString("0.00")+" "+upgradePrice.currency);
if(upgradePrice==null&&!upgradeLoading) ReadUpgradePriceLater();
}
// The notice is a translation key, shown through `T` and collapsed when null.
status.Text=snowLockNotice==null?"":T(snowLockNotice);
status.Visibility=snowLockNotice==null?Visibility.Collapsed:Visibility.Visible;
}
private void SnowLockPrimary() {
// Unlicensed accounts are sent to the profile page by clicking its nav button, and licensed ones
// with a device problem go through `ProfileDeviceGuard`.
if(pipAccount==null) return;
if(pipAccount.Unlicensed) {
Find<Button>("ProfileNav").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
return;
}
ProfileDeviceGuard();
}
private readonly bool measuring;
private int measuredFrames;
private long measuredPresents;
private double measureStart;
private long stepTicks;
private long presentTicks;
private long refreshTicks;
private long worstFrameTicks;
private int refreshCount;
private int measuredPrimitives;
private int slowFrames;
private double untilVisit;
private List<Edge> previousWindows=new List<Edge>();
private int scene;
private bool disposed;
private EventWaitHandle cursorStop;
private readonly EventWaitHandle showPanel;
private readonly RegisteredWaitHandle showListener;
private string lastWallpaper;
private bool wallpaperBusy;
private bool displayRefreshPending;
private WallpaperJob activeWallpaperJob;
private double nextTopology;
private double nextLayerCheck;
private bool firstFrameReported;
private StorePlan[] storePlans;
private bool storeLoading;
private bool planCheckout;
private System.DateTime storeRetryAt;
private string planOrderOffer;
private string planOrderKey;
private string planOrderAccount;
private string planOrderMethod;
private string buyAppMessage;
private TextBlock cursorProgress;
private TextBlock trialProgress;
private TextBlock cursorReward;
private bool trialCursor;
private bool giftsVisible;
private string giftPromptDay;
private static ImageSource giftIcon;
private Action detailClosed;
private IInputElement detailSource;
private PhotoSnowLayer photoFlakes;
private DispatcherTimer photoResize;
private int photoResolution;
private SnowView demoView;
private PlowRoute demoRoute;
private Winter[] demoWorlds;
private double demoTime;
private bool wallpapersPage;
private MarketClient marketClient;
private MarketSnapshot inventory;
private string marketGroup;
private string marketSku;
private string inventoryOwner;
private string marketFeedback;
private int marketRequest;
private bool marketBusy;
private string changingSku;
private string changingAction;
private PipCloud changingAccount;
private string marketReturnGroup;
private string inventoryScope;
private bool marketPointerPending;
private string pendingOffer;
private string pendingOrderSku;
private string pendingOrderKey;
private string pendingOrderProfile;
private string pendingOrderMethod;
private bool checkoutBusy;
private int marketRetries;
private static BitmapSource systemArrow;
private BitmapSource[] mittenClick;
private BitmapSource[] starClick;
private BitmapSource[] handClick;
private BitmapSource[] caneClick;
private System.Windows.Threading.DispatcherTimer pointerClock;
private Dictionary<int,Native.PointerHandle> pointerPoses;
private int poseSize;
private CancellationTokenSource measurementRequest;
private string measurementResponse;
private bool refreshingMeasurement;
private const int GiftCalendarDays=14;
private Grid onboardLayer;
private const int OnboardSlides=7;
private Grid onboardStage;
private StackPanel onboardDots;
private Button onboardBack;
private Button onboardNext;
private Button onboardSkip;
private int onboardIndex;
private bool onboardDone;
private bool pendingTrialStart;
private bool sawUnlicensed;
private bool activatedShown;
private bool onboardMoving;
private const double OnbBarHeight=58.0;
/// <summary>
/// 0x0216 is the Win32 WM_MOVING message, sent while a window is being dragged.
/// </summary>
private const int WmMoving=0x0216;
private const int MinVisible=160;
private bool lightChrome;
private Brush brandInk;
private Brush barFill;
private Brush barLine;
private LinearGradientBrush onbSky;
private const string StandardPointer="system.standard-pointer";
private const string StarPointer="winter.cursor.wishing-star";
private const string PayCard="card";
private const string PayCrypto="crypto";
/// <summary>
/// Internal, so it can be read outside this class.
/// </summary>
internal const string UninstallSignOutMarker="signed-out-by-uninstall";
private TextBlock onbLangCode;
private Func<bool> cryptoBought;
private DateTime cryptoWatchUntil;
private PipServiceConfig pipConfig;
private PipCloud pipAccount;
private DispatcherTimer pipRefresh;
private bool pipSyncing;
private bool pipSigning;
private bool frequencyUpdating;
private DateTime pipNextSync;
private string pipMessage;
private PipBehavior pip;
private PipLayer pipLayer;
private bool pipLocked;
private bool pipSuspended;
private bool pipFullscreen;
private bool pipActive;
private bool pipAudioReady;
private bool pipStaticGift;
private bool pipVisitBound;
private double pipGiftX;
private double pipGiftY;
private double pipNextPoll;
private double pipLastSound;
private double pipNextDisplayChoice;
private string pipProfile;
private string pipSoundPhase;
private SoundPlayer pipChime;
private SoundPlayer pipPat;
private PipWishWindow pipWish;
private bool trialSnowmanArmed;
private bool updatingProfile;
private DispatcherTimer resendCooldown;
private Stopwatch resendElapsed;
private bool authStatusAnimated;
private bool codeCardVisible;
private string previousAuthMessage;
private Preferences prefs;
private bool translating;
private bool readyToSave;
private int language;
private string supportThread;
private int supportRevision;
private bool supportUnread;
private static bool supportShotsSwept;
private const int SupportMaxShots=5;
private const int SupportShotWidth=128;
private const int SupportShotHeight=84;
private int trayYetiCalls;
private bool trayPrankDue;
private DispatcherTimer trialTimer;
private bool trialStarting;
private bool trialWasRunning;
private Window trialReminder;
private Window trialPaywall;
private bool trialReminderShown;
private BitmapSource pipPortrait;
private Action trialPaywallClose;
private bool paywallPreview;
private Grid panelLayers;
private LocalUpdate offer;
private bool updatePageVisible;
private bool checking;
private bool checkFailed;
private bool installing;
private bool askedThisRun;
private string shownState;
private Window updateGate;
private bool updateBroken;
private DispatcherTimer updateTimer;
private bool wallConfirmed;
private string wallTarget;
private int wallRevision;
private string requestedWallpaper;
private string requestedDisplay;
private string requestedProfile;
private DateTime nextGiftCheck;
/// <summary>
/// Win32 `MonitorFromRect` returns the handle of the monitor for a rectangle, with `flags` choosing
/// the fallback when no monitor intersects it. `GetMonitorInfo` then fills in that monitor's
/// bounds.
/// </summary>
[DllImport("user32")]static extern IntPtr MonitorFromRect(ref MoveRect rect,uint flags);
[DllImport("user32")]static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorData info);
}}
