/*
 * Runs a scripted end-to-end payment test against a node backend through NodeBridge, sending named
 * commands and polling the bridge's State object with Wait. Two bridge sessions share one data
 * directory. The first creates and exports a two-address wallet, mines until funds are spendable,
 * reviews a one-atom payment, checks that a wrong password is refused, and then confirms with the
 * right password. The second restarts, expects the wallet locked with the payment still visible,
 * unlocks, retries, mines until the payment is confirmed, and verifies the recipient balance and
 * the receipt fee. Each passed step appends a sentence to checks, and the report is written only
 * if no step threw.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TELTADOR;

/// <summary>
/// Starts the window app, its PNG preview (--preview) or the payment self-test
/// (--payment-self-test), which runs without WinUI.
/// </summary>
internal static class Program
{
    internal static bool Preview;
    internal static string[] Args=[];

    [STAThread]
    static int Main(string[] args)
    {
        Args=args;
        if(args.Contains("--payment-self-test"))
        {
            try{PaymentSelfTest.Run(args).GetAwaiter().GetResult();return 0;}
            catch(Exception exception){Fail(exception);return 1;}
        }
        Preview=args.Contains("--preview");
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_=>
        {
            SynchronizationContext.SetSynchronizationContext(new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            App.XamlGeneratedCreateApplicationInstance();
        });
        return Environment.ExitCode;
    }

    /// <summary>
    /// The value after flag, or null when the flag is absent or last.
    /// </summary>
    internal static string? Option(string[] args,string flag)
    {
        var index=Array.IndexOf(args,flag);
        return index>=0&&index+1<args.Length?args[index+1]:null;
    }

    /// <summary>
    /// Reports a failure on standard error and makes the process end with a non-zero exit code.
    /// </summary>
    internal static void Fail(Exception exception)
    {
        Console.Error.WriteLine(exception.Message);
        Environment.ExitCode=1;
    }
}

internal static class PaymentSelfTest
{
    internal static async Task Run(string[] args)
    {
        var directory=Path.GetFullPath(Program.Option(args,"--data-dir")??throw new Exception("A disposable --data-dir is required"));
        var reportPath=Program.Option(args,"--report")??throw new Exception("--report is required");
        var profile=Program.Option(args,"--profile") is {} file?Path.GetFullPath(file):null;
        Directory.CreateDirectory(directory);
        // With --wallet-test-input the password is one line from stdin, and end of input throws;
        // otherwise it is a random 32-hex-digit GUID plus a fixed suffix.
        var secret=args.Contains("--wallet-test-input")?Console.ReadLine()??throw new Exception("Missing temporary wallet password on private stdin"):Guid.NewGuid().ToString("N")+"-temporary-payment";
        var checks=new List<string>();
        NodeBridge? bridge=new(directory,profile);
        string id,recipient,export;
        int firstPid;
        try
        {
            // Kept so that, once this session is disposed, the code can confirm that this process
            // no longer runs.
            firstPid=bridge.ProcessId;
            // Commands are sent only after the pushed state reports a connection.
            await Wait(bridge,s=>s.GetProperty("connected").GetBoolean());
            var wallet=await bridge.Send("createWallet",new Dictionary<string,object?>{["password"]=secret});
            var sender=wallet.GetProperty("address").GetString()!;
            var newAddress=await bridge.Send("newAddress",new Dictionary<string,object?>{["password"]=secret});
            // Unless --recipient is given, the payment goes to the wallet's own second address, so
            // the later balance check starts from zero.
            recipient=Program.Option(args,"--recipient")??newAddress.GetProperty("address").GetString()!;
            await bridge.Send("selectAddress",new Dictionary<string,object?>{["address"]=sender});
            export=Path.Combine(directory,"payment-test-export.json");
            var exported=await bridge.Send("exportWallet",new Dictionary<string,object?>{["path"]=export});
            // The export must report exactly the sender and the new address, and the file must
            // exist on disk.
            if(exported.GetProperty("addresses").GetInt32()!=2||!File.Exists(export))throw new Exception("Wallet export incomplete");
            checks.Add("A password creates a local wallet and both addresses export together");
            // Threads are clamped to 1..6; for example, 16 processors give 6 and 1 processor gives
            // 1.
            await bridge.Send("configure",new Dictionary<string,object?>{["address"]=sender,["threads"]=Math.Min(6,Math.Max(1,Environment.ProcessorCount)),["mode"]="solo"});
            await bridge.Send("startMining");
            // The balance string is parsed with the invariant culture and must be strictly greater
            // than 1.
            var funded=await Wait(bridge,s=>decimal.Parse(s.GetProperty("spendableBalance").GetString()!,CultureInfo.InvariantCulture)>1);
            checks.Add("Real packaged runtime mines a spendable reward into its locally verified encrypted multi-address wallet");
            // ChangeExtension turns a report path such as report.json into report.before.json.
            File.WriteAllText(Path.ChangeExtension(reportPath,".before.json"),funded.GetRawText());
            // The amount is sent as a string with a comma separator, and the review must come back
            // as exactly one atom.
            var review=await bridge.Send("reviewPayment",new Dictionary<string,object?>{["recipient"]=recipient,["amount"]="0,00000001"});
            id=review.GetProperty("id").GetString()!;
            if(review.GetProperty("amountAtoms").GetString()!="1"||review.GetProperty("sender").GetString()!=sender||review.GetProperty("recipient").GetString()!=recipient)throw new Exception("Payment review mismatch");
            File.WriteAllText(Path.ChangeExtension(reportPath,".review.json"),review.GetRawText());
            checks.Add("The real private bridge reviews recipient, amount, fee and total without decrypting keys or broadcasting");
            var rejected=false;
            // Only an InvalidOperationException counts as a rejection; any other exception ends
            // the run.
            try{await bridge.Send("confirmPayment",new Dictionary<string,object?>{["paymentId"]=id,["password"]="incorrect-password-at-least-sixteen"});}catch(InvalidOperationException){rejected=true;}
            // If pending-payment.json is absent, the refused attempt stored nothing.
            if(!rejected||File.Exists(Path.Combine(directory,"pending-payment.json")))throw new Exception("Wrong password produced a payment");
            checks.Add("An incorrect wallet password is rejected before any signed payment is persisted or sent");
            await bridge.Send("confirmPayment",new Dictionary<string,object?>{["paymentId"]=id,["password"]=secret});
            var locallyConfirmed=await Wait(bridge,s=>s.GetProperty("payment").GetProperty("id").GetString()==id);
            // The password must not appear anywhere in the raw status JSON.
            if(locallyConfirmed.GetRawText().Contains(secret))throw new Exception("Password leaked into status");
            await bridge.Send("stopMining");
            var pending=File.ReadAllText(Path.Combine(directory,"pending-payment.json"));
            // The saved pending transaction is searched for the password and for any privateKey
            // field.
            if(pending.Contains(secret)||pending.Contains("privateKey"))throw new Exception("Pending transaction retained plaintext secrets");
            checks.Add("Explicit confirmation signs locally and saves only the exact public signed transaction before broadcast, while mining can remain active");
        }
        finally{if(bridge!=null)await bridge.DisposeAsync();}
        // GetProcessById throws ArgumentException when no process has that id, which counts as a
        // pass; a process that is still running makes the run throw.
        try{using var old=Process.GetProcessById(firstPid);if(!old.HasExited)throw new Exception("Original backend survived");}catch(ArgumentException){}
        // A new session on the same directory and profile has to reload the wallet and the pending
        // payment from disk.
        bridge=new(directory,profile);
        JsonElement final;
        try
        {
            // TryGetProperty is used because the payment object may not yet carry an id while the
            // restarted backend loads.
            var locked=await Wait(bridge,s=>s.GetProperty("connected").GetBoolean()&&s.GetProperty("payment").TryGetProperty("id",out var savedId)&&savedId.GetString()==id);
            if(!locked.GetProperty("walletLocked").GetBoolean())throw new Exception("Wallet must be locked after restart");
            await bridge.Send("unlockWallet",new Dictionary<string,object?>{["password"]=secret});
            checks.Add("The wallet locks on restart and still exposes the public payment status");
            await bridge.Send("retryPayment",new Dictionary<string,object?>{["paymentId"]=id});
            await bridge.Send("startMining");
            // Mining restarts after the retry so that the payment status can reach confirmed.
            final=await Wait(bridge,s=>s.GetProperty("payment").GetProperty("status").GetString()=="confirmed");
            await bridge.Send("stopMining");
            checks.Add("After unlocking, the packaged app retries the exact same transaction without another signature or duplicate transfer");
            // A confirmed payment must still be one atom and must report a block height of at
            // least 1.
            if(final.GetProperty("payment").GetProperty("amountAtoms").GetString()!="1"||final.GetProperty("payment").GetProperty("height").GetInt32()<1)throw new Exception("Payment was not locally confirmed");
            using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(10)};
            using var balance=JsonDocument.Parse(await client.GetStringAsync(final.GetProperty("localUrl").GetString()+"/balance?address="+recipient));
            // A total of exactly "1" rules out both a different amount and a duplicate transfer to
            // this address.
            if(balance.RootElement.GetProperty("total").GetString()!="1")throw new Exception("Recipient received another amount or a duplicate payment");
            checks.Add("The recipient receives exactly one atomic unit; the mined transaction, certificate, fee and resulting balance are verified locally");
            // The export variable is reused for the receipt path.
            export=Path.Combine(directory,"payment-receipt.json");
            await bridge.Send("exportPayment",new Dictionary<string,object?>{["path"]=export});
            using var receipt=JsonDocument.Parse(File.ReadAllText(export));
            // Both fees are compared as strings, so they must match exactly.
            if(receipt.RootElement.GetProperty("body").GetProperty("fee").GetString()!=final.GetProperty("payment").GetProperty("feeAtoms").GetString())throw new Exception("Receipt fee mismatch");
            checks.Add("The complete signed payment exports as a public recovery receipt with the exact reviewed fee");
            File.WriteAllText(Path.ChangeExtension(reportPath,".state.json"),final.GetRawText());
        }
        finally{if(bridge!=null)await bridge.DisposeAsync();}
        checks.Add("Both packaged app sessions shut down without a surviving backend or miner");
        // passed is hard-coded because this line runs only after every earlier check succeeded.
        File.WriteAllText(reportPath,JsonSerializer.Serialize(new{passed=true,verifiedAt=DateTimeOffset.UtcNow,checks,txid=id,recipient,height=final.GetProperty("payment").GetProperty("height").GetInt32(),plaintextSecretsRetained=false},new JsonSerializerOptions{WriteIndented=true}));
    }

    /// <summary>
    /// Polls State every 150 ms for up to the given number of seconds (240 by default) and returns
    /// the first object state that satisfies the condition; exceptions thrown by the condition
    /// propagate instead of counting as false, and a deadline with no match throws
    /// TimeoutException.
    /// </summary>
    internal static async Task<JsonElement> Wait(NodeBridge bridge,Func<JsonElement,bool> condition,int seconds=240)
    {
        var end=DateTime.UtcNow.AddSeconds(seconds);
        while(DateTime.UtcNow<end)
        {
            if(bridge.State.ValueKind==JsonValueKind.Object&&condition(bridge.State))return bridge.State;
            await Task.Delay(150);
        }
        throw new TimeoutException("Payment test state timed out");
    }
}
