// Stand-in for the Xamarin.Forms Android platform (what the Android head does for the app), with
// no drawing: platform services, the system resources, enabling every page and view that joins the
// application's tree (LoadApplication), finishing scroll requests, and showing alerts and action sheets by recording
// them and answering with what a run or test queued before.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DeviceStubs
{
    public class Dialog
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public List<string> Buttons { get; set; }
    }

    public static class Platform
    {
        /// <summary>Every alert and action sheet shown, in order.</summary>
        public static List<Dialog> Shown { get; } = new List<Dialog>();

        /// <summary>Answers for the next dialogs: a bool for an alert, a button's text for an action sheet.</summary>
        public static Queue<object> Answers { get; } = new Queue<object>();

        static bool initialized;

        /// <summary>The app's main thread: the thread that called Init, running the work posted to it while it pumps.</summary>
        internal static readonly MainThread Main = new MainThread();

        /// <summary>
        /// Makes the calling thread the main thread (work left from before is dropped), and sets up
        /// the platform once.
        /// </summary>
        public static void Init()
        {
            Main.Start();
            Device.PlatformServices = new PlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            if (initialized) return;
            initialized = true;
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Platform), Page.AlertSignalName, (page, args) =>
            {
                var buttons = new List<string> { args.Accept, args.Cancel };
                buttons.RemoveAll(b => b == null);
                var answer = Next(new Dialog { Title = args.Title, Message = args.Message, Buttons = buttons });
                args.SetResult(answer is bool b && b);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Platform), Page.ActionSheetSignalName, (page, args) =>
            {
                var buttons = new List<string>(args.Buttons ?? new string[0]);
                if (args.Destruction != null) buttons.Insert(0, args.Destruction);
                if (args.Cancel != null) buttons.Add(args.Cancel);
                var answer = Next(new Dialog { Title = args.Title, Buttons = buttons });
                args.SetResult(answer as string);
            });
        }

        /// <summary>Runs the work posted to the main thread for this long; the caller must be the main thread.</summary>
        public static void Pump(TimeSpan time) => Main.Pump(time);

        static object Next(Dialog dialog)
        {
            lock (Shown)
            {
                Shown.Add(dialog);
                return Answers.Count > 0 ? Answers.Dequeue() : null;
            }
        }

        /// <summary>
        /// What the activity's LoadApplication does: the application's tree, and everything that
        /// joins it later, is enabled, so the pages' dialogs and scroll requests are answered.
        /// </summary>
        public static void LoadApplication(Application app)
        {
            app.DescendantAdded += (sender, e) => Enable(e.Element);
            // A new main page joins the tree without DescendantAdded.
            app.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage)) EnableTree(app.MainPage);
            };
            EnableTree(app.MainPage);
        }

        static void EnableTree(Element root)
        {
            foreach (var element in new[] { root }.Concat(root.Descendants()).ToList())
                Enable(element);
        }

        static void Enable(Element element)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
            {
                visual.IsPlatformEnabled = true;
                if (visual is ScrollView scroll)
                {
                    ((IScrollViewController)scroll).ScrollToRequested += (s, e) => ((IScrollViewController)scroll).SendScrollFinished();
                }
            }
        }
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Platform.Main.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Platform.Main.Post(_ => action(), null);

        public Ticker CreateTicker() => new StandTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLowerInvariant();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Large: return 22;
                default: return 16;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
                return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new StorageFolder();

        public void OpenUriAction(Uri uri) { }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Platform.Main.Post(__ => { if (!callback()) timer.Dispose(); }, null), null, interval, interval);
        }

        public void QuitApplication() { }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
    }

    /// <summary>The main thread's queue, as the Android looper: posted work, and the continuations of awaits begun on it.</summary>
    class MainThread : SynchronizationContext
    {
        BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        Thread thread;

        public bool IsCurrent => Thread.CurrentThread == thread;

        public void Start()
        {
            thread = Thread.CurrentThread;
            queue = new BlockingCollection<(SendOrPostCallback, object)>();
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public void Pump(TimeSpan time)
        {
            var end = DateTime.UtcNow + time;
            for (var left = time; left > TimeSpan.Zero; left = end - DateTime.UtcNow)
            {
                if (queue.TryTake(out var work, left))
                    work.Item1(work.Item2);
            }
        }
    }

    /// <summary>The app's cache folder (UriImageSource keeps downloaded images there), under the temporary folder.</summary>
    class StorageFolder : IIsolatedStorageFile
    {
        static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "school-app-cache")).FullName;

        static string Full(string path) => Path.Combine(Root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    class StandTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer() => timer = new Timer(_ => Platform.Main.Post(__ => SendSignals(), null), null, 16, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }
}
