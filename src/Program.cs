/*
 * Entry point of the agent executable. Velopack's install and uninstall hooks run first and may
 * end the process there. After that, code-page encodings and WinForms settings are set up. A first
 * argument of "pair" or "resend-hamlog" runs a one-shot command that shows a message box and
 * returns 0 or 1. Otherwise the process takes a single-instance guard and runs the tray
 * application context until it exits.
 */
using System.Text;
using Velopack;

namespace DalriRix.Agent;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack のフック処理を、他のどの処理より前に最優先で実行する。
        // フック用の引数付きで起動された場合はここで処理が終わり、
        // ペアリング・単一起動などの本処理には進まない。
        //   初回起動時          : 設定に従って自動起動を登録。
        //   アンインストール前 : 自動起動を解除。
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnFirstRun(_ => StartupRegistration.Apply(AgentConfig.LoadOrCreateDefault().LaunchAtLoginEnabled))
            .OnBeforeUninstallFastCallback(_ => StartupRegistration.Disable())
            .Run();

        // Registers the code-page encoding provider so later code can get non-Unicode code-page
        // encodings from Encoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();

        // The command name is matched case-insensitively. Pairing does not take the
        // single-instance guard, so it can run beside a running agent.
        if (args.Length != 0 && string.Equals(args[0], "pair", StringComparison.OrdinalIgnoreCase))
        {
            return RunPairing(args);
        }

        if (args.Length != 0 && string.Equals(args[0], "resend-hamlog", StringComparison.OrdinalIgnoreCase))
        {
            return RunResendHamlog();
        }

        // Because of the using declaration, the guard is held until Application.Run returns and
        // Main ends, which covers the whole tray session.
        using var singleInstance = SingleInstanceGuard.TryAcquire();
        if (singleInstance is null)
        {
            MessageBox.Show(
                "DalriRix エージェントは既に起動しています。",
                "DalriRix",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 1;
        }

        Application.Run(new AgentApplicationContext());
        return 0;
    }

    /// <summary>
    /// The server comes from --server or else from the saved config, and the name defaults to the
    /// machine name. A missing server or code throws inside the try, so the user sees the usage
    /// text and the method returns 1.
    /// </summary>
    private static int RunPairing(string[] args)
    {
        var server = GetOption(args, "--server");
        var code = GetOption(args, "--code");
        var name = GetOption(args, "--name") ?? Environment.MachineName;

        var config = AgentConfig.LoadOrCreateDefault();
        server ??= config.ServerBaseUrl;

        try
        {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(code))
            {
                throw new InvalidOperationException(
                    "使い方: dalririx-agent.exe pair --server <URL> --code <ペアリングコード> [--name <表示名>]");
            }

            using var signer = AgentSigningKeyStore.OpenOrCreate();
            var client = new AgentPairingClient();
            // Main is synchronous, so the async pairing call is waited on directly.
            var result = client.PairAsync(server, code, name, signer, CancellationToken.None).GetAwaiter().GetResult();
            // The config is changed and saved only after PairAsync succeeds, so a failed pairing
            // leaves the saved settings as they were.
            config.ServerBaseUrl = server;
            config.AgentId = result.AgentId;
            config.ServerInstanceId = result.ServerInstanceId;
            config.PrimaryBinding.Role = result.Role;
            config.Save();

            MessageBox.Show(
                $"ペアリングが完了しました。\nagentId: {result.AgentId}\nserver: {server}\n以後の要求はこの端末の署名鍵で認証されます。",
                "DalriRix ペアリング",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"ペアリングに失敗しました。\n{ex.Message}",
                "DalriRix ペアリング",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int RunResendHamlog()
    {
        // Needs the same guard as the tray app, so baselines are not cleared while a running agent
        // is using the state stores.
        using var singleInstance = SingleInstanceGuard.TryAcquire();
        if (singleInstance is null)
        {
            MessageBox.Show(
                "DalriRix エージェントが起動中です。トレイアイコンから終了してから再実行してください。",
                "DalriRix HAMLOG再送",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return 1;
        }

        try
        {
            var config = AgentConfig.LoadOrCreateDefault();
            var primary = config.PrimaryBinding;
            var cleared = 0;
            var stores = 0;
            // Deduplicates state paths case-insensitively. Two bindings that resolve to the same
            // database are cleared once, and paths whose file does not exist are skipped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var binding in config.Bindings)
            {
                var isPrimary = ReferenceEquals(binding, primary);
                var statePath = BindingRuntimePaths.StateDatabasePath(config, binding, isPrimary);
                if (!seen.Add(statePath) || !File.Exists(statePath))
                {
                    continue;
                }

                var store = new LocalStateStore(statePath);
                // cleared adds up the counts each store returns, and stores counts the databases
                // touched. For example, two bindings that share one existing file and a third with
                // a missing file give stores = 1.
                cleared += store.ClearHamlogBaselineAsync(CancellationToken.None).GetAwaiter().GetResult();
                stores++;
            }

            MessageBox.Show(
                $"HAMLOG差分基準をクリアしました（{stores}ストア・{cleared}件）。\n" +
                "エージェントを起動すると次回スキャンで全レコードが再送され、" +
                "サーバ側の自己修復で読み取りの訂正（コール表記・QSL欄の位置）が反映されます。",
                "DalriRix HAMLOG再送",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"HAMLOG再送の準備に失敗しました。\n{ex.Message}",
                "DalriRix HAMLOG再送",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string? GetOption(string[] args, string optionName)
    {
        // The loop stops one short of the end, so an option given as the last argument with no
        // value yields null. The first match wins; for example, ["pair","--code"] returns null for
        // --code.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], optionName, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
