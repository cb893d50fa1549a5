/*
 * Runs a three-mode payment dialog: an input form, a review of the payment the node has priced,
 * and a result view of a submitted or saved payment. Everything shown comes from two JSON values:
 * `state`, the bridge snapshot that StateChanged delivers and the UI queue applies, and `review`,
 * the node's reply to reviewPayment. Refresh rebuilds every control's text, visibility and enabled
 * flag from those values and the flags showingResult, stopped, closed and operation. Each button
 * action goes through Run, so only one bridge request is in flight at a time. Afterwards Run
 * reapplies the bridge's latest state. Bridge events are subscribed on Opened and unsubscribed on
 * Closed, and snapshots are ignored once the dialog closes or the node exits.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace TELTADOR;

// Reviews and submits test-TELTADOR from the loaded wallet; the node builds
// and signs the payment. Wallet state is rendered as received; this
// class only redraws it.
[WinRT.WinRTExposedType(typeof(WinRT.TELTADORVtableClasses.TELTADOR_PaymentWindowWinRTTypeDetails))]
internal sealed class PaymentWindow : ContentDialog
{
    /// <summary>
    /// Fixes amount formatting to group separators and a dot decimal whatever the user's locale;
    /// parsing uses the invariant culture.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Null when no live node is attached: no events are subscribed and the primary button does
    /// nothing.
    /// </summary>
    private readonly NodeBridge? bridge;
    /// <summary>
    /// Captured at construction so bridge callbacks can be posted to the dialog's own dispatcher.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue queue;
    /// <summary>
    /// Owner window handed to the save-file picker.
    /// </summary>
    private readonly nint hwnd;
    private readonly TextBlock sender;
    private readonly TextBlock destination;
    private readonly TextBlock available;
    private readonly TextBox recipient;
    private readonly TextBox amount;
    private readonly PasswordBox password;
    private readonly StackPanel inputs;
    private readonly StackPanel summary;
    private readonly TextBlock value;
    private readonly TextBlock fee;
    private readonly TextBlock total;
    private readonly InfoBar status;
    private readonly InfoBar error;
    private readonly HyperlinkButton explorer;
    private readonly Button retry;
    private readonly ProgressRing spinner;
    private readonly TextBlock progress;
    private readonly Grid activity;
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Last accepted snapshot, cloned so it stays valid after the bridge's document is gone.
    /// </summary>
    private JsonElement state;
    /// <summary>
    /// Node reply to reviewPayment; the default value, which is not an object, means no review is
    /// open.
    /// </summary>
    private JsonElement review;
    /// <summary>
    /// Once set by ApplyState it stays set until SetReview starts a new review.
    /// </summary>
    private bool showingResult;
    /// <summary>
    /// Set when the node exits; after that snapshots and new operations are refused, and closing is
    /// allowed even mid-operation.
    /// </summary>
    private bool stopped;
    private bool closed;
    /// <summary>
    /// Progress message of the running Run action; non-null exactly while a request is in flight.
    /// </summary>
    private string? operation;

    internal PaymentWindow(NodeBridge? bridge, JsonElement state, nint hwnd, bool viewResult = false)
    {
        this.bridge = bridge;
        this.hwnd = hwnd;
        queue = DispatcherQueue;
        sender = Address();
        destination = Address();
        available = new TextBlock { FontSize = 12, Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
        recipient = new TextBox
        {
            Header = "Recipient address",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 78,
            MaxHeight = 130,
            MaxLength = 256,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        amount = new TextBox { Header = "Amount · test-TELTADOR", MaxLength = 64, PlaceholderText = "0.00000000" };
        password = new PasswordBox { Header = "Wallet password", MaxLength = 1024 };
        inputs = new StackPanel { Spacing = 16 };
        summary = new StackPanel { Spacing = 14 };
        value = new TextBlock();
        fee = new TextBlock();
        total = new TextBlock();
        status = new InfoBar { IsClosable = false };
        error = new InfoBar { IsClosable = false, Severity = InfoBarSeverity.Error, Visibility = Visibility.Collapsed };
        explorer = new HyperlinkButton { Content = "View in explorer", Padding = new Thickness(0, 4, 0, 4) };
        retry = new Button { Content = "Resubmit payment" };
        spinner = new ProgressRing { Width = 18, Height = 18, IsActive = false };
        progress = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        activity = new Grid { ColumnSpacing = 10 };
        scroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        // Details of a payment saved earlier skip the form and open
        // with the same data a fresh submission shows.
        showingResult = viewResult
            || (bridge is null && state.ValueKind == JsonValueKind.Object && state.TryGetProperty("payment", out var saved)
                && TextOf(saved, "status") is not ("" or "none"));
        // No button is marked as the default one.
        DefaultButton = ContentDialogButton.None;
        if (Application.Current.Resources["AccentButtonStyle"] is Style accentStyle)
        {
            PrimaryButtonStyle = accentStyle;
        }

        AutomationProperties.SetAutomationId(this, "PaymentDialog");
        AutomationProperties.SetAutomationId(sender, "PaymentSender");
        AutomationProperties.SetAutomationId(recipient, "PaymentRecipient");
        AutomationProperties.SetAutomationId(amount, "PaymentAmount");
        AutomationProperties.SetAutomationId(destination, "PaymentDestination");
        AutomationProperties.SetAutomationId(total, "PaymentTotal");
        AutomationProperties.SetAutomationId(password, "PaymentPassword");
        AutomationProperties.SetAutomationId(retry, "PaymentRetry");
        AutomationProperties.SetAutomationId(explorer, "PaymentExplorer");
        // Status and progress changes are announced politely; errors interrupt.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(progress, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);

        var fromBlock = new StackPanel { Spacing = 4 };
        fromBlock.Children.Add(Heading("From"));
        fromBlock.Children.Add(sender);
        fromBlock.Children.Add(available);
        inputs.Children.Add(recipient);
        inputs.Children.Add(amount);

        var toBlock = new StackPanel { Spacing = 4 };
        toBlock.Children.Add(Heading("To"));
        toBlock.Children.Add(destination);
        summary.Children.Add(toBlock);
        summary.Children.Add(Costs());

        activity.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        activity.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        activity.Children.Add(spinner);
        Grid.SetColumn(progress, 1);
        activity.Children.Add(progress);

        var body = new StackPanel { Spacing = 16, Padding = new Thickness(0, 2, 8, 4) };
        // This order is the vertical layout: status banner first, error banner last.
        foreach (UIElement element in new UIElement[]
        {
            status, fromBlock, inputs, summary, password, activity, retry, explorer, error,
        })
        {
            body.Children.Add(element);
        }
        scroll.Content = body;
        Content = scroll;

        PrimaryButtonClick += OnPrimary;
        CloseButtonClick += OnCloseClick;
        // Blocks every way of closing while a request runs, unless the node has already stopped.
        Closing += (_, args) => args.Cancel = operation != null && !stopped;
        // Reapplies the bridge's current state on open, which may be newer than the snapshot
        // passed to the constructor.
        Opened += (_, _) =>
        {
            if (bridge != null)
            {
                bridge.StateChanged += OnState;
                bridge.Exited += OnStopped;
                if (bridge.State.ValueKind == JsonValueKind.Object)
                {
                    ApplyState(bridge.State);
                }
                FocusInput();
            }
        };
        Closed += OnClosed;
        retry.Click += async (_, _) =>
        {
            // Rechecks the enabled flag Refresh computed and requires a payment id before asking
            // the node to resubmit.
            if (bridge != null && retry.IsEnabled && PaymentId.Length > 0)
            {
                await Run("Resubmitting payment…", () => bridge.Send("retryPayment", new() { ["paymentId"] = PaymentId }));
            }
        };
        explorer.Click += async (_, _) =>
        {
            // The link is rebuilt and validated on every click; a launch that throws or returns
            // false shows an error, unless the dialog has closed meanwhile.
            if (ExplorerLink(Payment) is not Uri uri)
            {
                return;
            }
            try
            {
                if (await global::Windows.System.Launcher.LaunchUriAsync(uri))
                {
                    return;
                }
            }
            catch (Exception)
            {
            }
            if (!closed)
            {
                ShowError("Could not open the explorer.");
            }
        };
        // A snapshot that is not an object is ignored here, leaving the controls as constructed.
        ApplyState(state);
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold };

    private static TextBlock Address() =>
        new()
        {
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 13,
            LineHeight = 18,
        };

    private Grid Costs()
    {
        // Two columns: caption on the left, right-aligned amount on the right; Total gets bold
        // text and extra top spacing.
        var grid = new Grid { RowSpacing = 6, ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        void Row(string caption, TextBlock coins, bool strong = false)
        {
            // Each call appends a row, so its index is the current row count: Amount 0, Network
            // fee 1, Total 2.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = caption };
            coins.TextAlignment = TextAlignment.Right;
            coins.TextWrapping = TextWrapping.Wrap;
            if (strong)
            {
                label.FontWeight = coins.FontWeight = FontWeights.SemiBold;
                label.Margin = coins.Margin = new Thickness(0, 4, 0, 0);
            }
            Grid.SetRow(label, row);
            Grid.SetRow(coins, row);
            Grid.SetColumn(coins, 1);
            grid.Children.Add(label);
            grid.Children.Add(coins);
        }
        Row("Amount", value);
        Row("Network fee", fee);
        Row("Total", total, strong: true);
        return grid;
    }

    /// <summary>
    /// Returns "" for a non-object or a missing key; a JSON number comes back as its raw text, so
    /// height 1500 gives "1500".
    /// </summary>
    private static string TextOf(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) ? value.ToString() : "";

    /// <summary>
    /// For example "1234.5" becomes "1,234.50000000 test-TELTADOR"; a missing or unparsable value
    /// shows an em dash. The balance passes an empty suffix because BalanceText adds its own.
    /// </summary>
    private static string Coins(JsonElement obj, string key, string suffix = " test-TELTADOR") =>
        decimal.TryParse(TextOf(obj, key), CultureInfo.InvariantCulture, out var v)
            ? v.ToString("N8", English) + suffix : "—";

    private static Visibility Visible(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Default when there is no snapshot yet or it has no payment, so every TextOf on it yields "".
    /// </summary>
    private JsonElement Payment => state.ValueKind == JsonValueKind.Object && state.TryGetProperty("payment", out var value) ? value : default;
    private string PaymentId => TextOf(Payment, "id");
    private bool Reviewing => review.ValueKind == JsonValueKind.Object;

    // The explorer is a fixed site: the URL is assembled here from a
    // verified 48-byte txid and height and must match the node's link.
    private static Uri? ExplorerLink(JsonElement payment)
    {
        // The id must be exactly 96 lowercase hex characters; anything else hides the explorer
        // button.
        string id = TextOf(payment, "id");
        if (id.Length != 96 || !id.All(char.IsAsciiHexDigitLower))
        {
            return null;
        }
        string url = "https://chain-explorer.example/explorer.html#tx/" + id;
        // Height is appended only when it is a positive integer: height 1500 adds "/1500", while a
        // missing height or 0 leaves the URL ending at the id, and the node's explorerUrl must
        // then end there too.
        if (payment.TryGetProperty("height", out var height)
            && height.ValueKind == JsonValueKind.Number && height.TryGetInt64(out long block) && block > 0)
        {
            url += "/" + block.ToString(CultureInfo.InvariantCulture);
        }
        return url == TextOf(payment, "explorerUrl") ? new Uri(url) : null;
    }

    /// <summary>
    /// Snapshots may arrive off the UI thread; a snapshot that cannot be queued is dropped.
    /// </summary>
    private void OnState(JsonElement snapshot) =>
        _ = queue.TryEnqueue(() => ApplyState(snapshot));

    /// <summary>
    /// Clears the password and freezes the dialog on the "node stopped" message; ignored once the
    /// dialog has closed.
    /// </summary>
    private void OnStopped() =>
        _ = queue.TryEnqueue(() =>
        {
            if (closed)
            {
                return;
            }
            stopped = true;
            password.Password = "";
            Refresh();
        });

    private async void OnClosed(ContentDialog dialog, ContentDialogClosedEventArgs args)
    {
        // Set first so pending continuations in Run and OnPrimary stop touching the controls.
        closed = true;
        password.Password = "";
        spinner.IsActive = false;
        if (bridge is null)
        {
            return;
        }
        bridge.StateChanged -= OnState;
        bridge.Exited -= OnStopped;
        // A review left open while the node still runs is cancelled on the node; failures are
        // swallowed because nothing is left to show them.
        if (!Reviewing || stopped)
        {
            return;
        }
        // Return to editing unless a confirmed payment has just
        // cleared the form.
        try
        {
            await bridge.Send("cancelPaymentReview", null);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// In review mode Back keeps the dialog open and returns to the form; in every other mode the
    /// close goes ahead.
    /// </summary>
    private async void OnCloseClick(ContentDialog dialog, ContentDialogButtonClickEventArgs args)
    {
        if (!Reviewing || stopped)
        {
            return;
        }
        args.Cancel = true;
        if (operation != null)
        {
            return;
        }
        password.Password = "";
        await Run("Returning to the payment form…", async () =>
        {
            if (bridge != null)
            {
                await bridge.Send("cancelPaymentReview", null);
            }
            // Cleared only after the node accepted the cancel; if Send throws, Run shows the error
            // and the review stays.
            review = default;
        });
    }

    private async void OnPrimary(ContentDialog dialog, ContentDialogButtonClickEventArgs args)
    {
        // The primary button never closes the dialog; the mode picks the action, checking result
        // view first, then review, then form.
        args.Cancel = true;
        if (bridge is null || !IsPrimaryButtonEnabled || stopped || operation != null)
        {
            return;
        }
        if (showingResult)
        {
            string paymentId = PaymentId;
            // The file name uses the first 12 characters of the id.
            if (paymentId.Length < 12)
            {
                return;
            }
            await Run("Saving receipt…", async () =>
            {
                string? path = await FileDialogs.SaveJsonAsync(hwnd, "TELTADOR-payment-" + paymentId[..12] + ".json");
                // Gives up if the picker was cancelled, the dialog closed, the node stopped, or a
                // different payment is now shown.
                if (path is null || closed || stopped || paymentId != PaymentId)
                {
                    return;
                }
                await bridge.Send("exportPayment", new() { ["path"] = path });
            });
        }
        else if (Reviewing)
        {
            await Run("Signing payment…", async () =>
            {
                // The password is read into the request before the box is cleared, and the box is
                // cleared even if the request later fails.
                Task<JsonElement> request = bridge.Send("confirmPayment", new()
                {
                    ["paymentId"] = TextOf(review, "id"),
                    ["password"] = password.Password,
                });
                password.Password = "";
                await request;
                if (closed)
                {
                    return;
                }
                // The dialog does not close on its own, so clear the fields
                // there rather than leaving the payment in the form.
                recipient.Text = amount.Text = "";
            });
        }
        else
        {
            await Run("Checking the amount and network fee…", async () =>
            {
                // The node checks the trimmed text and prices the fee; the preview is used only if
                // the dialog is still open and the node running.
                JsonElement preview = await bridge.Send("reviewPayment", new()
                {
                    ["recipient"] = recipient.Text.Trim(),
                    ["amount"] = amount.Text.Trim(),
                });
                if (!closed && !stopped)
                {
                    SetReview(preview);
                }
            });
        }
    }

    /// <summary>
    /// Leaves the result view and makes the given preview the open review.
    /// </summary>
    internal void SetReview(JsonElement data)
    {
        showingResult = false;
        review = data.Clone();
        Refresh();
    }

    /// <summary>
    /// Ignores snapshots after close or node exit, and any snapshot that is not an object.
    /// </summary>
    internal void ApplyState(JsonElement snapshot)
    {
        if (closed || stopped || snapshot.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        state = snapshot.Clone();
        string status = TextOf(Payment, "status");
        // Result view starts on an in-progress status, or when the state's payment id equals the
        // reviewed id, which means the reviewed payment was submitted; "confirmed" or "conflicted"
        // alone do not switch to it.
        if (status is "pending" or "unknown" or "submitting" or "recovery-error"
            || (Reviewing && PaymentId.Length != 0 && TextOf(review, "id") == PaymentId))
        {
            showingResult = true;
        }
        // A submission may complete while the page is still reviewing it;
        // drop the stale review so a later retry cannot reuse its node id.
        if (showingResult && Reviewing)
        {
            review = default;
            password.Password = "";
        }
        Refresh();
    }

    /// <summary>
    /// Recomputes the whole dialog from state, review and the flags, so it can be called after any
    /// change.
    /// </summary>
    private void Refresh()
    {
        JsonElement payment = Payment;
        string verdict = TextOf(payment, "status");
        // Connected and locked accept only a literal JSON true; a missing wallet path also counts
        // as locked.
        bool connected = state.ValueKind == JsonValueKind.Object && state.TryGetProperty("connected", out var linkValue)
            && linkValue.ValueKind == JsonValueKind.True;
        bool locked = TextOf(state, "walletPath").Length == 0
            || (state.TryGetProperty("walletLocked", out var lockValue)
                && lockValue.ValueKind == JsonValueKind.True);
        bool idle = !stopped && operation is null;
        bool watching = verdict is "pending" or "unknown";
        string address = TextOf(state, "address");
        // The result view reads the saved payment, the other modes read the review, which is empty
        // on the form.
        JsonElement shown = showingResult ? payment : review;
        string sending = TextOf(shown, "sender");
        // Without a sender the wallet address is shown, and the balance line appears only when the
        // sender is that address.
        if (sending.Length == 0)
        {
            sending = address;
        }
        if (sender.Text != sending)
        {
            sender.Text = sending;
        }
        available.Visibility = Visible(sending == address);
        BalanceText.Set(available, Coins(state, "spendableBalance", ""), "Available at this address  ", " test-TELTADOR");
        Title = showingResult ? "Payment details" : Reviewing ? "Review payment" : "Send";
        CloseButtonText = Reviewing && !stopped ? "Back" : "Close";
        // An empty text hides the primary button, as in result view for a payment without an id.
        PrimaryButtonText = showingResult
            ? PaymentId.Length > 0 ? "Save receipt" : ""
            : Reviewing ? "Confirm and send" : "Review";
        // In the form and review modes sending needs an idle, unlocked, connected wallet whose
        // address is the sender; confirming also needs a review id.
        IsPrimaryButtonEnabled = idle && (showingResult
            ? PaymentId.Length > 0
            : !locked && connected && sending == address
              && (!Reviewing || TextOf(review, "id").Length > 0));
        inputs.Visibility = Visible(!showingResult && !Reviewing);
        recipient.IsEnabled = amount.IsEnabled = idle;
        password.Visibility = Visible(Reviewing);
        password.IsEnabled = idle && !locked;
        summary.Visibility = Visible(Reviewing || (showingResult && PaymentId.Length > 0));
        if (summary.Visibility == Visibility.Visible)
        {
            string shownRecipient = TextOf(shown, "recipient");
            if (destination.Text != shownRecipient)
            {
                destination.Text = shownRecipient;
            }
            value.Text = Coins(shown, "amount");
            fee.Text = Coins(shown, "fee");
            total.Text = Coins(shown, "total");
        }
        // Messages appear only in result view; unknown, conflicted and recovery-error show the
        // node's error text.
        string message = !showingResult
            ? ""
            : verdict switch
            {
                "confirmed" => "Payment confirmed in block " + TextOf(payment, "height") + ".",
                "pending" => "Payment submitted.",
                "unknown" or "conflicted" or "recovery-error" => TextOf(payment, "error"),
                _ => "",
            };
        status.Severity = verdict switch
        {
            "confirmed" => InfoBarSeverity.Success,
            "unknown" => InfoBarSeverity.Warning,
            "conflicted" or "recovery-error" => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational,
        };
        status.Message = message;
        status.IsOpen = message.Length > 0;
        status.Visibility = Visible(status.IsOpen);
        retry.Visibility = Visible(showingResult && watching);
        retry.IsEnabled = idle && !locked;
        explorer.Visibility = Visible(showingResult && ExplorerLink(payment) != null);
        // A submitting status outranks the running operation's message, which outranks the waiting
        // text shown for a pending payment while connected and unlocked.
        string progressText = verdict == "submitting"
            ? "Sending payment…"
            : operation ?? (verdict == "pending" && connected && !locked
                ? "Waiting for block confirmation…" : "");
        spinner.IsActive = !stopped && progressText.Length > 0;
        spinner.Visibility = Visible(spinner.IsActive);
        // Priority: node stopped, then progress, then the unlock hint for a pending or unknown
        // payment, then the connection warning.
        progress.Text = stopped ? "The node stopped. Reopen the app."
            : progressText.Length > 0 ? progressText
            : watching && locked ? "Unlock the wallet to resubmit the payment."
            : !connected ? "No connection to the testnet" : "";
        activity.Visibility = Visible(progress.Text.Length > 0);
    }

    private void FocusInput()
    {
        // Result view and a frozen dialog get no focus; review focuses the password, the form
        // focuses the recipient.
        if (closed || stopped || showingResult)
        {
            return;
        }
        if (Reviewing)
        {
            password.Focus(FocusState.Programmatic);
            return;
        }
        recipient.Focus(FocusState.Programmatic);
    }

    private void ShowError(string message)
    {
        // An empty message hides the error bar.
        error.Message = message;
        error.IsOpen = message.Length > 0;
        error.Visibility = Visible(error.IsOpen);
    }

    // One wallet operation at a time; a busy window ignores the
    // second action rather than queueing an ambiguous second send.
    private async Task Run(string message, Func<Task> action)
    {
        // A second action while one is running is dropped, not queued.
        if (closed || stopped || operation != null)
        {
            return;
        }
        // Set before Refresh so buttons disable and the spinner shows this message during the
        // request.
        operation = message;
        ShowError("");
        Refresh();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            if (!closed)
            {
                // Any failure of the action, including a node rejection, appears as the
                // exception's message.
                ShowError(ex.Message);
            }
        }
        finally
        {
            // Cleared first so ApplyState and Refresh see an idle dialog; reapplying the bridge's
            // state can switch to result view once a payment went through.
            operation = null;
            if (!closed)
            {
                if (!stopped && bridge?.State.ValueKind == JsonValueKind.Object)
                {
                    ApplyState(bridge.State);
                }
                else
                {
                    Refresh();
                }
                FocusInput();
                // An error is scrolled into view; otherwise the view jumps to the top without
                // animation.
                if (error.IsOpen)
                {
                    error.StartBringIntoView();
                }
                else
                {
                    scroll.ChangeView(null, 0, null, true);
                }
            }
        }
    }
}
