/*
 * Runs the tray-resident keyboard-sound application. A static setup fixes the data, log and prefs
 * paths and the JSON settings. OnFrameworkInitializationCompleted then keeps the app to one
 * instance through a named mutex, loads prefs and translations, starts a named-pipe listener and
 * wires a global keyboard hook to an EffectCatalog player. Reactive subscriptions tie each pref to
 * the player, and a ForegroundWatcher polls the active window to mute or unmute through
 * shouldPlayAudio, which also drives the tray icon. A later instance only passes its first
 * argument over the pipe and quits.
 */
namespace DortaRa.TickeysWin
{
using System;
using System.IO;
using System.Linq;
using ReactiveUI;
using System.Threading;
using System.Reactive.Linq;
using DortaRa.I18N;
using Newtonsoft.Json;
using System.Windows.Input;
using Avalonia;
using NLog;
using System.Diagnostics;
using Avalonia.Themes.Fluent;
using DortaRa.TickeysMac;
using Avalonia.Controls.ApplicationLifetimes;
using System.Reactive.Subjects;
using System.IO.Pipes;
using System.Collections.Generic;
using Avalonia.Input;
using DortaRa.StdEx;
using DortaRa.RxEx;
using System.Runtime.InteropServices;
using CoreAudio;
using Avalonia.Controls;
using System.Reactive.Concurrency;
using static PInvoke.User32;
using Avalonia.Threading;
using Avalonia.ReactiveUI;
using System.Reflection;
using Avalonia.Markup.Xaml;
using App2;
using Strings;

public class App : Application
{
  /// <summary>
  /// Sequence that opens the menu, matched on key code and Shift state together, so Shift+Z does
  /// not count as Z.
  /// </summary>
  static readonly (int code, bool shift)[] keySeq;
  static readonly int[] specialKeys;
  static readonly int[] standalones;

  public BehaviorSubject<bool> ShouldPlayAudio => shouldPlayAudio;
  static Logger logger;
  const string PIPE_NAME = "com.example.tickeys";
  static readonly string pipeName;

  public static JsonSerializerSettings SerializerSettings;

  static JsonSerializer prefsSerializer;

  static string logPath;
  static string prefPath;

  static App()
  {
    // Typed with under 1 s between keys, z x z x opens the main menu.
    keySeq = new (int, bool)[] { ('Z', false), ('X', false), ('Z', false), ('X', false) };
    // Shift, Ctrl, Alt (each generic, left and right), the Windows keys and Caps Lock.
    specialKeys = new[] { 0x10, 0x11, 0x12, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C, 0x14 };
    // Backspace, Enter and Space restart their sound instead of layering it.
    standalones = new[] { 0x08, 0x0D, 0x20 };

    pipeName = PIPE_NAME;
    // The Create option makes the base application-data folder exist; the subfolder under it is
    // created later by init_prefs and the Save delegate.
    var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), StringTable.GetString74());
    logPath = Path.Combine(dataDir, "log.txt");
    prefPath = Path.Combine(dataDir, "prefs.json");

    // Logging is configured before the logger is fetched so that every level goes to log.txt.
    var config = new NLog.Config.LoggingConfiguration();
    config.AddRuleForAllLevels(new NLog.Targets.FileTarget { FileName = logPath });
    LogManager.Configuration = config;
    logger = LogManager.GetCurrentClassLogger();

    // RxPropConverter handles the reactive pref properties, and prefsSerializer uses these same
    // settings both to load and to save prefs.
    SerializerSettings = new JsonSerializerSettings { Formatting = Formatting.Indented, Converters = { new RxPropConverter() } };
    prefsSerializer = JsonSerializer.Create(SerializerSettings);
  }

  /// <summary>
  /// In the designer both tray icons stay null, so no assets are loaded there.
  /// </summary>
  WindowIcon trayIconPlaying = Design.IsDesignMode ? null : new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri(string.Concat(StringTable.GetString70(), Assembly.GetEntryAssembly().GetName().Name, StringTable.GetString71()))));
  WindowIcon trayIconMuted = Design.IsDesignMode ? null : new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri(string.Concat(StringTable.GetString70(), Assembly.GetEntryAssembly().GetName().Name, StringTable.GetString72()))));

  nint wnd;
  KeyboardHook keyListener;
  EffectCatalog player;
  MainWindow window;
  Mutex mutex;
  MMDeviceEnumerator enumerator;
  MMNotificationClient notificationClient;

  /// <summary>
  /// Name of the last foreground program other than this one, refilled by the foreground watcher
  /// and copied into each new MainWindow's view model.
  /// </summary>
  List<char> foregroundAppName = new List<char>();

  /// <summary>
  /// Starts true, so sound plays until the watcher decides otherwise; a BehaviorSubject hands its
  /// current value to each new subscriber.
  /// </summary>
  readonly BehaviorSubject<bool> shouldPlayAudio = new BehaviorSubject<bool>(true);

  void onSettingsClicked(object _, EventArgs __)
  {
    Show();
  }

  void onQuit(object _, EventArgs __)
  {
    Quit();
  }

  void onTrayClicked(object _, EventArgs __)
  {
    Show();
  }


  void Show()
  {
    // Only one settings window exists at a time, so calls made while it is open do nothing.
    if (window != null)
      return;

    window = new MainWindow()
    {
      ViewModel = new(player, CollectionsMarshal.AsSpan(foregroundAppName).ToString())
    };
    window.Show();
    window.Closed += onWinClosed;
  }

  void onWinClosed(object _, EventArgs __)
  {
    // Clearing the field lets the next Show build a fresh window, and prefs are written each time
    // the window closes.
    window = null;
    Prefs.Shared.Save();
  }

  void setupI18n()
  {
    using var reader = File.OpenText(AppEnvironment.ResolveResourcePath(StringTable.GetString67(), StringTable.GetString68(), StringTable.GetString63()));

    var deserialized = new JsonSerializer().Deserialize<Dictionary<string, string>>(new JsonTextReader(reader));
    LangDict.Shared.Reset(AppEnvironment.GetCurrentCultureName(), deserialized);
  }

  void init_prefs(out bool is1stRun)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(prefPath));
    if (File.Exists(prefPath))
    {
      using var reader = File.OpenText(prefPath);
      using var jsonReader = new JsonTextReader(reader);
      // A malformed prefs file is printed and skipped, leaving whatever was populated before the
      // error, and it still counts as not a first run.
      try
      {
        App.prefsSerializer.Populate(jsonReader, Prefs.Shared);
      }
      catch (Exception e) { Console.WriteLine(e); }
      is1stRun = false;
    }
    else
    {
      is1stRun = true;
    }

    // Save is only assigned here, so it must run before anything calls Prefs.Shared.Save, such as
    // onWinClosed.
    Prefs.Shared.Save = () =>
    {
      Directory.CreateDirectory(Path.GetDirectoryName(prefPath));
      using var writer = File.CreateText(prefPath);
      using var jsonWriter = new JsonTextWriter(writer);
      App.prefsSerializer.Serialize(jsonWriter, Prefs.Shared);
    };
  }

  public void Quit()
  {
    ApplicationLifetime.As<IControlledApplicationLifetime>().Shutdown();
  }

  void watchServer()
  {
    // A background thread does not keep the process alive after shutdown.
    var thread = new Thread(listenServer) { IsBackground = true };
    thread.Start();
  }

  void notifyExisting(string msg)
  {
    try
    {
      logger.Info(StringTable.GetString69(), msg);
      using var client = new NamedPipeClientStream(pipeName);
      // Waits up to 5000 ms for the running instance. A failure is only logged, and the caller
      // still quits.
      client.Connect(5000);
      using var writer = new StreamWriter(client) { AutoFlush = true };
      writer.WriteLine(msg);
    }
    catch (Exception e)
    {
      logger.Error<Exception>(StringTable.GetString69(), e);
    }
  }

  public override void OnFrameworkInitializationCompleted()
  {
    base.OnFrameworkInitializationCompleted();

    //gets called by avalonia previewer
    if(Design.IsDesignMode)
    {
      AvaloniaXamlLoader.Load(this);
      return;
    }

    var lifetime = ApplicationLifetime.As<IClassicDesktopStyleApplicationLifetime>();

    // The mutex is requested as owned; isFirstInstance is false when another process already holds
    // this name.
    mutex = new Mutex(true, StringTable.GetString60(), out var isFirstInstance);
    if (!isFirstInstance)
    {
      notifyExisting(lifetime.Args.FirstOrDefault() ?? StringTable.GetString61());

      Dispatcher.UIThread.Post(Quit);
      return;
    }

    // In the first instance this argument exits at once with code 0. Passed to a later instance,
    // the same text is forwarded, and listenServer exits the running instance with code 2.
    if (lifetime.Args.IndexOf(StringTable.GetString62()) >= 0)
    {
      Environment.Exit(0);
      return;
    }

    // Setting the mutex to null ends the listenServer loop at its next check.
    lifetime.Exit += (object _, ControlledApplicationLifetimeExitEventArgs __) =>
    {
      mutex.Dispose();
      mutex = null;
    };

    init_prefs(out var is1stRun);

    setupI18n();

    watchServer();

    AvaloniaXamlLoader.Load(this);

    // Because of the BehaviorSubject, the first tray icon gets its image right away and swaps it
    // each time the mute state changes.
    ShouldPlayAudio.Subscribe(play => TrayIcon.GetIcons(this)[0].Icon = play ? trayIconPlaying : trayIconMuted);

    NewVersionWindow.CheckUpdateAsync(60000);

    var soundsDir = Path.Combine(AppEnvironment.GetBaseDirectory(), StringTable.GetString63(), StringTable.GetString64());
    var promptPath = Path.Combine(soundsDir, StringTable.GetString65());

    // If Sound.Reset fails, a message is printed and startup goes on.
    if(!Sound.Reset())
      Console.WriteLine(StringTable.GetString66());

    // Scheme key names are parsed as Avalonia Key names and mapped to virtual-key codes. An
    // unknown name throws FormatException with the name appended.
    Scheme.KeyMapper = e => 
    {
      if(!Enum.TryParse<Key>(e, out var key))
        throw new FormatException(StringTable.GetString183() + e);

      return KeyCodeMap.ToVirtualKey(key);
    };

    player = new EffectCatalog(promptPath, soundsDir);
    player.Standalones.AddRange(standalones);

    var lastKeyTime = DateTime.UtcNow;
		
    var lastSeq = new FixedQueue<(int code, bool shift)>(keySeq.Length);

    keyListener = new KeyboardHook(20221123, true, (object _, ref InputState e) =>
    {
      if(e.IsRepeat) return;

      if(!e.Source.TryGetKey(out var key, out var shift)) return;

      if(key.isUp) return;

      // Example: Z at 0.0 s, X at 0.4 s, Z at 0.9 s and X at 1.3 s keep every gap under 1 s and
      // open the menu. A 1.5 s pause empties the queue before the next key is added.
      var now = DateTime.UtcNow;
      if(now - lastKeyTime > TimeSpan.FromSeconds(1))
        lastSeq.Clear();

      lastSeq.Enqueue(((int)key.code, shift));
      // The sequence is checked before the Shift and mute tests, so the menu opens even while
      // sound is muted.
      if(lastSeq.EndsWith(keySeq))
        Show();

      lastKeyTime = now;

      if(shift || !ShouldPlayAudio.Value) return;

      if(e.Source.IsSimulated() && !Prefs.Shared.HandleSimulatedKeys.Value) return;

      // The special flag tells the player the key is one of the modifier or lock keys.
      var isSpecial = Array.IndexOf(specialKeys, (int)key.code) >= 0;
      player.Play((int)key.code, isSpecial);
    }, true);
		var prefs = Prefs.Shared;
		
		prefs.Gain.Subscribe(player.SetVolume);
    prefs.Pitch.Subscribe(player.SetPitch);
		
		// An unknown scheme name is replaced by the first scheme's name. That write fires this
		// subscription again, and then index 0 is found.
		prefs.Scheme.Subscribe(name => 
		{
			var i = player.Schemes.FindIndexBy(name, (n, e) => e.name == n);
		
			if(i < 0)
			{
				prefs.Scheme.Value = player.Schemes[0].name;
				return;
			}
			
			player.CurrentIndex.Value = i;
		});
		
		prefs.EnableAutoPitch.Subscribe(player.EnableAutoPitch);
		prefs.HandleModifierKeys.Subscribe(player.HandleModifierKeys);
		prefs.AutoStart.Subscribe(b => 
		{
			var autoStartKey = StringTable.GetString74();
		
			if(b)
				AutoStartRegistry.RecreateShortcutAsync(autoStartKey, WindowHelper.GetProcessFilePath(Process.GetCurrentProcess().Id));
			else
			  AutoStartRegistry.DeleteFileAsync(autoStartKey);
		});

    enumerator = new MMDeviceEnumerator();

    notificationClient = new MMNotificationClient(enumerator);
    // Throttle collapses bursts of device-change events into one reset 500 ms after the last one,
    // which then runs on the UI thread.
    Observable.FromEventPattern<DefaultDeviceChangedEventArgs>(
      e => notificationClient.DefaultDeviceChanged += e,
      e => notificationClient.DefaultDeviceChanged -= e)
      .Throttle(TimeSpan.FromMilliseconds(500))
      .ObserveOn(AvaloniaScheduler.Instance)
      .Subscribe(_=> 
      {
        Console.WriteLine(StringTable.GetString184());
		
        //swtich scheme to make Sound recreate devices
        var oldIndex = player.CurrentIndex.Value;

        player.CurrentIndex.Value = -1;

        // Sound is reset while no scheme is selected, so restoring oldIndex rebuilds playback
        // against the new default device.
        Sound.Reset();
		
        player.CurrentIndex.Value = oldIndex;
      });

    var lastProcessPath = AppEnvironment.GetCurrentProcessKey();

    new ForegroundWatcher(TimeSpan.FromMilliseconds(500)).ActiveWindowChanges
      .ObserveOn(SynchronizationContext.Current)
      .Subscribe(fg => 
      {
        // Untitled or missing windows leave the current mute state as it is.
        if(fg == null || string.IsNullOrEmpty(fg.Value.title)) return;

        // Switching to this app's own window keeps the previous program's name and mute state.
        if(fg.Value.path == lastProcessPath) 
        {
          return;
        }
			  
        var name = Path.GetFileNameWithoutExtension(fg.Value.path.AsSpan());

        foregroundAppName.Clear();
        foregroundAppName.AddRange(name);

        // When Enabled is true, a BlackList match mutes and anything else plays. When it is false,
        // only a WhiteList match plays.
        foreach(var n in prefs.Enabled.Value ? prefs.BlackList : prefs.WhiteList)
          if(n.AsSpan().SequenceEqual(name))
          {
            this.shouldPlayAudio.OnNext(!prefs.Enabled.Value);
            return;
          }

        this.shouldPlayAudio.OnNext(prefs.Enabled.Value);
      });

    // On a first run, with no prefs file, the settings window opens after 250 ms.
    if(is1stRun)
    {
      Observable.Timer(TimeSpan.FromMilliseconds(250), AvaloniaScheduler.Instance).Subscribe(_=> 
      {
        Show();
      });
    }
  }

  void listenServer()
  {
    // Each pass serves one client and reads a single line; the pipe is recreated for the next
    // connection.
    while(mutex != null)
    {
      using var server = new NamedPipeServerStream(pipeName);
      server.WaitForConnection();

      using var reader = new System.IO.StreamReader(server);
      var msg = reader.ReadLine();

      // The default message sent by a later instance only brings up the settings window on the UI
      // thread.
      if(msg == StringTable.GetString61())
      {
        Dispatcher.UIThread.InvokeAsync(Show);
        continue;
      }

      if(msg == StringTable.GetString62())
        Environment.Exit(2);

      continue;
    }
  }
 }
}

namespace App2
{
	using System;
	using System.Collections.Generic;
	using System.Reactive.Linq;
	using static PInvoke.User32;

	/// <summary>
	/// Polls the foreground window on a timer and turns it into a process id, then into a path and
	/// title. Each stage is shared through Publish and RefCount.
	/// </summary>
	class ForegroundWatcher
	{
		readonly List<string> exeFileNameCache;
		readonly Dictionary<string, string> productNameCache;
		
		public IObservable<nint> ForegroundHandles {get;}
		public IObservable<int> ProcessIds {get;}
		public IObservable<(string path, string title)?> ActiveWindowChanges {get;}
		
		public ForegroundWatcher(TimeSpan period)
		{
			exeFileNameCache = new(32);
			productNameCache = new(16);
			
			// The timer runs only while something is subscribed, and all subscribers share the one
			// poll.
			ForegroundHandles = Observable.Timer(TimeSpan.Zero, period)
				.Select(_=> 
				{
					var foreground = GetForegroundWindow();
					
					return WindowHelper.FindChildWindow(foreground) ?? foreground;
				})
				.Publish()
				.RefCount();
		
			// Handles of zero or less become -1, which the next stage turns into null.
			ProcessIds = ForegroundHandles
				.Select(e => e <= 0 ? -1 : WindowHelper.GetWindowProcessId(e))
				.Publish()
				.RefCount();
		
			ActiveWindowChanges = ProcessIds
				.Select(pid => 
				{
					if(pid < 0) return default((string path, string title)?);
				
					return WindowHelper.ResolveProcessIdentity(pid, exeFileNameCache, productNameCache);
				})
				.Publish()
				.RefCount();
		}
	}
}
