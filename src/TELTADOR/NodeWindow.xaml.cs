/*
 * Runs the window for a background node: StartBackend creates a NodeBridge whose state, progress,
 * activity and exit callbacks are posted onto the UI thread and redraw the node, mining and wallet
 * cards from the latest state snapshot. User commands go out through Guard or WalletCommand, which
 * set busy, show a status line and report any failure in a dialog. RefreshActions and
 * UpdateWalletActions recompute enabled flags and hints from the shared fields ready, connected,
 * syncing, busy, stopped, closing, isMining and the wallet flags, so each state change ends by
 * calling them. A preview path instead seeds state from JSON files, renders off-screen and writes
 * a PNG.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace TELTADOR;

public sealed partial class NodeWindow : Window
{
    /// <summary>
    /// Numeric formatting below uses this fixed culture, so thousands separators and decimal points
    /// do not follow the user's locale.
    /// </summary>
    static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Null until StartBackend succeeds and again after OnClosing disposes it; every command path
    /// checks it before sending.
    /// </summary>
    NodeBridge? bridge;
    readonly IntPtr Hwnd;
    /// <summary>
    /// Clone of the last state. Before the first state arrives it is a default element, which
    /// TextOf treats as having no properties and so returns "".
    /// </summary>
    JsonElement latest;
    /// <summary>
    /// ready turns true on the first ApplyState; syncing starts true so the spinner shows at
    /// launch; stopped is set by StopBackend and never cleared; busy lets only one guarded command
    /// run at a time.
    /// </summary>
    bool ready, connected, syncing = true, closing, stopped, busy;
    bool isMining;
    /// <summary>
    /// progressText and progressHeight come from ApplyProgress and take precedence over the normal
    /// sync line and height; actionText is the hint shown while a guarded command runs.
    /// </summary>
    string? progressText, progressHeight, actionText;
    /// <summary>
    /// The node's last reported config values. Controls are overwritten only when the node's value
    /// changes, so unsaved edits survive repeated identical state updates.
    /// </summary>
    string? lastMode, lastPool, lastWorker;
    int lastThreads;
    /// <summary>
    /// Cached DPI so SizeLimits resets the minimum size only when the monitor DPI actually changes.
    /// </summary>
    uint lastDpi;
    /// <summary>
    /// The head TextBlock is only reassigned when the hash differs from this value.
    /// </summary>
    string lastHead = "";
    /// <summary>
    /// Wallet card elements are built in code (see BuildWallet) and updated by UpdateWallet and
    /// UpdateWalletActions.
    /// </summary>
    readonly TextBlock balanceLabel = new() { Text="Address balance", FontWeight=Microsoft.UI.Text.FontWeights.SemiBold }, walletStatus = new(){FontSize=13,Opacity=.72,VerticalAlignment=VerticalAlignment.Center}, total = new()
    {
        Text = "—",
        FontSize = 32,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
    }, savedPayout = new(){Visibility=Visibility.Collapsed,FontSize=13,TextWrapping=TextWrapping.Wrap,IsTextSelectionEnabled=true}, hint = new() { FontSize = 13, Opacity = .8, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    readonly ProgressRing actionSpinner = new() { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed, Margin = new(0, 0, 8, 0) };
    /// <summary>
    /// Shows the node's current address; it is read-only while a wallet is open, otherwise the user
    /// may type a mining address here.
    /// </summary>
    readonly TextBox address = new()
    {
        PlaceholderText = "Open a wallet or enter a public mining address",
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        MaxLength = 256,
        TextWrapping = TextWrapping.Wrap,
        FontFamily = new("Consolas"),
        FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// With the Committed trigger, SelectionChanged fires only when the user commits a choice, not
    /// while moving through the open list.
    /// </summary>
    readonly ComboBox addressBook = new() { HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Center,IsTextSearchEnabled=true,SelectionChangedTrigger=ComboBoxSelectionChangedTrigger.Committed };
    readonly Button access = WalletButton("WalletAccess","Create wallet","\uE710"), pay = WalletButton("WalletSend","Send","\uE724");
    readonly HyperlinkButton viewPayment = new() { Content = "View payment",Visibility=Visibility.Collapsed,HorizontalAlignment=HorizontalAlignment.Right };
    /// <summary>
    /// Each button gets a fixed automation id; its automation name doubles as the current label
    /// that SetWalletButton compares against.
    /// </summary>
    readonly Button copy = WalletButton("WalletCopy","Copy","\uE8C8"), rename = WalletButton("WalletRename","Rename","\uE70F"), newAddress = WalletButton("WalletNewAddress","New address","\uE710"), open = WalletButton("WalletOpen","Open wallet","\uE8DA"), reopen = WalletButton("WalletReopen","Reopen last wallet"), export = WalletButton("WalletExport","Export wallet","\uE896"), closeWallet = WalletButton("WalletClose","Close wallet");
    readonly HyperlinkButton online = new() { Content = "Open online wallet ↗" };
    /// <summary>
    /// Full addresses in the same order as the display rows in addressLabels, so index i in either
    /// list and addressBook.SelectedIndex all refer to the same address.
    /// </summary>
    readonly List<string> knownAddresses = [];
    readonly System.Collections.ObjectModel.ObservableCollection<string> addressLabels = [];
    readonly Grid addressPicker = new();
    string? lastAddress;
    /// <summary>
    /// While true, the address TextChanged and addressBook SelectionChanged handlers ignore changes
    /// made by UpdateWallet itself.
    /// </summary>
    bool hasWallet, unlocked, updatingAddresses;

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr hwnd);
    /// <summary>
    /// Converts device-independent units to physical pixels at the window's current DPI; for
    /// example, 1100 at 144 DPI gives 1100 × 144 / 96 = 1650.
    /// </summary>
    int Pixels(double dips) => (int)Math.Round(dips * GetDpiForWindow(Hwnd) / 96d);

    internal NodeWindow()
    {
        InitializeComponent();
        Hwnd = WindowNative.GetWindowHandle(this);
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleStrip);
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        if (!Program.Preview)
            SystemBackdrop = new MicaBackdrop();
        // Centers the window in the work area of its display, capped at that area; on a 1920×1040
        // work area at 96 DPI it is 1100×880 at x = (1920 − 1100) / 2 = 410.
        var work=DisplayArea.GetFromWindowId(AppWindow.Id,DisplayAreaFallback.Primary).WorkArea;
        int width=Math.Min(Pixels(1100),work.Width),height=Math.Min(Pixels(880),work.Height);
        AppWindow.MoveAndResize(new RectInt32(work.X+(work.Width-width)/2,work.Y+(work.Height-height)/2,width,height));
        SizeLimits();
        // Root.XamlRoot exists only after Loaded, so the DPI hook is attached here; the backend
        // starts at most once, never in preview mode and never after a stop or close.
        Root.Loaded += (_, _) => {
            Root.XamlRoot.Changed += (_, _) => SizeLimits();
            if (!Program.Preview && bridge is null && !stopped && !closing)
                StartBackend(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELTADOR", "Testnet-v1"));
        };
        Root.SizeChanged += (_, e) => ArrangeDashboard(e.NewSize.Width);
        // Thread count ranges from 1 to the processor count capped at 16; the default is 2, or 1
        // on a single-core machine.
        threads.Maximum = Math.Clamp(Environment.ProcessorCount, 1, 16);
        threads.Value = Math.Min(2, threads.Maximum);
        // NumberBox accepts fractions, so non-integer entries are rounded back to whole threads; a
        // cleared box gives NaN, which is left for ReadThreads to handle.
        threads.ValueChanged += (_, e) => {
            if (double.IsFinite(e.NewValue) && Math.Truncate(e.NewValue) != e.NewValue)
                threads.Value = Math.Round(e.NewValue);
        };
        mode.SelectionChanged += (_, _) => PoolControls.Visibility = ShowIf(mode.SelectedIndex==1);
        // Starting sends configure with the values currently on screen before startMining, so the
        // node mines with what the user sees; both run under Guard, which blocks other commands.
        toggle.Click += async (_, _) => await Guard(isMining ? "Stopping mining…" : "Starting mining…", async () => {
            if (bridge is null) return;
            if (isMining) await bridge.Send("stopMining");
            else {
                await bridge.Send("configure", new Dictionary<string, object?> { ["address"] = address.Text.Trim(), ["threads"] = ReadThreads(), ["mode"] = mode.SelectedIndex == 1 ? "pool" : "solo", ["poolUrl"] = poolUrl.Text.Trim(), ["worker"] = worker.Text.Trim() });
                await bridge.Send("startMining");
            }
        });
        // Only loopback URLs are copied, matching the same prefix test that enables this link in
        // ApplyState.
        local.Click += (_, _) => { if (LocalUrl.Text.StartsWith("http://127.0.0.1:")) CopyText(LocalUrl.Text); };
        WalletCard.Child = BuildWallet();
        AppWindow.Closing += OnClosing;
        // Sets the initial "Starting node…" display and disables actions before any node callback
        // arrives.
        RefreshActions();
    }

    void SizeLimits()
    {
        // Unpackaged, the system does not apply its built-in minimum. Use the monitor's
        // actual DPI so Restore/Minimize cannot send logical-pixel floors to WM_GETMINMAXINFO.
        if (closing||Program.Preview||AppWindow.Presenter is not OverlappedPresenter presenter)return;
        // At 150% scaling (144 DPI) the floor becomes 1080×765 physical pixels.
        var dpi=GetDpiForWindow(Hwnd);if(dpi==lastDpi)return;lastDpi=dpi;
        presenter.PreferredMinimumWidth=Pixels(720);presenter.PreferredMinimumHeight=Pixels(510);
    }
    /// <summary>
    /// Below 910 units of width the mining card moves under the node card and both span two
    /// columns; row spacing is only needed in that stacked layout.
    /// </summary>
    void ArrangeDashboard(double width)
    {
        bool stacked=width<910;
        Grid.SetColumnSpan(NodeCard,stacked?2:1);
        Grid.SetColumn(MiningCard,stacked?0:1);Grid.SetColumnSpan(MiningCard,stacked?2:1);
        Grid.SetRow(MiningCard,stacked?1:0);
        Dashboard.RowSpacing=stacked?16:0;
    }
    /// <summary>
    /// Rounds the box value into 1..Maximum; for example 3.6 gives 4. A NaN value falls back to the
    /// node's last thread count, and to 1 if that count is still 0.
    /// </summary>
    int ReadThreads() => Math.Clamp(double.IsFinite(threads.Value) ? (int)Math.Round(threads.Value) : Math.Max(1, lastThreads), 1, (int)threads.Maximum);

    /// <summary>
    /// Without a bridge the window closes normally. Otherwise the first close is cancelled, input
    /// is disabled and the bridge is disposed; Close() then raises Closing again with bridge null,
    /// so that second pass goes through. Further close requests during disposal are cancelled and
    /// ignored.
    /// </summary>
    async void OnClosing(AppWindow sender, AppWindowClosingEventArgs e)
    {
        if (bridge is null) return;
        e.Cancel = true;
        if (closing) return;
        closing = true; Root.IsHitTestVisible = false;
        try { await bridge.DisposeAsync(); } finally { bridge = null; Close(); }
    }

    /// <summary>
    /// Every NodeBridge callback is queued onto this window's dispatcher and dropped once closing
    /// is set; the exit callback ends in StopBackend, as does a constructor failure.
    /// </summary>
    void StartBackend(string directory, string? profile = null)
    {
        try
        {
            var queue = DispatcherQueue;
            void Post(Action callback) => queue.TryEnqueue(() => { if (!closing) callback(); });
            bridge = new NodeBridge(directory, profile,
                state => Post(() => ApplyState(state)),
                progress => Post(() => ApplyProgress(progress)),
                message => Post(() => AddActivity(message)),
                () => Post(() => StopBackend("Node stopped", "The node stopped. Close the app and reopen it.")));
        }
        catch (Exception ex) { StopBackend("Startup failed", ex.Message); }
    }

    /// <summary>
    /// Puts the window in its terminal state: clearing ready and busy disables every action, and
    /// stopped makes ApplyState and ApplyProgress ignore later updates. RefreshActions leaves the
    /// sync line alone once stopped, so the status written afterwards stays.
    /// </summary>
    void StopBackend(string status, string message)
    {
        stopped = true;
        ready = connected = isMining = busy = false;
        actionText = "Reopen the app.";
        progressHeight = progressText = null;
        mining.Text = "Stopped";
        SyncProgress.Visibility = Visibility.Collapsed;
        RefreshActions();
        sync.Text = status;
        AddActivity(message);
    }
    /// <summary>
    /// Runs only when the node is ready and idle. It does not set busy itself; viewResult is true
    /// when opened from the View payment link. Errors are logged unless the window is closing.
    /// </summary>
    async Task ShowPaymentAsync(bool viewResult)
    {
        if (bridge is null || busy || stopped || closing || !ready) return;
        try{var dialog=new PaymentWindow(bridge,latest,Hwnd,viewResult);dialog.XamlRoot=Root.XamlRoot;await dialog.ShowAsync();}
        catch(Exception ex){if(!closing)AddActivity(ex.Message);}
    }
    /// <summary>
    /// Wallet-stage progress only updates the hint during a busy wallet command and leaves the sync
    /// display untouched. Other stages map to a sync line, and an unknown stage clears it. The bar
    /// appears only when done and total are integers with total above zero; done 1500 and total
    /// 6000 give "1,500 of 6,000" and a value of 0.25.
    /// </summary>
    void ApplyProgress(JsonElement progress)
    {
        if (stopped) return;
        if (TextOf(progress,"stage")=="wallet")
        {
            if(busy){actionText="Verifying addresses…  "+TextOf(progress,"done")+" of "+TextOf(progress,"total");UpdateWalletActions();}
            return;
        }
        progressText = TextOf(progress, "stage") switch { "local" => "Verifying local blocks…", "connect" => "Connecting to testnet…", "sync" => "Downloading and verifying blocks…", _ => null };
        progressHeight = null;
        if (progressText is not null && progress.TryGetProperty("done", out var done) && done.TryGetInt64(out var current) && progress.TryGetProperty("total", out var totalProperty) && totalProperty.TryGetInt64(out var total) && total > 0)
        {
            progressHeight = current.ToString("N0", English) + " of " + total.ToString("N0", English);
            SyncProgress.Value = Math.Clamp((double)current / total, 0, 1);
        }
        SyncProgress.Visibility = ShowIf(progressHeight is not null);
        RefreshActions();
    }
    void RefreshActions()
    {
        // Counts as connecting until the first state arrives, or while disconnected with no
        // syncError text; once the node reports a sync error, a disconnected node shows "Offline ·
        // retrying" with the offline mark instead of the spinner.
        bool connecting = !stopped && !connected && (!ready || TextOf(latest, "syncError").Length == 0);
        syncing = progressText is not null || connecting;
        syncSpinner.IsActive = syncing; syncSpinner.Visibility = ShowIf(syncing);
        OnlineDot.Visibility = ShowIf(connected && !syncing);
        OfflineMark.Visibility = ShowIf(!connected && !syncing);
        if (!stopped) sync.Text = progressText ?? (!ready ? "Starting node…" : connecting ? "Connecting to testnet…" : connected ? "Up to date" : "Offline · retrying");
        height.Text = progressHeight ?? (ready ? TextOf(latest, "height") : "—");
        bool editable = ready && !isMining && !busy;
        threads.IsEnabled = poolUrl.IsEnabled = worker.IsEnabled = mode.IsEnabled = editable;
        // Starting needs a connected, synced node and a 100-character address; stopping is allowed
        // whenever mining is active and no command is running.
        toggle.IsEnabled = ready && !busy && (isMining || (connected && !syncing && address.Text.Trim().Length == 100));
        UpdateWalletActions();
    }
    static Visibility ShowIf(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Returns "" for a missing property or for any non-object element, including the default
    /// latest; string values come back unquoted and numbers or booleans as their JSON text.
    /// </summary>
    static string TextOf(JsonElement state, string property) =>
        state.ValueKind == JsonValueKind.Object && state.TryGetProperty(property, out var value)
            ? value.ToString() : "";

    /// <summary>
    /// Treats the input as atoms at 100,000,000 per unit; "150000000" becomes "1.50000000". Empty
    /// or non-numeric input gives "—".
    /// </summary>
    static string Amount(string atoms)
    {
        if (!decimal.TryParse(atoms, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return "—";
        // English formatting keeps one TELTADOR unit at eight decimal places.
        return (value / 100_000_000m).ToString("N8", English);
    }

    /// <summary>
    /// Unlike Amount, the value is already in whole units and is only formatted to eight places.
    /// </summary>
    static string Coins(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount.ToString("N8", English) : "—";

    internal void ApplyState(JsonElement state)
    {
        if (stopped) return;
        // Cloning makes the snapshot independent of the document it came from, so later handlers
        // such as rename and payment can still read it.
        latest = state.Clone();
        ready = true;
        connected = state.TryGetProperty("connected", out var online) && online.GetBoolean();
        isMining = state.TryGetProperty("mining", out var enabled) && enabled.GetBoolean();
        supply.Text = Amount(TextOf(state, "issuedSupply"));
        string tip = TextOf(state, "head");
        if (lastHead != tip) { lastHead = tip; head.Text = tip; }
        LocalUrl.Text = TextOf(state, "localUrl");
        local.IsEnabled = LocalUrl.Text.StartsWith("http://127.0.0.1:");
        mining.Text = isMining ? "Active" : "Stopped";
        double rate = state.TryGetProperty("attemptsPerSecond", out var attempts) ? attempts.GetDouble() : 0;
        this.rate.Text = rate.ToString("N1", English) + " attempts/s";
        shares.Text = TextOf(state, "submittedShares");

        // Mode, pool and worker fields are overwritten only when the node's value changes (see
        // lastMode and its siblings).
        string configMode = TextOf(state, "mode"), configPool = TextOf(state, "poolUrl"), configWorker = TextOf(state, "worker");
        if (lastMode != configMode) { mode.SelectedIndex = configMode == "pool" ? 1 : 0; lastMode = configMode; }
        if (lastPool != configPool) { poolUrl.Text = configPool; lastPool = configPool; }
        if (lastWorker != configWorker) { worker.Text = configWorker; lastWorker = configWorker; }
        BalanceText.Set(poolBalance, state.TryGetProperty("poolBalance", out var balance) && balance.ValueKind == JsonValueKind.Object ? Amount(TextOf(balance, "availableAtoms")) : "—");
        // A missing threads value is treated as 1; the box is clamped to its range while
        // lastThreads keeps the raw value.
        int desired = state.TryGetProperty("threads", out var desiredThreads) ? desiredThreads.GetInt32() : 1;
        if (desired != lastThreads) { threads.Value = Math.Clamp(desired, 1, (int)threads.Maximum); lastThreads = desired; }

        // Must run before RefreshActions, which calls UpdateWalletActions and reads the wallet
        // fields set here.
        UpdateWallet(state);
        MiningAction.Text = isMining ? "Stop mining" : "Start mining";
        MiningGlyph.Glyph = isMining ? "\uE71A" : "\uE768";
        RefreshActions();
    }

    /// <summary>
    /// Inserts newest first with a local time stamp and drops the oldest row once the list passes
    /// 250 entries.
    /// </summary>
    void AddActivity(string message)
    {
        ActivityCard.Visibility = Visibility.Visible;
        var row = new Grid { ColumnSpacing=18, Padding=new(0,3,0,3) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new());
        row.Children.Add(new TextBlock { Text=DateTime.Now.ToString("HH:mm:ss"), FontSize=13, Opacity=.7 });
        var text = new TextBlock { Text = message, FontSize=13, TextWrapping=TextWrapping.Wrap, IsTextSelectionEnabled=true };
        Grid.SetColumn(text, 1); row.Children.Add(text);
        activity.Items.Insert(0, row);
        if (activity.Items.Count > 250) activity.Items.RemoveAt(activity.Items.Count - 1);
    }

    void CopyText(string text)
    {
        // Flush keeps the copied text on the clipboard after the app exits; failures are logged
        // instead of thrown.
        try { var package = new Windows.ApplicationModel.DataTransfer.DataPackage(); package.SetText(text); Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package); Windows.ApplicationModel.DataTransfer.Clipboard.Flush(); AddActivity("Copied to clipboard."); }
        catch (Exception ex) { AddActivity(ex.Message); }
    }

    /// <summary>
    /// Ignored while another command runs or the window is stopping. A failure is logged and shown
    /// in a dialog unless closing; a dialog error is swallowed only while closing. busy and the
    /// hint reset in every case.
    /// </summary>
    async Task Guard(string message, Func<Task> action)
    {
        if (busy || stopped || closing) return;
        busy = true; actionText = message; RefreshActions();
        try { await action(); }
        catch (Exception ex)
        {
            if (closing) return;
            AddActivity(ex.Message);
            var dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Action failed", Content = ex.Message, CloseButtonText = "Close" };
            try { await dialog.ShowAsync(); } catch (Exception) when (closing) { }
        }
        finally { busy = false; actionText = null; if (!closing) RefreshActions(); }
    }

    internal void StartPreview()
    {
        // Preview window is moved far off-screen and hidden from task switchers; the size flags
        // are clamped between their minimum and 1800, so --width 500 gives 700, and a missing or
        // invalid flag gives 1100×880.
        var args=Program.Args; string? Value(string flag)=>Program.Option(args,flag);
        Root.RequestedTheme=args.Contains("--dark")?ElementTheme.Dark:ElementTheme.Light;
        AppWindow.IsShownInSwitchers=false;
        int Size(string flag,int normal,int min)=>int.TryParse(Value(flag),out var value)
            ?Math.Clamp(value,min,1800):normal;
        AppWindow.MoveAndResize(new RectInt32(-24000,-24000,Pixels(Size("--width",1100,700)), Pixels(Size("--height",880,500))));

        Root.Loaded += async (_, _) =>
        {
            Root.Background = (Brush)Application.Current.Resources["TeltadorCanvas"];
            try
            {
                // Seeds state and progress from JSON files through the normal handlers, so the
                // render shows the same layout a running node would produce.
                void Seed(string option,Action<JsonElement> apply)
                {if(Value(option) is {} path)apply(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path)));}
                Seed("--state",ApplyState); Seed("--progress",ApplyProgress);
                if(Value("--activity") is {} item)AddActivity(item);
                // Delays let layout settle, and let any dialog open, before the bitmap is taken.
                Root.UpdateLayout(); await Task.Delay(320);

                UIElement source=Root;
                // --dialog picks an overlay, and --render-payment-preview replaces it with a
                // payment dialog that has no bridge; when an overlay is shown, it is rendered
                // instead of the window.
                ContentDialog? overlay=Value("--dialog") switch
                {
                    "create"=>new PasswordWindow("Create wallet",true,address.Text.Length==100),
                    "unlock"=>new PasswordWindow("Unlock",false,false),
                    "rename"=>new AddressNameWindow(address.Text,"","Address 1"),
                    "export"=>new ExportWindow(knownAddresses.Count,address.Text),
                    _=>null
                };
                if(args.Contains("--render-payment-preview"))
                {var p=new PaymentWindow(null,latest,Hwnd,false);if(Value("--review") is {} path)p.SetReview(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path)));overlay=p;}
                if(overlay != null)
                {
                    overlay.XamlRoot=Root.XamlRoot;overlay.RequestedTheme=Root.RequestedTheme;
                    _=overlay.ShowAsync();await Task.Delay(550);source=overlay;
                }

                await WritePreview(source,Value("--output") ?? "teltador-preview.png");
                overlay?.Hide();
            }
            catch(Exception ex){Program.Fail(ex);}
            finally{Close();}
        };
        // Shows the window without activating it.
        AppWindow.Show(false);
    }
    /// <summary>
    /// Renders the element to a bitmap, rejects anything under 10 pixels in either dimension as not
    /// laid out, and writes the premultiplied BGRA pixels as a 96 DPI PNG, overwriting any existing
    /// file.
    /// </summary>
    static async Task WritePreview(UIElement visual,string path)
    {
        var bitmap=new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(visual);
        if(bitmap.PixelWidth<10||bitmap.PixelHeight<10)throw new InvalidOperationException("Preview has no layout");
        var pixels=await bitmap.GetPixelsAsync();
        using var file=File.Open(path,FileMode.Create,FileAccess.ReadWrite,FileShare.None);
        using var stream=file.AsRandomAccessStream();
        var encoder=await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,stream);
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,(uint)bitmap.PixelHeight,96,96,pixels.ToArray());
        await encoder.FlushAsync();
    }
    /// <summary>
    /// Values of up to 20 characters are unchanged; a 100-character address becomes the first 12,
    /// an ellipsis and the last 8, 21 characters in all.
    /// </summary>
    static string ShortAddress(string value)=>
        value.Length<=20?value:value[..12]+"…"+value[^8..];
    /// <summary>
    /// An empty label falls back to a 1-based name, so index 2 gives "Address 3".
    /// </summary>
    static string AddressName(JsonElement entry,int index)
    {
        string label=TextOf(entry,"label");
        return label is { Length: >0 } ? label : $"Address {index+1}";
    }
    /// <summary>
    /// Rows from UpdateWallet look like "name · short · amount test-TELTADOR". This splits at the last
    /// separator, so "Address 1 · abc…xyz · 2.50000000 test-TELTADOR" passes the amount "2.50000000"
    /// with prefix "Address 1 · abc…xyz · " and suffix " test-TELTADOR". Text in any other shape is left
    /// alone.
    /// </summary>
    void OnAddressItemChanged(FrameworkElement element,DataContextChangedEventArgs args)
    {
        if(element is not TextBlock text || args.NewValue is not string value)return;
        int amountStart = value.LastIndexOf(" · ",StringComparison.Ordinal);
        if(amountStart < 0 || !value.EndsWith(" test-TELTADOR",StringComparison.Ordinal))return;
        amountStart += " · ".Length;
        BalanceText.Set(text,value[amountStart..^" test-TELTADOR".Length],value[..amountStart]," test-TELTADOR");
    }
    static Button WalletButton(string id,string label,string? glyph=null)
    {
        var button=new Button{VerticalAlignment=VerticalAlignment.Center};
        AutomationProperties.SetAutomationId(button,id);
        SetWalletButton(button,label,glyph);
        return button;
    }
    static void SetWalletButton(Button button,string label,string? glyph=null)
    {
        // An unchanged label returns early without rebuilding content, even if a different glyph
        // was passed.
        if(AutomationProperties.GetName(button) == label)return;
        AutomationProperties.SetName(button,label);
        if(glyph == null)
        {
            button.Content=label;
            return;
        }
        var panel=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        panel.Children.Add(new FontIcon{Glyph=glyph,FontSize=15,VerticalAlignment=VerticalAlignment.Center});
        panel.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center});
        button.Content=panel;
    }
    /// <summary>
    /// Places left in a stretching column and right in an auto column. With stackBelow set, a width
    /// under that threshold moves right beneath left, left-aligned with an 8-unit top gap; the
    /// handler compares the old flag with the newly assigned one and rearranges only when the
    /// threshold is crossed.
    /// </summary>
    static Grid WalletRow(FrameworkElement left,FrameworkElement right,double stackBelow = 0)
    {
        var grid=new Grid{ColumnSpacing=10};
        grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        Grid.SetColumn(right,1);
        grid.Children.Add(left);grid.Children.Add(right);
        if(stackBelow>0)
        {
            grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
            grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
            bool stacked=false;
            grid.SizeChanged+=(_,e)=>{if(stacked==(stacked=e.NewSize.Width<stackBelow))return;
                Grid.SetColumnSpan(left,stacked?2:1);Grid.SetRow(right,stacked?1:0);Grid.SetColumn(right,stacked?0:1);Grid.SetColumnSpan(right,stacked?2:1);
                right.HorizontalAlignment=stacked?HorizontalAlignment.Left:HorizontalAlignment.Right;
                right.Margin=new(0,stacked?8:0,0,0);};
        }
        return grid;
    }
    /// <summary>
    /// Builds the wallet card, assigns automation ids, names and tool tips, and hides the
    /// wallet-only controls until UpdateWallet shows them. Handlers are bound once here, then
    /// UpdateWalletActions sets the initial disabled state while ready is still false.
    /// </summary>
    FrameworkElement BuildWallet()
    {
        AutomationProperties.SetAutomationId(total,"WalletBalance");
        AutomationProperties.SetAutomationId(walletStatus,"WalletStatus");
        AutomationProperties.SetAutomationId(savedPayout,"WalletMiningAddress");
        AutomationProperties.SetAutomationId(hint,"WalletHint");
        AutomationProperties.SetAutomationId(address,"WalletAddress");
        AutomationProperties.SetAutomationId(addressBook,"WalletAddresses");
        AutomationProperties.SetAutomationId(viewPayment,"WalletViewPayment");
        AutomationProperties.SetAutomationId(online,"WalletOnline");
        AutomationProperties.SetName(address,"Receiving address");
        AutomationProperties.SetName(addressBook,"Wallet addresses and balances");
        ToolTipService.SetToolTip(addressBook,"Type the first letters of an address name to find it.");
        ToolTipService.SetToolTip(online,"Select ‘Import Windows wallet’ in the online wallet.");
        ToolTipService.SetToolTip(rename,"Name this address on this computer.");
        ToolTipService.SetToolTip(closeWallet,"Return to your mining address without deleting your wallet file.");
        addressBook.ItemTemplate=(DataTemplate)Root.Resources["AddressItem"];
        addressBook.ItemsSource=addressLabels;

        pay.Style = access.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        pay.MinWidth=144;
        access.Padding=new(18,9,18,10);pay.Padding=new(18,9,18,10);
        var start=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};
        start.Children.Add(balanceLabel);start.Children.Add(walletStatus);
        var balance=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        balance.Children.Add(total);
        balance.Children.Add(new TextBlock{Text="test-TELTADOR",Opacity=.72,FontSize=16,VerticalAlignment=VerticalAlignment.Bottom,Margin=new(0,0,0,5)});
        var actionLine=new Grid();
        actionLine.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        actionLine.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        Grid.SetColumn(hint,1);
        actionLine.Children.Add(actionSpinner);actionLine.Children.Add(hint);
        var header=new StackPanel{Spacing=2};
        header.Children.Add(start);header.Children.Add(balance);header.Children.Add(actionLine);
        var walletActions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        walletActions.Children.Add(access);walletActions.Children.Add(pay);
        var payment=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        payment.Children.Add(walletActions);payment.Children.Add(viewPayment);
        var walletTools=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        walletTools.Children.Add(rename);walletTools.Children.Add(newAddress);
        addressPicker.Children.Add(WalletRow(addressBook,walletTools,stackBelow:760));

        var securityTools=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        securityTools.Children.Add(open);securityTools.Children.Add(reopen);securityTools.Children.Add(export);securityTools.Children.Add(closeWallet);
        reopen.Visibility=export.Visibility=closeWallet.Visibility=online.Visibility=addressPicker.Visibility=Visibility.Collapsed;
        var panel=new StackPanel{Spacing=12};
        panel.Children.Add(WalletRow(header,payment,stackBelow:790));
        panel.Children.Add(addressPicker);
        panel.Children.Add(WalletRow(address,copy));
        panel.Children.Add(WalletRow(securityTools,online,stackBelow:730));
        panel.Children.Add(savedPayout);
        BindWalletActions();
        UpdateWalletActions();
        return panel;
    }
    void UpdateWallet(JsonElement state)
    {
        string path = TextOf(state,"walletPath");
        string recent = TextOf(state,"lastWalletPath");
        string savedPayoutAddress = TextOf(state,"savedAddress");
        string current = TextOf(state,"address");
        updatingAddresses = true;
        try {
            // The node's address replaces the box text only when that address changes or a wallet
            // is opened or closed, so a typed mining address otherwise survives state updates.
            if(lastAddress != current || hasWallet != path.Length > 0) address.Text = current;
            lastAddress = current;
            knownAddresses.Clear();
            if(state.TryGetProperty("walletAddresses",out var entries) && entries.ValueKind == JsonValueKind.Array)
                foreach(var entry in entries.EnumerateArray())
                {
                    int index=knownAddresses.Count;
                    string address=TextOf(entry,"address");
                    string row=$"{AddressName(entry,index)} · {ShortAddress(address)} · {Coins(TextOf(entry,"balance"))} test-TELTADOR";
                    knownAddresses.Add(address);
                    // Rows are replaced only when their text changed and surplus rows are removed
                    // from the end, so the shared index order with knownAddresses is kept.
                    if(index==addressLabels.Count)addressLabels.Add(row);else if(addressLabels[index]!=row)addressLabels[index]=row;
                }
            while(addressLabels.Count>knownAddresses.Count)addressLabels.RemoveAt(addressLabels.Count-1);
            // The selection follows the node's address only while the box shows it; otherwise
            // nothing is selected.
            addressBook.SelectedIndex = address.Text.Trim() == current
                ? knownAddresses.IndexOf(current) : -1;
        }
        finally { updatingAddresses = false; }
        hasWallet = path.Length > 0;
        // A wallet path with no addresses counts as not loaded and shows "Wallet file
        // unavailable"; the wallet counts as unlocked unless walletLocked is true.
        bool loaded = hasWallet && knownAddresses.Count > 0;
        unlocked = loaded && (!state.TryGetProperty("walletLocked",out var locked) || !locked.GetBoolean());

        // A saved mining address outside the open wallet gets its own watch-only line with its
        // balance and the full address in a tool tip.
        bool separatePayout=hasWallet&&savedPayoutAddress.Length>0&&!knownAddresses.Contains(savedPayoutAddress);
        savedPayout.Visibility=separatePayout?Visibility.Visible:Visibility.Collapsed;
        if(separatePayout)BalanceText.Set(savedPayout,Coins(TextOf(state,"savedAddressBalance")),"Separate mining address  ·  "+ShortAddress(savedPayoutAddress)+"  ·  "," test-TELTADOR  ·  watch-only");
        ToolTipService.SetToolTip(savedPayout,separatePayout?savedPayoutAddress:null);
        string addressLabel=knownAddresses.Count==1?"1 address":$"{knownAddresses.Count} addresses";
        walletStatus.Text=!hasWallet?current.Length>0?"Mining address · watch-only":"No wallet open":
            !loaded?"Wallet file unavailable":(unlocked?"Unlocked":"Locked")+" · "+addressLabel;
        ToolTipService.SetToolTip(walletStatus,hasWallet?path:null);
        // The main button cycles Create wallet, Unlock and Lock; only Lock drops the accent style,
        // and nothing is rebuilt while the label stays the same.
        string action=!hasWallet?"Create wallet":unlocked?"Lock":"Unlock";
        if(AutomationProperties.GetName(access)!=action)
        {
            SetWalletButton(access,action,!hasWallet?"\uE710":unlocked?"\uE72E":"\uE785");
            if(unlocked)access.ClearValue(FrameworkElement.StyleProperty);
            else access.Style=pay.Style;
        }
        SetWalletButton(open,hasWallet?"Open another wallet":"Open wallet","\uE8DA");
        reopen.Visibility=!hasWallet&&recent.Length>0?Visibility.Visible:Visibility.Collapsed;
        closeWallet.Visibility=hasWallet?Visibility.Visible:Visibility.Collapsed;
        export.Visibility=online.Visibility=addressPicker.Visibility=
            loaded?Visibility.Visible:Visibility.Collapsed;
        balanceLabel.Text=hasWallet?"Wallet balance":"Address balance";
    }

    void UpdateWalletActions()
    {
        // Three levels of permission: connectedWindow (node running), connectedOperation (also no
        // command running) and editable (also not mining).
        bool connectedWindow = ready && !closing && !stopped;
        bool connectedOperation = connectedWindow && !busy;
        bool editable = connectedOperation && !isMining;
        string current = address.Text.Trim();
        // Unlike UpdateWallet's flag, loaded here means the box shows the node's current address
        // and that address belongs to the wallet.
        bool loaded = current == lastAddress && knownAddresses.Contains(current);
        decimal funds = 0;
        bool spendable = ready && decimal.TryParse(TextOf(latest,"spendableBalance"),NumberStyles.Number,CultureInfo.InvariantCulture,out funds)
            && funds > 0;
        string paymentState=ready&&latest.TryGetProperty("payment",out var activePayment)&&activePayment.ValueKind==JsonValueKind.Object
            ?TextOf(activePayment,"status"):"none";
        // A payment in any of these states blocks a new Send until the user checks it through View
        // payment.
        bool resumePayment=paymentState is "pending" or "unknown" or "submitting" or "recovery-error";
        reopen.IsEnabled=open.IsEnabled=closeWallet.IsEnabled=editable;
        address.IsEnabled=connectedWindow;
        address.IsReadOnly=hasWallet||!editable;
        access.IsEnabled=hasWallet?connectedOperation&&knownAddresses.Count>0:editable;
        // New addresses are capped at 1024 per wallet.
        newAddress.IsEnabled=editable&&unlocked&&knownAddresses.Count<1024;
        addressBook.IsEnabled=editable&&unlocked;
        addressBook.Opacity=addressBook.IsEnabled?1:.72;
        rename.IsEnabled=export.IsEnabled=connectedOperation&&unlocked&&loaded;
        copy.IsEnabled=connectedWindow&&current.Length>0;
        online.IsEnabled=connectedOperation;
        viewPayment.Visibility=paymentState!="none"?Visibility.Visible:Visibility.Collapsed;
        viewPayment.IsEnabled=connectedOperation;
        pay.IsEnabled=connectedOperation&&unlocked&&!resumePayment&&connected&&!syncing&&loaded&&spendable;
        actionSpinner.IsActive=connectedWindow&&busy;
        actionSpinner.Visibility=actionSpinner.IsActive?Visibility.Visible:Visibility.Collapsed;
        // Shows the wallet total, or the watched address balance when no wallet is open and the
        // box still matches the node's address; otherwise "—".
        BalanceText.Set(total,ready&&(hasWallet?knownAddresses.Count>0:current==lastAddress)?Coins(TextOf(latest,hasWallet?"walletBalance":"totalBalance")):"—");
        // Preserve wallet-operation progress until the final success/error message.
        string ?notice=!stopped?ready?actionText??(resumePayment?"Select ‘View payment’ to check its status.":
            !hasWallet&&current.Length>0?"Watch-only. Open the wallet for this address to send funds.":
            !hasWallet?"Create a wallet or open a wallet file.":
            knownAddresses.Count==0?"Select ‘Open another wallet’ to locate the file.":
            !unlocked?"Unlock the wallet with your password.":
            !loaded?"Choose an address to send from.":
            syncing?"Wait for the node to finish syncing before sending.":
            !connected?"You can send once the node reconnects.":
            !spendable?"Choose an address with a balance or receive test-TELTADOR first.":null)
            :"Wait for the node to start.":"Restart the app.";
        // notice is null only when every check passed, so spendable is true and funds holds the
        // parsed spendable balance shown here.
        if(notice!=null)BalanceText.Set(hint,"",notice);
        else BalanceText.Set(hint,funds.ToString("N8",English),"Available at this address  "," test-TELTADOR");
    }
    /// <summary>
    /// Captures the bridge once so the action runs against the same instance even if the field is
    /// cleared later; it does nothing when no command can run.
    /// </summary>
    Task WalletCommand(string message,Func<NodeBridge,Task> action)
    {
        var node=bridge;
        return node==null||busy||stopped||closing?Task.CompletedTask:Guard(message,()=>action(node));
    }
    void BindWalletActions()
    {
        copy.Click+=(_,_)=>CopyText(address.Text.Trim());
        pay.Click+=async(_,_)=>await ShowPaymentAsync(false);
        viewPayment.Click+=async(_,_)=>await ShowPaymentAsync(true);
        address.TextChanged+=(_,_)=>{if(!updatingAddresses)RefreshActions();};
        // After selectAddress, the selection is reset to whatever address the latest state
        // reports, so a rejected or not yet reported change shows the previous address.
        addressBook.SelectionChanged+=async(_,_)=>
        {
            int index=addressBook.SelectedIndex;
            if(updatingAddresses||busy||!unlocked||isMining||index<0||index>=knownAddresses.Count)return;
            string selected=knownAddresses[index];
            if(selected==lastAddress)return;
            await WalletCommand("Selecting address…",node=>node.Send("selectAddress",new(){["address"]=selected}));
            if(closing)return;updatingAddresses=true;
            try{addressBook.SelectedIndex=knownAddresses.IndexOf(lastAddress??"");}finally{updatingAddresses=false;}
        };
        // Dispatches on the wallet state: Lock when unlocked, Unlock when a wallet is open,
        // otherwise Create wallet.
        access.Click+=async(_,_)=>{if(unlocked)await WalletCommand("Locking wallet…",node=>node.Send("lockWallet"));else if(hasWallet)await PasswordAction("unlockWallet","Unlock");else await PasswordAction("createWallet","Create wallet");};
        closeWallet.Click+=async(_,_)=>await WalletCommand("Closing wallet…",node=>node.Send("closeWallet"));
        reopen.Click+=async(_,_)=>await PasswordAction("openWallet","Open wallet",TextOf(latest,"lastWalletPath"));
        open.Click+=async(_,_)=>await PasswordAction("openWallet","Open wallet");
        newAddress.Click+=async(_,_)=>await PasswordAction("newAddress","New address");
        // Reads the existing label from latest at the same index as the list, relying on both
        // following the node's walletAddresses order.
        rename.Click+=async(_,_)=>await WalletCommand("Saving name…",async node=>
        {
            int index=addressBook.SelectedIndex;
            if(!unlocked||index<0||index>=knownAddresses.Count)return;
            string selected=knownAddresses[index];
            var current=latest.GetProperty("walletAddresses")[index];
            var dialog=new AddressNameWindow(selected,TextOf(current,"label"),$"Address {index+1}");
            dialog.XamlRoot=Root.XamlRoot;
            if(await dialog.ShowAsync()==ContentDialogResult.Primary
                &&!closing&&!stopped)
                await node.Send("nameAddress",new(){["address"]=selected,["label"]=dialog.AddressName});
        });
        export.Click+=async(_,_)=>await WalletCommand("Exporting wallet…",ExportWallet);
        // If the browser cannot be started, the activity list tells the user to open the page
        // manually.
        online.Click+=(_,_)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wallet-portal.example/wallet.html") { UseShellExecute = true });}catch{AddActivity("Open https://wallet-portal.example/wallet.html in your browser.");}};
    }
    /// <summary>
    /// Opening without a path first asks for a file, and cancelling ends the command. When no
    /// wallet is open and a different 100-character address was typed, configure sends it before
    /// the wallet command. The password is cleared in finally, even after a cancel or failure.
    /// </summary>
    Task PasswordAction(string command,string title,string? path=null)=>WalletCommand(title+"…",async node=>
    {
        if(command=="openWallet"&&path==null)
        {path=await FileDialogs.OpenJsonAsync(Hwnd);if(string.IsNullOrEmpty(path)||closing||stopped)return;}
        bool creating=command=="createWallet";
        string intendedAddress=address.Text.Trim();
        var dialog=new PasswordWindow(title,creating,creating&&intendedAddress.Length==100);
        dialog.XamlRoot=Root.XamlRoot;
        try
        {
            if(await dialog.ShowAsync()!=ContentDialogResult.Primary||closing||stopped)return;
            if(!hasWallet&&intendedAddress.Length==100&&intendedAddress!=lastAddress)
                await node.Send("configure",new(){["address"]=intendedAddress,["threads"]=ReadThreads()});
            var values=new Dictionary<string,object?>{["password"]=dialog.TakePassword()};
            if(path!=null)values["path"]=path;
            var result=await node.Send(command,values);
            if(creating&&!closing)AddActivity("Wallet saved to "+TextOf(result,"path"));
        }finally{dialog.ClearPassword();}
    });
    /// <summary>
    /// Needs an unlocked wallet and a selected address; exporting only that address suggests a file
    /// name ending in its last 8 characters, and a cancelled dialog or save picker ends the command
    /// without sending anything.
    /// </summary>
    async Task ExportWallet(NodeBridge node)
    {
        int index=addressBook.SelectedIndex;
        if(!unlocked||index<0||index>=knownAddresses.Count)return;
        string selectedAddress=knownAddresses[index];
        var dialog=new ExportWindow(knownAddresses.Count,selectedAddress);
        dialog.XamlRoot=Root.XamlRoot;
        if(await dialog.ShowAsync()!=ContentDialogResult.Primary||closing||stopped)return;
        string suggested=dialog.OnlySelected?"TELTADOR-address-"+selectedAddress[^8..]+".json":"TELTADOR-wallet-export.json";
        string path=await FileDialogs.SaveJsonAsync(Hwnd,suggested);
        if(string.IsNullOrEmpty(path)||closing||stopped)return;
        var values=new Dictionary<string,object?>{["path"]=path};
        if(dialog.OnlySelected)values["address"]=selectedAddress;
        await node.Send("exportWallet",values);
        if(!closing)AddActivity("Export saved. Select ‘Import Windows wallet’ in the online wallet.");
    }
}
