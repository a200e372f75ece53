using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.Globalization;
using WinRT;

namespace AIWritingPal;

public static class Program {
  [STAThread]  // https://learn.microsoft.com/en-us/windows/apps/windows-app-sdk/take-a-first-look
  static int Main(string[] args) {
    Velopack.VelopackApp.Build().Run();  // prompt installer files if just installed/updated
    ComWrappersSupport.InitializeComWrappers();
    // Test sets get their own key, so a test run never redirects into the main instance.
    var mine = AppInstance.FindOrRegisterForKey(Defaults.TestSet == null ? "main" : "test-" + Defaults.TestSet);
    if (!mine.IsCurrent) {
      var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
      // Bounded wait so a hung primary instance cannot keep this launch alive; after five seconds
      // it exits regardless.
      Task.Run(() => mine.RedirectActivationToAsync(activation).AsTask()).Wait(5000);
      return 0;
    }
    Timing.Rotate();
    Timing.Mark("main");
    // Subscribed before Application.Start so activations redirected during startup are not lost.
    mine.Activated += (_, e) => App.Redirected(e);  // stay subscribed for handling instances that get redirected
    Application.Start(start => {
      SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
      new App();  // ctor assigns App.Current (after XAML-parsing it)
    });
    return 0;
  }
}

public partial class App : Application {
  public static MainWindow Window { get; private set; } = null!;  // main window (taskbar/tray-opened)
  /// <summary>
  /// Null until OnLaunched runs; redirects arriving earlier are dropped by the null-conditional
  /// enqueue.
  /// </summary>
  static DispatcherQueue? _queue;  // the UI thread's queue — wake it to handle redirected (instance) activations

  public App() {  // constructing App installs it as Application.Current
    InitializeComponent();
    UnhandledException += (_, e) => Timing.Log("crash: " + e.Exception);
  }

  protected override void OnLaunched(LaunchActivatedEventArgs args) {
    _queue = DispatcherQueue.GetForCurrentThread();
    Timing.Mark("app.launched");
    Window = new MainWindow();
    Window.Start(LoginItem.LaunchedAtLogin);
    Account.Callback(Environment.CommandLine);  // first instance with a protocol callback argument — from a registered-protocol handler
    // Only a first launch reaches here; later launches with the flag arrive through Redirected.
    if (Environment.GetCommandLineArgs().Contains(JumpList.NewDraft)) AppModel.Shared.NewDraftWhenReady();
    JumpList.Update();  // pinned-Tasks from the last success + Open App
  }

  // A new activation (protocol callback, `--new`, or bare re-launch) while already running — finish on the UI thread.
  public static void Redirected(AppActivationArguments e) {
    // Protocol activations yield the callback URI, launches yield their argument string; any other
    // kind yields empty, which still brings the window forward.
    string url = e.Kind == ExtendedActivationKind.Protocol && e.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs p ? p.Uri.ToString()
               : e.Kind == ExtendedActivationKind.Launch && e.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs l ? l.Arguments : "";
    // Activated fires off the UI thread, so window and model work is marshalled onto the queue.
    _queue?.TryEnqueue(new DispatcherQueueHandler(() => {
      Account.Callback(url);
      Window?.BringToFront();
      if (url.Contains(JumpList.NewDraft)) AppModel.Shared.NewDraftWhenReady();
    }));
  }
}
