// The host side of the Android device stand-in (no Android counterpart): boots the device (application context,
// resources, the MAUI platform layer), owns the UI thread (laying the top window out again, with GlobalLayout, after
// a task changed its views), drives activities through their lifecycle, waits until the app is idle, renders the
// current window as text and delivers input (tap, type, back, dialog buttons and dates, pager swipes, editor actions,
// permission answers, locations, push messages, notifications opened). It also keeps the device's services: the
// soft keyboard, notifications, Play services status, the Firebase token, topics and analytics events.
// The app's id names come from its Resource class, read by reflection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Activity = Android.App.Activity;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Locations;
using Android.Views.InputMethods;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
    public sealed class DeviceSettings
    {
        public string PackageName { get; set; } = "com.example.app";
        public string VersionName { get; set; } = "1.0";
        /// <summary>The app's signing certificate; a fixed sample certificate name when null.</summary>
        public byte[] SigningCertificate { get; set; }
        public float Density { get; set; } = 2f;
        public int DensityDpi { get; set; } = 320;
        public float FontScale { get; set; } = 1f;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        /// <summary>The app's private storage; a new temporary folder when null.</summary>
        public string DataFolder { get; set; }
        /// <summary>The app's generated Resource class (nested Id, String, Layout… classes of int fields).</summary>
        public Type ResourceType { get; set; }
        /// <summary>
        /// The app's resource folder: values/*.xml are read at boot, layout/ and animator/ when inflated. When null,
        /// &lt;AppContext.BaseDirectory&gt;/Resources if it exists (the app project copies its Resources there).
        /// </summary>
        public string ResourcesFolder { get; set; }
        /// <summary>Build.VERSION.SdkInt.</summary>
        public int SdkInt { get; set; } = 34;
        public string BuildDevice { get; set; } = "standin";
        public string BuildModel { get; set; } = "Stand-in Device";
        /// <summary>The soft keyboard's height; the window shrinks by it while the keyboard is shown.</summary>
        public int KeyboardHeightPixels { get; set; } = 800;
        /// <summary>The device's Firebase token; when null, one is made on first use and kept in the data folder.</summary>
        public string FirebaseToken { get; set; }
        public ISet<string> GrantedPermissions { get; set; } = new HashSet<string>();
        /// <summary>URI schemes that some app on the device opens (an implicit intent with another scheme is not handled).</summary>
        public ISet<string> OpenableSchemes { get; set; } = new HashSet<string> { "http", "https", "mailto", "tel" };
        /// <summary>Whether Android.Util.Log lines also go to standard error.</summary>
        public bool EchoLog { get; set; } = true;
    }

    /// <summary>Resource ids by kind and name (from the app's Resource class or added by the host) and their values.</summary>
    public sealed class ResourceTable
    {
        readonly Dictionary<int, (string Kind, string Name)> byId = new();
        readonly Dictionary<(string Kind, string Name), int> byName = new();
        readonly Dictionary<(string Kind, string Name), object> values = new();
        int nextId = 0x7f7f0000;

        /// <summary>Maps every int field of the nested classes (and of its base classes' nested classes): Resource.Id.x → ("id", "x").</summary>
        public void Register(Type resourceClass)
        {
            lock (this)
                for (var t = resourceClass; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var nested in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                        foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                            Map(nested.Name.ToLowerInvariant(), f.Name, (int)f.GetValue(null));
        }

        /// <summary>Reads values/*.xml under the resource folder: string, string-array, integer-array, color, integer, bool.</summary>
        public void LoadValues(string resourcesFolder)
        {
            string dir = Path.Combine(resourcesFolder, "values");
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                foreach (var e in XDocument.Load(file).Root.Elements())
                {
                    string kind = e.Name.LocalName switch
                    {
                        "string" or "color" or "integer" or "bool" => e.Name.LocalName,
                        "string-array" or "integer-array" or "array" => "array",
                        _ => null,
                    };
                    string name = (string)e.Attribute("name");
                    if (kind == null || name == null) continue;
                    Add(kind, name, kind == "array" ? e.Elements("item").Select(i => Unescape(i.Value)).ToArray() : Unescape(e.Value));
                }
        }

        /// <summary>The id of kind/name (a new one when unknown), setting its value when one is given.</summary>
        public int Add(string kind, string name, object value = null)
        {
            lock (this)
            {
                if (!byName.TryGetValue((kind, name), out int id)) Map(kind, name, id = nextId++);
                if (value != null) values[(kind, name)] = value;
                return id;
            }
        }

        public int IdOf(string kind, string name) { lock (this) return byName.TryGetValue((kind, name), out int id) ? id : 0; }
        public string NameOf(int id) { lock (this) return byId.TryGetValue(id, out var k) ? k.Name : null; }
        public string KindOf(int id) { lock (this) return byId.TryGetValue(id, out var k) ? k.Kind : null; }

        /// <summary>The value of an id of that kind, with "@kind/name" references followed; null when missing.</summary>
        internal object Get(int id, string kind)
        {
            lock (this)
            {
                if (!byId.TryGetValue(id, out var key) || key.Kind != kind || !values.TryGetValue(key, out var value)) return null;
                return value is string[] items ? items.Select(Resolve).ToArray() : Resolve(value as string);
            }
        }

        void Map(string kind, string name, int id) { byId[id] = (kind, name); byName[(kind, name)] = id; }

        string Resolve(string value)
        {
            for (int depth = 0; depth < 8 && value != null && value.StartsWith("@") && value.Contains('/'); depth++)
            {
                string[] parts = value.Substring(1).Split('/', 2);
                value = values.TryGetValue((parts[0], parts[1]), out var v) ? v as string : null;
            }
            return value;
        }

        static string Unescape(string raw)
        {
            string s = raw.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s.Substring(1, s.Length - 2);
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }

    /// <summary>A permission request the app made that waits for the host's answer.</summary>
    public sealed class PermissionRequest
    {
        internal PermissionRequest(Activity activity, string[] permissions, int requestCode) { Activity = activity; Permissions = permissions; RequestCode = requestCode; }
        public Activity Activity { get; }
        public string[] Permissions { get; }
        public int RequestCode { get; }
    }

    /// <summary>An analytics event the app logged (a screen set is a "screen_view" event).</summary>
    public sealed record AnalyticsEvent(string Name, IDictionary<string, string> Parameters)
    {
        public override string ToString() => Name + " {" + string.Join(", ", Parameters.Select(p => p.Key + "=" + p.Value)) + "}";
    }

    /// <summary>What the system shows for an implicit intent some other app handles (a browser, a mail app…).</summary>
    internal sealed class SystemActivity : Activity
    {
    }

    public sealed class Device : IDisposable
    {
        static readonly AsyncLocal<Device> flow = new AsyncLocal<Device>(OnFlowChanged);
        static Device current;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread uiThread;
        readonly List<Activity> stack = new List<Activity>();
        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly List<Intent> systemIntents = new List<Intent>();
        readonly List<Exception> crashes = new List<Exception>();
        readonly List<PermissionRequest> permissionRequests = new List<PermissionRequest>();
        readonly HashSet<string> granted;
        readonly Dictionary<string, Location> fixes = new Dictionary<string, Location>();
        readonly List<ILocationListener> locationRequests = new List<ILocationListener>();
        readonly LocationManager locationManager = new LocationManager();
        readonly NotificationManager notificationManager = new NotificationManager();
        readonly InputMethodManager inputMethodManager = new InputMethodManager();
        readonly List<AnalyticsEvent> analytics = new List<AnalyticsEvent>();
        readonly SortedSet<string> topics = new SortedSet<string>(StringComparer.Ordinal);
        int pending, busyPoolThreads, httpInFlight, queuedWork;
        bool keyboardShown, firebaseInitialized;
        Firebase.Messaging.FirebaseMessagingService messagingService;
        ExecutionContext uiContext;
        Exception unreportedCrash;

        static Device()
        {
            DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
        }

        Device(DeviceSettings settings)
        {
            Settings = settings;
            settings.DataFolder ??= Path.Combine(Path.GetTempPath(), "android-device-" + Guid.NewGuid().ToString("N"));
            settings.SigningCertificate ??= Encoding.ASCII.GetBytes("CN=Android Debug,O=Android,C=US");
            Directory.CreateDirectory(settings.DataFolder);
            granted = new HashSet<string>(settings.GrantedPermissions ?? new HashSet<string>());
            string bundled = Path.Combine(AppContext.BaseDirectory, "Resources");
            if (settings.ResourcesFolder == null && Directory.Exists(bundled)) settings.ResourcesFolder = bundled;
            if (settings.ResourceType != null) ResourceTable.Register(settings.ResourceType);
            if (settings.ResourcesFolder != null) ResourceTable.LoadValues(settings.ResourcesFolder);
            Resources = new Resources(ResourceTable, new DisplayMetrics
            {
                Density = settings.Density,
                DensityDpi = (DisplayMetricsDensity)settings.DensityDpi,
                ScaledDensity = settings.Density * settings.FontScale,
                WidthPixels = settings.WidthPixels,
                HeightPixels = settings.HeightPixels,
            });
            uiThread = new Thread(Loop) { IsBackground = true, Name = "main" };
        }

        // ---- boot and state --------------------------------------------------------------------------------------

        /// <summary>Starts a new device (ending the current one): application context, UI thread, MAUI platform layer.</summary>
        public static Device Boot(DeviceSettings settings = null)
        {
            current?.Shutdown();
            var device = new Device(settings ?? new DeviceSettings());
            Log.Clear();
            Log.Echo = device.Settings.EchoLog;
            current = device;
            device.uiThread.Start();
            device.Application = device.Invoke(() => new Application());
            MauiPlatform.Install(device);
            return device;
        }

        public static Device Current => current;
        internal static Device Require() => current ?? throw new InvalidOperationException("The Android device is not booted (AndroidHost.Device.Boot).");

        public DeviceSettings Settings { get; }
        public ResourceTable ResourceTable { get; } = new ResourceTable();
        public Application Application { get; private set; }
        public Resources Resources { get; }
        public PackageManager PackageManager { get; } = new PackageManager();
        /// <summary>How long the app must stay idle before RunUntilIdle returns (bridges short waits such as Task.Delay).</summary>
        public TimeSpan SettleTime { get; set; } = TimeSpan.FromMilliseconds(150);

        /// <summary>The id name of a view id (from the registered Resource class), or null.</summary>
        public string IdName(int id) => id == View.NoId || ResourceTable.KindOf(id) != "id" ? null : ResourceTable.NameOf(id);

        public void Shutdown()
        {
            queue.CompleteAdding();
            if (Thread.CurrentThread != uiThread) uiThread.Join(TimeSpan.FromSeconds(5));
            if (current == this) current = null;
        }

        public void Dispose() => Shutdown();

        // ---- UI thread --------------------------------------------------------------------------------------------

        internal Looper UiLooper { get; } = new Looper();
        internal bool IsUiThread => Thread.CurrentThread == uiThread;

        void Loop()
        {
            flow.Value = this;
            uiContext = ExecutionContext.Capture();
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); Traverse(); }
                catch (Exception ex) { Crash(ex); }
                finally { Interlocked.Decrement(ref pending); }
            }
        }

        /// <summary>
        /// After a UI task that changed some view tree: lays the top window out (the screen less the keyboard) and
        /// raises its GlobalLayout; when the handlers change the tree again, another pass follows (as on a device).
        /// </summary>
        void Traverse()
        {
            var window = Top?.WindowIfCreated;
            int generation = Volatile.Read(ref View.Generation);
            if (window == null || window.LaidOut == generation) return;
            window.LaidOut = generation;
            window.Layout(Settings.WidthPixels, Settings.HeightPixels - KeyboardHeight);
            window.Decor.ViewTreeObserver.DispatchOnGlobalLayout();
            if (Volatile.Read(ref View.Generation) != generation) Post(() => { });
        }

        /// <summary>Runs the action on the thread pool as work of the app (RunUntilIdle waits for it); an exception is a crash.</summary>
        internal void RunInBackground(Action action)
        {
            // Counted from now, not only once a pool thread takes it: a busy pool can start it late.
            Interlocked.Increment(ref queuedWork);
            Action work = () => Task.Run(() => { Interlocked.Decrement(ref queuedWork); try { action(); } catch (Exception ex) { Crash(ex); } });
            if (flow.Value == this || uiContext == null) work();
            else ExecutionContext.Run(uiContext.CreateCopy(), _ => work(), null);
        }

        /// <summary>Counts work of the app that RunUntilIdle cannot see otherwise (an image load between its awaits) until EndWork.</summary>
        internal void BeginWork() => Interlocked.Increment(ref queuedWork);
        internal void EndWork() => Interlocked.Decrement(ref queuedWork);

        internal void Crash(Exception ex)
        {
            lock (crashes) { crashes.Add(ex); unreportedCrash ??= ex; }
            Log.Error("AndroidRuntime", "FATAL EXCEPTION: main\n" + ex);
        }

        internal void Post(Action action)
        {
            Interlocked.Increment(ref pending);
            // After shutdown the queue takes nothing more: a late post (an image load finishing…) is dropped.
            bool added;
            try { added = queue.TryAdd(action); } catch (InvalidOperationException) { added = false; }
            if (!added) Interlocked.Decrement(ref pending);
        }

        internal void PostDelayed(Action action, TimeSpan delay)
        {
            Timer timer = null;
            timer = new Timer(_ => { timer.Dispose(); Post(action); });
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        internal void RunOnUiThread(Action action) { if (IsUiThread) action(); else Post(action); }

        /// <summary>Runs the function on the UI thread and waits for it (at most 30 s); its exception is rethrown here.</summary>
        public T Invoke<T>(Func<T> function)
        {
            if (IsUiThread) return function();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() => { try { done.SetResult(function()); } catch (Exception ex) { done.SetException(ex); } });
            if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30))) throw new TimeoutException("The UI thread is busy.");
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        /// <summary>
        /// Waits (at most timeout, 10 s by default) until the UI queue is empty, no thread-pool work started by the app is
        /// running, no HTTP request of the app is in flight, and this has held for SettleTime. Throws when the app crashed
        /// on the UI thread since the last call. False on timeout.
        /// </summary>
        public bool RunUntilIdle(TimeSpan? timeout = null)
        {
            if (IsUiThread) throw new InvalidOperationException("RunUntilIdle cannot run on the UI thread.");
            var clock = Stopwatch.StartNew();
            TimeSpan limit = timeout ?? TimeSpan.FromSeconds(10);
            TimeSpan? idleSince = null;
            while (true)
            {
                ThrowCrash();
                int self = flow.Value == this && Thread.CurrentThread.IsThreadPoolThread ? 1 : 0;
                bool idle = Volatile.Read(ref pending) == 0 && Volatile.Read(ref queuedWork) == 0 && Volatile.Read(ref busyPoolThreads) <= self && Volatile.Read(ref httpInFlight) <= 0;
                if (!idle) idleSince = null;
                else if (idleSince == null) idleSince = clock.Elapsed;
                else if (clock.Elapsed - idleSince >= SettleTime) { ThrowCrash(); return true; }
                if (clock.Elapsed > limit) { ThrowCrash(); return false; }
                Thread.Sleep(5);
            }
        }

        void ThrowCrash()
        {
            Exception ex;
            lock (crashes) { ex = unreportedCrash; unreportedCrash = null; }
            if (ex != null) throw new InvalidOperationException("The app crashed on the UI thread: " + ex.Message, ex);
        }

        public IReadOnlyList<Exception> Crashes { get { lock (crashes) return crashes.ToArray(); } }
        public IReadOnlyList<string> LogLines => Log.Lines();

        static void OnFlowChanged(AsyncLocalValueChangedArgs<Device> args)
        {
            if (!args.ThreadContextChanged || !Thread.CurrentThread.IsThreadPoolThread) return;
            if (args.PreviousValue != null) Interlocked.Decrement(ref args.PreviousValue.busyPoolThreads);
            if (args.CurrentValue != null) Interlocked.Increment(ref args.CurrentValue.busyPoolThreads);
        }

        sealed class UiContext : SynchronizationContext
        {
            readonly Device device;
            public UiContext(Device device) { this.device = device; }
            public override void Post(SendOrPostCallback d, object state) => device.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => device.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Counts the app's HTTP requests in flight (HttpClient's diagnostic events, in the app's flow).</summary>
        sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listener.Subscribe(this, name => name == "System.Net.Http.Request" || name == "System.Net.Http.Response");
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                var device = flow.Value;
                if (device == null) return;
                if (e.Key == "System.Net.Http.Request") Interlocked.Increment(ref device.httpInFlight);
                else Interlocked.Decrement(ref device.httpInFlight);
            }

            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        // ---- activities -------------------------------------------------------------------------------------------

        /// <summary>Starts TActivity (with the intent's action, data and extras when given) and runs OnCreate, OnStart, OnResume.</summary>
        public TActivity Start<TActivity>(Intent intent = null) where TActivity : Activity
            => (TActivity)Start((intent ?? new Intent()).SetClass(Application, typeof(TActivity)));

        /// <summary>Starts the intent's activity (or shows the system app of an implicit intent) and waits for its lifecycle.</summary>
        public Activity Start(Intent intent)
        {
            if (intent.ActivityType == null) CheckSystemIntent(intent);
            return Invoke(() => Launch(intent));
        }

        /// <summary>The app's topmost activity (not a system app shown above it); null when none.</summary>
        public Activity CurrentActivity { get { lock (stack) return stack.LastOrDefault(a => a is not SystemActivity && !a.IsFinishing); } }
        public IReadOnlyList<Activity> Activities { get { lock (stack) return stack.ToArray(); } }
        /// <summary>Implicit intents the system handed to other apps (browser, mail…), oldest first.</summary>
        public IReadOnlyList<Intent> SystemIntents { get { lock (systemIntents) return systemIntents.ToArray(); } }

        Activity Top { get { lock (stack) return stack.LastOrDefault(); } }

        internal void StartActivity(Intent intent)
        {
            if (intent.ActivityType == null) CheckSystemIntent(intent);
            Post(() => Launch(intent));
        }

        void CheckSystemIntent(Intent intent)
        {
            string scheme = intent.Data?.Scheme?.ToLowerInvariant();
            if (scheme == null || !Settings.OpenableSchemes.Contains(scheme)) throw new ActivityNotFoundException("No Activity found to handle " + intent);
            lock (systemIntents) systemIntents.Add(intent);
        }

        /// <summary>Creates, starts and resumes the activity; with ClearTask the activities below it finish.</summary>
        Activity Launch(Intent intent)
        {
            Activity activity;
            try { activity = intent.ActivityType == null ? new SystemActivity() : (Activity)Activator.CreateInstance(intent.ActivityType); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
            activity.Intent = intent;
            Activity previous = Top;
            Activity[] below;
            lock (stack) { below = stack.ToArray(); stack.Add(activity); }
            if (previous?.Resumed == true) previous.PerformPause();
            activity.PerformCreate(null);
            if (!activity.IsFinishing) activity.PerformStart(false);
            if (!activity.IsFinishing) activity.PerformResume();
            if (previous?.Started == true && Top != previous) previous.PerformStop();
            if (intent.Flags.HasFlag(ActivityFlags.ClearTask)) foreach (var old in below) old.Finish();
            return activity;
        }

        internal void FinishActivity(Activity activity)
        {
            bool wasTop;
            lock (stack)
            {
                if (!stack.Contains(activity)) return;
                wasTop = stack[^1] == activity;
            }
            if (activity.Resumed) activity.PerformPause();
            lock (stack) stack.Remove(activity);
            var top = Top;
            if (wasTop && top != null && !top.IsFinishing)
            {
                if (!top.Started) top.PerformStart(true);
                top.PerformResume();
            }
            if (activity.Started) activity.PerformStop();
            activity.PerformDestroy();
            lock (dialogs) dialogs.RemoveAll(d => d.Context == activity);
        }

        /// <summary>The window's content fills the screen (less the keyboard).</summary>
        internal void Attach(Activity activity) => activity.Window.Layout(Settings.WidthPixels, Settings.HeightPixels - KeyboardHeight);

        internal Java.Lang.Object GetSystemService(string name) => name switch
        {
            Context.LocationService => locationManager,
            Context.NotificationService => notificationManager,
            Context.InputMethodService => inputMethodManager,
            _ => null,
        };

        /// <summary>The back stack entry names of the top activity's fragment manager, bottom first.</summary>
        public IReadOnlyList<string> BackStackNames => Invoke(() =>
        {
            var fragments = (Top as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager;
            return (IReadOnlyList<string>)Enumerable.Range(0, fragments?.BackStackEntryCount ?? 0).Select(i => fragments.GetBackStackEntryAt(i).Name).ToArray();
        });

        // ---- soft keyboard ----------------------------------------------------------------------------------------

        public bool KeyboardShown => keyboardShown;
        public int KeyboardHeight => keyboardShown ? Settings.KeyboardHeightPixels : 0;

        void ShowKeyboard() { if (!keyboardShown) { keyboardShown = true; View.Changed(); } }

        /// <summary>Hides the keyboard when the window is the top activity's; true when it was shown.</summary>
        internal bool HideKeyboard(Window window)
        {
            if (!keyboardShown || window == null || window != Top?.WindowIfCreated) return false;
            keyboardShown = false;
            View.Changed();
            return true;
        }

        // ---- notifications ----------------------------------------------------------------------------------------

        /// <summary>Posted notifications, oldest first.</summary>
        public IReadOnlyList<Notification> Notifications => notificationManager.Posted.Select(p => p.Notification).ToArray();
        public IReadOnlyList<NotificationChannel> NotificationChannels => notificationManager.Channels;

        /// <summary>Opens the notification with that title (the latest when null): sends its content intent; a OneShot one works once.</summary>
        public Activity OpenNotification(string title = null)
        {
            var notification = Notifications.LastOrDefault(n => title == null || n.Title == title) ?? throw new InvalidOperationException($"No notification '{title}' is posted.");
            var content = notification.ContentIntent ?? throw new InvalidOperationException("The notification has no content intent.");
            lock (content)
            {
                if (content.Sent && content.Flags.HasFlag(PendingIntentFlags.OneShot)) throw new InvalidOperationException("The PendingIntent was canceled (OneShot, already sent).");
                content.Sent = true;
            }
            return Start(content.Intent);
        }

        // ---- Play services and Firebase ---------------------------------------------------------------------------

        /// <summary>What GoogleApiAvailability.IsGooglePlayServicesAvailable answers (ConnectionResult.Success by default).</summary>
        public int PlayServicesStatus { get; set; } = Android.Gms.Common.ConnectionResult.Success;
        public IReadOnlyCollection<string> Topics { get { lock (topics) return topics.ToArray(); } }
        public IReadOnlyList<AnalyticsEvent> AnalyticsEvents { get { lock (analytics) return analytics.ToArray(); } }
        internal void Subscribe(string topic) { lock (topics) topics.Add(topic); }
        internal void LogAnalytics(string name, IDictionary<string, string> parameters) { lock (analytics) analytics.Add(new AnalyticsEvent(name, parameters)); }

        string TokenFile => Path.Combine(Settings.DataFolder, "firebase_token");

        /// <summary>The device's Firebase token (made once and kept in the data folder).</summary>
        public string FirebaseToken
        {
            get
            {
                lock (analytics)
                {
                    if (Settings.FirebaseToken != null) return Settings.FirebaseToken;
                    if (!File.Exists(TokenFile)) File.WriteAllText(TokenFile, Guid.NewGuid().ToString("N").Substring(0, 11) + ":APA91b" + Convert.ToHexString(Guid.NewGuid().ToByteArray()));
                    return Settings.FirebaseToken = File.ReadAllText(TokenFile);
                }
            }
        }

        /// <summary>On the first FirebaseApp.InitializeApp with no token yet, the app's messaging service gets it (after the current UI task, on the pool).</summary>
        internal void FirebaseInitialized()
        {
            bool fresh;
            lock (analytics)
            {
                if (firebaseInitialized) return;
                firebaseInitialized = true;
                fresh = Settings.FirebaseToken == null && !File.Exists(TokenFile);
            }
            string token = FirebaseToken;
            if (fresh && MessagingServiceType() != null) Post(() => { var service = MessagingService(); RunInBackground(() => service.OnNewToken(token)); });
        }

        /// <summary>The app's messaging service (the subclass of FirebaseMessagingService in the app), or null.</summary>
        static Type MessagingServiceType()
        {
            var app = current?.Settings.ResourceType?.Assembly;
            var assemblies = (app != null ? new[] { app } : Array.Empty<Assembly>()).Concat(AppDomain.CurrentDomain.GetAssemblies()).Where(a => a != typeof(Device).Assembly);
            return assemblies.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); } })
                .FirstOrDefault(t => t.IsSubclassOf(typeof(Firebase.Messaging.FirebaseMessagingService)) && !t.IsAbstract);
        }

        Firebase.Messaging.FirebaseMessagingService MessagingService() => Invoke(() =>
        {
            if (messagingService != null) return messagingService;
            var type = MessagingServiceType() ?? throw new InvalidOperationException("The app has no FirebaseMessagingService.");
            messagingService = (Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(type);
            messagingService.OnCreate();
            return messagingService;
        });

        /// <summary>Delivers a push message to the app's messaging service (created once), whose OnMessageReceived runs on the thread pool. A null title and body make a data-only message.</summary>
        public void DeliverPush(string title, string body, IDictionary<string, string> data = null)
        {
            var service = MessagingService();
            var message = new Firebase.Messaging.RemoteMessage("0:" + DateTime.UtcNow.Ticks.ToString("x"), title, body, data);
            RunInBackground(() => service.OnMessageReceived(message));
        }

        // ---- dialogs ----------------------------------------------------------------------------------------------

        public IReadOnlyList<Dialog> Dialogs { get { lock (dialogs) return dialogs.ToArray(); } }
        internal void DialogShown(Dialog dialog) { lock (dialogs) dialogs.Add(dialog); }
        internal void DialogDismissed(Dialog dialog) { lock (dialogs) dialogs.Remove(dialog); }
        Dialog TopDialog { get { lock (dialogs) return dialogs.LastOrDefault(); } }

        /// <summary>Sets the date of the open date picker (clamped to its limits, as the picker does); returns the date it shows.</summary>
        public DateTime SetDate(DateTime date) => Invoke(() =>
        {
            if (TopDialog is not DatePickerDialog dialog) throw new InvalidOperationException("No date picker is open.");
            dialog.DatePicker.UpdateDate(date.Year, date.Month - 1, date.Day);
            return new DateTime(dialog.DatePicker.Year, dialog.DatePicker.Month + 1, dialog.DatePicker.DayOfMonth);
        });

        /// <summary>Presses a button of the top dialog by its text or kind (positive, negative, neutral), or one of its items by text.</summary>
        public void PressDialogButton(string textOrKind) => Invoke(() =>
        {
            if (TopDialog is not AlertDialog dialog) throw new InvalidOperationException("No dialog is open.");
            var button = dialog.Buttons.FirstOrDefault(b => b.Text == textOrKind);
            if (button.Text == null) button = dialog.Buttons.FirstOrDefault(b => string.Equals(b.Kind.ToString(), textOrKind, StringComparison.OrdinalIgnoreCase));
            if (button.Text != null) { dialog.Click((int)button.Kind); return; }
            int item = dialog.Items == null ? -1 : Array.IndexOf(dialog.Items, textOrKind);
            if (item < 0) throw new InvalidOperationException($"The dialog has no button or item '{textOrKind}'.");
            dialog.Click(item);
        });

        // ---- permissions ------------------------------------------------------------------------------------------

        public bool IsGranted(string permission) { lock (granted) return granted.Contains(permission); }
        public void Grant(string permission) { lock (granted) granted.Add(permission); }
        public void Revoke(string permission) { lock (granted) granted.Remove(permission); }
        public IReadOnlyList<PermissionRequest> PermissionRequests { get { lock (permissionRequests) return permissionRequests.ToArray(); } }

        internal void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var request = new PermissionRequest(activity, permissions, requestCode);
            if (permissions.All(IsGranted)) Post(() => Deliver(request));
            else lock (permissionRequests) permissionRequests.Add(request);
        }

        /// <summary>Answers the oldest pending request; the activity's OnRequestPermissionsResult runs on the UI thread.</summary>
        public void AnswerPermission(bool grant)
        {
            PermissionRequest request;
            lock (permissionRequests)
            {
                request = permissionRequests.FirstOrDefault() ?? throw new InvalidOperationException("No permission request is pending.");
                permissionRequests.RemoveAt(0);
            }
            if (grant) foreach (string p in request.Permissions) Grant(p);
            Post(() => Deliver(request));
        }

        void Deliver(PermissionRequest r)
            => r.Activity.OnRequestPermissionsResult(r.RequestCode, r.Permissions, r.Permissions.Select(p => IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray());

        // ---- location ---------------------------------------------------------------------------------------------

        void CheckLocationPermission()
        {
            if (!IsGranted(Android.Manifest.Permission.AccessFineLocation) && !IsGranted(Android.Manifest.Permission.AccessCoarseLocation))
                throw new Java.Lang.SecurityException("Location access needs ACCESS_FINE_LOCATION or ACCESS_COARSE_LOCATION.");
        }

        internal Location LastKnownLocation(string provider)
        {
            CheckLocationPermission();
            lock (fixes) return fixes.TryGetValue(provider, out var l) ? new Location(l) : null;
        }

        internal void RequestSingleLocation(ILocationListener listener)
        {
            CheckLocationPermission();
            lock (locationRequests) locationRequests.Add(listener);
        }

        internal void RemoveLocationRequest(ILocationListener listener)
        {
            lock (locationRequests) locationRequests.Remove(listener);
        }

        /// <summary>Sets the provider's last fix (time defaults to now) and answers the pending single-update requests on the UI thread; returns how many.</summary>
        public int SetLocation(string provider, double latitude, double longitude, DateTime? time = null)
        {
            var fix = new Location(provider) { Latitude = latitude, Longitude = longitude, Time = new DateTimeOffset((time ?? DateTime.UtcNow).ToUniversalTime()).ToUnixTimeMilliseconds() };
            lock (fixes) fixes[provider] = fix;
            ILocationListener[] listeners;
            lock (locationRequests) { listeners = locationRequests.ToArray(); locationRequests.Clear(); }
            foreach (var l in listeners) Post(() => l.OnLocationChanged(new Location(fix)));
            return listeners.Length;
        }

        // ---- input ------------------------------------------------------------------------------------------------

        /// <summary>
        /// Taps a view on screen by id name (or, failing that, by its text). A text field not yet focused takes the focus
        /// (and the keyboard shows); otherwise the view is clicked (a check box or radio toggles first). False when
        /// disabled or nothing handled it.
        /// </summary>
        public bool Tap(string idNameOrText) => Invoke(() => TapNow(Find(idNameOrText)));
        public bool Tap(View view) => Invoke(() => TapNow(view));

        /// <summary>
        /// Types into a text field on screen (by id name or text) as a user does: focuses it first as a tap does, clears
        /// it (one TextChanged), then types each character at the cursor (one TextChanged each). A view that is not an
        /// edit field just has its text replaced. False when it is disabled or focusing it did not leave it focused (its
        /// focus handler opened a dialog…).
        /// </summary>
        public bool Type(string idNameOrText, string text) => Invoke(() =>
        {
            if (Find(idNameOrText) is not TextView field) throw new InvalidOperationException($"'{idNameOrText}' is not a text field.");
            if (!field.Enabled) return false;
            if (field is not EditText) { field.Text = text; return true; }
            if (!field.IsFocused && !(Focus(field) && field.IsFocused && OnScreen(field))) return false;
            if (field.Text.Length > 0) field.Text = "";
            foreach (char c in text ?? "") field.Insert(c);
            return true;
        });

        /// <summary>The keyboard's action key on a text field on screen (ImeAction.Next…): raises EditorAction; true when handled.</summary>
        public bool PressEditorAction(string idName, ImeAction action) => Invoke(() =>
        {
            var field = Find(idName) as TextView ?? throw new InvalidOperationException($"'{idName}' is not a text field.");
            if (!OnScreen(field)) throw new InvalidOperationException($"{Describe(field)} is not on screen.");
            return field.OnEditorAction(action);
        });

        /// <summary>Swipes a pager on screen to the page (clamped to its pages); returns the current page.</summary>
        public int Swipe(string idName, int page) => Invoke(() =>
        {
            if (Find(idName) is not AndroidX.ViewPager.Widget.ViewPager pager) throw new InvalidOperationException($"'{idName}' is not a pager.");
            if (!OnScreen(pager)) throw new InvalidOperationException($"{Describe(pager)} is not on screen.");
            pager.CurrentItem = page;
            return pager.CurrentItem;
        });

        /// <summary>Back: cancels a cancelable dialog, else denies a pending permission request, else hides the keyboard, else OnBackPressed (a system app just closes).</summary>
        public void Back() => Invoke(() =>
        {
            var dialog = TopDialog;
            if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); return; }
            if (PermissionRequests.Count > 0) { AnswerPermission(false); return; }
            var top = Top;
            if (HideKeyboard(top?.WindowIfCreated)) return;
            if (top is SystemActivity) top.Finish();
            else top?.OnBackPressed();
        });

        bool TapNow(View view)
        {
            if (!OnScreen(view)) throw new InvalidOperationException($"{Describe(view)} is not on screen" + (TopDialog != null ? " (a dialog is open)." : "."));
            if (!view.Enabled) return false;
            if (view is EditText && !view.IsFocused) return Focus(view);
            return view.PerformClick();
        }

        /// <summary>Focuses a text field as a touch does (false when it cannot take focus); the keyboard shows when it keeps the focus.</summary>
        bool Focus(View field)
        {
            if (!field.RequestFocus()) return false;
            if (field.IsFocused && TopDialog == null) ShowKeyboard();
            return true;
        }

        /// <summary>Visible, and in the top dialog's view when a dialog is open, else in the top activity's window.</summary>
        bool OnScreen(View view)
        {
            View root = view;
            for (View v = view; v != null; v = v.Parent as View)
            {
                if (v.Visibility != ViewStates.Visible) return false;
                root = v;
            }
            return root == ScreenRoot;
        }

        View ScreenRoot => TopDialog is Dialog d ? (d as AlertDialog)?.View : Top?.WindowIfCreated?.DecorView;

        /// <summary>The visible view with that id name (else one that is not visible), else a visible text view showing that text.</summary>
        View Find(string idNameOrText)
        {
            View root = ScreenRoot;
            int id = ResourceTable.IdOf("id", idNameOrText);
            View found = id != 0 ? Visible(root).FirstOrDefault(v => v.Id == id) ?? root?.FindViewById(id) : null;
            found ??= Visible(root).FirstOrDefault(v => v is TextView t && t.Text == idNameOrText);
            return found ?? throw new InvalidOperationException($"No view '{idNameOrText}' on screen.");
        }

        static IEnumerable<View> Visible(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible) yield break;
            yield return view;
            foreach (var child in view.Children) foreach (var v in Visible(child)) yield return v;
        }

        // ---- rendering --------------------------------------------------------------------------------------------

        /// <summary>
        /// The screen as text: "activity Name" (or "system: intent"), one line per visible view of its content indented
        /// by depth, plain layout containers of layout files without an id left out ("id Type "text"", "hint=…" for an empty field, "checked"/"unchecked", "image=… tint=…", "indeterminate",
        /// "focused", "(disabled)"), then each open dialog ("date picker yyyy-MM-dd" for a date picker) with its buttons,
        /// each pending permission request, "keyboard" while the soft keyboard shows, and each posted notification
        /// ("notification "title" "text"").
        /// </summary>
        public string Render() => Invoke(() =>
        {
            var sb = new StringBuilder();
            var top = Top;
            if (top == null) sb.AppendLine("(no activity)");
            else if (top is SystemActivity) sb.AppendLine("system: " + top.Intent);
            else { sb.AppendLine("activity " + top.GetType().Name); RenderView(sb, top.ContentView, 1); }
            foreach (var dialog in Dialogs.OfType<AlertDialog>())
            {
                if (dialog is DatePickerDialog picker) sb.AppendLine($"date picker {picker.DatePicker.Year:D4}-{picker.DatePicker.Month + 1:D2}-{picker.DatePicker.DayOfMonth:D2}");
                else sb.AppendLine("dialog" + (string.IsNullOrEmpty(dialog.Title) ? "" : " " + Quote(dialog.Title)));
                if (!string.IsNullOrEmpty(dialog.Message)) sb.AppendLine("  message " + Quote(dialog.Message));
                foreach (string item in dialog.Items ?? Array.Empty<string>()) sb.AppendLine("  item " + Quote(item));
                RenderView(sb, dialog.View, 1);
                if (dialog.Buttons.Count > 0) sb.AppendLine("  buttons " + string.Join(" ", dialog.Buttons.Select(b => "[" + b.Text + "]")));
            }
            foreach (var request in PermissionRequests) sb.AppendLine("permission request " + string.Join(", ", request.Permissions));
            if (keyboardShown) sb.AppendLine("keyboard");
            foreach (var n in Notifications) sb.AppendLine("notification " + Quote(n.Title) + " " + Quote(n.Text));
            return sb.ToString();
        });

        /// <summary>A plain layout container from a layout file, without an id, takes no line: its children stand at its depth.</summary>
        void RenderView(StringBuilder sb, View view, int depth)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return;
            bool plain = view.Inflated && IdName(view.Id) == null && (view.GetType() == typeof(FrameLayout) || view.GetType() == typeof(LinearLayout)
                || view.GetType() == typeof(RelativeLayout) || view.GetType() == typeof(ScrollView) || view.GetType() == typeof(HorizontalScrollView));
            if (!plain) sb.Append(' ', depth * 2).AppendLine(Describe(view));
            foreach (var child in view.Children) RenderView(sb, child, plain ? depth : depth + 1);
        }

        string Describe(View view)
        {
            var parts = new List<string>();
            if (IdName(view.Id) is string name) parts.Add(name);
            parts.Add(view.GetType().Name);
            if (view is TextView text)
            {
                parts.Add(Quote(text.Text));
                if (text.Text.Length == 0 && !string.IsNullOrEmpty(text.Hint)) parts.Add("hint=" + Quote(text.Hint));
            }
            if (view is CompoundButton compound) parts.Add(compound.Checked ? "checked" : "unchecked");
            if (view is ImageView image) parts.Add("image=" + (image.Drawable?.ToString() ?? "none") + (image.Tint is string tint ? " tint=" + tint : ""));
            if (view is ProgressBar { Indeterminate: true }) parts.Add("indeterminate");
            if (view.IsFocused) parts.Add("focused");
            if (!view.Enabled) parts.Add("(disabled)");
            return string.Join(" ", parts);
        }

        static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"") + "\"";
    }
}
