/*
 * Shows a fixed-width dialog that collects a server URL, pairing code and display name, plus a
 * Hamlog.hdb or Hamlogw.exe path depending on the mode and the lookup-only checkbox, then pairs
 * this machine with the server. The constructor lays everything out in a three-column table and
 * wires the two checkboxes to ApplyServerUrlEditability and ApplyRoleEditability, which show or
 * hide inputs and rewrite the result label. The pair button runs RunPairingAsync, which validates
 * input, opens or creates a signing key, calls AgentPairingClient.PairAsync and checks that the
 * returned role matches the checkbox. On success it sets Result, and AddedBinding in add-binding
 * mode, then closes with DialogResult.OK; on validation errors, role mismatch or exceptions the
 * form stays open with the message shown. Callers read Result, AddedBinding, ServerUrl,
 * HamlogExecutablePath and LookupOnlyRequested after the dialog returns.
 */
using System.Diagnostics;

namespace DalriRix.Agent;

/// <summary>
/// 簡易ペアリング画面。ペアリングコードと表示名をサーバへ送り、
/// 登録済み端末IDを表示する。
/// <para>
/// ペアリングは概ね一度きりの作業なので常用UIは持たず、ネットワーク処理は
/// <see cref="AgentPairingClient"/>へ委譲する。
/// 結果表示後は<see cref="Result"/>を返して<c>DialogResult.OK</c>で閉じる。
/// </para>
/// </summary>
internal sealed class PairingForm : Form
{
    private readonly TextBox _serverUrlTextBox = new();
    private readonly CheckBox _changeServerCheckBox = new();
    private readonly Label _serverWarningLabel = new();
    private readonly LinkLabel _issuePageLink = new();
    private readonly TextBox _pairingCodeTextBox = new();
    private readonly TextBox _displayNameTextBox = new();
    private readonly TextBox _hamlogHdbPathTextBox = new();
    private readonly CheckBox _lookupOnlyCheckBox = new();
    private readonly TextBox _hamlogExecutablePathTextBox = new();
    private readonly Label _hamlogHdbLabel = new();
    private readonly Label _hamlogExecutableLabel = new();
    private readonly Button _hamlogHdbBrowseButton = new();
    private readonly Button _hamlogExecutableBrowseButton = new();
    private readonly Label _currentStateLabel = new();
    private readonly Label _resultLabel = new();
    private readonly Button _pairButton = new();
    private readonly Button _closeButton = new();
    /// <summary>
    /// URL restored into the server box whenever the change-server checkbox is cleared, so edits
    /// made while unlocked are discarded on relock.
    /// </summary>
    private readonly string _fixedServerUrl;
    /// <summary>
    /// Chooses between adding a logbook binding with its own signing key and plain pairing with the
    /// default key; it affects labels, which inputs are required and how failures clean up.
    /// </summary>
    private readonly bool _addBindingMode;

    /// <summary>ペアリング結果（未完了・失敗時はnull）。</summary>
    public AgentPairingResult? Result { get; private set; }

    /// <summary><see cref="PairingForm"/>のログブック追加モードでペアリング成功時に作られる紐付け。</summary>
    public AgentBinding? AddedBinding { get; private set; }

    /// <summary>「参照専用」にチェックされているか（ユーザーリスト照会のみ。このPCのHDBは不要・対象外）。</summary>
    public bool LookupOnlyRequested => _lookupOnlyCheckBox.Checked;

    /// <summary>Hamlogw.exeの場所（HDBのパスから推定できないので明示的に保存する）。</summary>
    public string HamlogExecutablePath => _hamlogExecutablePathTextBox.Text.Trim();

    /// <summary>現在入力されているサーバURL（接続先を変更した場合は自動更新の取得元もそれに揃える）。</summary>
    public string ServerUrl => _serverUrlTextBox.Text.Trim();

    /// <summary>
    /// The starting height of 100 is only a placeholder; FitHeightToContent replaces it with the
    /// table's preferred height once all rows are added.
    /// </summary>
    public PairingForm(AgentConfig config, bool addBindingMode = false)
    {
        _addBindingMode = addBindingMode;
        Text = addBindingMode ? "DalriRix ログブックを追加" : "DalriRix サーバとペアリング";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ShowIcon = false;
        ClientSize = new Size(560, 100);

        // RowCount is declared up front so the loop below can give every row an AutoSize style
        // before controls are placed.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
            ColumnCount = 3,
            RowCount = 14,
        };
        // Column 0 holds labels, column 1 stretches with the dialog, and column 2 holds the browse
        // buttons.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
        for (var i = 0; i < table.RowCount; i++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        // 現在の状態の説明
        _currentStateLabel.AutoSize = true;
        // A maximum width of 520 with height 0 makes the AutoSize label wrap long text instead of
        // widening the dialog past 560.
        _currentStateLabel.MaximumSize = new Size(520, 0);
        _currentStateLabel.Margin = new Padding(3, 3, 3, 12);
        _currentStateLabel.Text = BuildCurrentStateText(config, addBindingMode);

        // サーバURLは初期値では配布元（既定）に固定して編集不可。
        // 人柱・開発用サーバに参加する場合だけ「接続先サーバを変更する」で解ロックする。
        _fixedServerUrl = string.IsNullOrWhiteSpace(config.ServerBaseUrl)
            ? "https://logbook-server.example"
            : config.ServerBaseUrl;
        // Starts read-only and out of the tab order so the default server is used unless the user
        // explicitly unlocks it.
        _serverUrlTextBox.Dock = DockStyle.Fill;
        _serverUrlTextBox.Text = _fixedServerUrl;
        _serverUrlTextBox.ReadOnly = true;
        _serverUrlTextBox.TabStop = false;
        _serverUrlTextBox.BackColor = SystemColors.Control;
        _changeServerCheckBox.Text = "接続先サーバを変更する（ステージング・開発用）";
        _changeServerCheckBox.AutoSize = true;
        // The left margin of 133 is the 130-pixel label column plus the usual 3-pixel margin, so a
        // checkbox spanning all three columns lines up with the input column.
        _changeServerCheckBox.Margin = new Padding(133, 0, 3, 0);
        _changeServerCheckBox.CheckedChanged += (_, _) => ApplyServerUrlEditability();
        _serverWarningLabel.AutoSize = true;
        _serverWarningLabel.MaximumSize = new Size(520, 0);
        _serverWarningLabel.ForeColor = Color.Firebrick;
        _serverWarningLabel.Margin = new Padding(3, 0, 3, 6);
        _serverWarningLabel.Text = "通常は変更不要です。人柱（ステージング）環境や開発サーバへ参加する場合だけ変更してください。エージェントの自動更新も接続先サーバの配信チャネルへ切り替わります。";
        _serverWarningLabel.Visible = false;

        // Web設定画面（ペアリングコードの発行ページを開くだけ）
        _issuePageLink.AutoSize = true;
        _issuePageLink.Text = "ペアリングコードの発行ページを開く（Webの設定画面）";
        _issuePageLink.Margin = new Padding(3, 0, 3, 6);
        _issuePageLink.LinkClicked += (_, _) => OpenIssuePage();

        _pairingCodeTextBox.Dock = DockStyle.Fill;
        _pairingCodeTextBox.PlaceholderText = addBindingMode
            ? "追加したいログブックをアクティブにして「ペアリングコードを発行」で表示したコード"
            : "Webの設定「Windowsエージェント」→「ペアリングコードを発行」で表示したコード";
        // Upper-casing as the user types means the code reaches PairAsync in upper case even if
        // typed in lower case.
        _pairingCodeTextBox.CharacterCasing = CharacterCasing.Upper;
        _displayNameTextBox.Dock = DockStyle.Fill;
        // In add-binding mode the name starts empty; RunPairingAsync then falls back to the
        // returned agentId for the binding's display name.
        _displayNameTextBox.Text = addBindingMode ? "" : Environment.MachineName;
        if (addBindingMode) _displayNameTextBox.PlaceholderText = "このログブックのローカル表示名（例: 実験用）";
        _hamlogHdbPathTextBox.Dock = DockStyle.Fill;
        _hamlogHdbPathTextBox.PlaceholderText = "このログブックへ対応させるローカルのHamlog.hdb";
        // 「参照専用」にすると同期用の入力欄は消える（HDBは参照専用エージェントには無関係・対象外）。
        _lookupOnlyCheckBox.Text = "参照専用（ユーザーリスト照会のみ。このPCのHDBは同期しない）";
        _lookupOnlyCheckBox.AutoSize = true;
        _lookupOnlyCheckBox.Margin = new Padding(133, 0, 3, 6);
        _lookupOnlyCheckBox.CheckedChanged += (_, _) => ApplyRoleEditability();
        _hamlogExecutablePathTextBox.Dock = DockStyle.Fill;
        _hamlogExecutablePathTextBox.PlaceholderText = "Hamlogw.exe の場所（参照専用ではHDBから推定できないため必須）";
        _hamlogExecutablePathTextBox.Text = config.HamlogExecutablePath;

        _resultLabel.AutoSize = true;
        _resultLabel.MaximumSize = new Size(520, 0);
        _resultLabel.ForeColor = SystemColors.GrayText;
        _resultLabel.Text = addBindingMode
            ? "追加するログブックごとに、そのログブックのペアリングコードとローカルのHamlog.hdbを指定します。追加は再起動後に同期を開始します。"
            : "ペアリングは一度だけ行えば十分です。以後の全要求がこの端末の署名鍵で認証されます。";

        _pairButton.Text = addBindingMode ? "追加する" : "ペアリング実行";
        _pairButton.AutoSize = true;
        // RunPairingAsync catches its own failures and reports them in the result label, so this
        // async handler does not let them escape.
        _pairButton.Click += async (_, _) => await RunPairingAsync();

        _closeButton.Text = "閉じる";
        _closeButton.AutoSize = true;
        // Setting DialogResult on the button closes the dialog with Cancel without any click
        // handler.
        _closeButton.DialogResult = DialogResult.Cancel;

        // Rows are filled top to bottom through this counter; full-width items span all three
        // columns, and the issue-page link spans columns 1 and 2 so it sits under the code box.
        var row = 0;
        table.Controls.Add(_currentStateLabel, 0, row);
        table.SetColumnSpan(_currentStateLabel, 3);
        row++;

        AddRow(table, row++, "サーバURL", _serverUrlTextBox);
        table.Controls.Add(_changeServerCheckBox, 0, row);
        table.SetColumnSpan(_changeServerCheckBox, 3);
        row++;
        table.Controls.Add(_serverWarningLabel, 0, row);
        table.SetColumnSpan(_serverWarningLabel, 3);
        row++;

        AddRow(table, row++, "ペアリングコード", _pairingCodeTextBox);
        table.Controls.Add(_issuePageLink, 1, row);
        table.SetColumnSpan(_issuePageLink, 2);
        row++;

        AddRow(table, row++, "表示名", _displayNameTextBox);
        table.Controls.Add(_lookupOnlyCheckBox, 0, row);
        table.SetColumnSpan(_lookupOnlyCheckBox, 3);
        row++;
        // The label instance is passed in so ApplyRoleEditability can hide it together with its
        // text box and browse button.
        AddRow(table, row, "Hamlog.hdb", _hamlogHdbPathTextBox, _hamlogHdbLabel);
        _hamlogHdbBrowseButton.Text = "参照...";
        _hamlogHdbBrowseButton.Dock = DockStyle.Fill;
        _hamlogHdbBrowseButton.Click += (_, _) => BrowseHdb(_hamlogHdbBrowseButton);
        table.Controls.Add(_hamlogHdbBrowseButton, 2, row);
        row++;
        AddRow(table, row, "Hamlogw.exe", _hamlogExecutablePathTextBox, _hamlogExecutableLabel);
        _hamlogExecutableBrowseButton.Text = "参照...";
        _hamlogExecutableBrowseButton.Dock = DockStyle.Fill;
        _hamlogExecutableBrowseButton.Click += (_, _) => BrowseHamlogExecutable(_hamlogExecutableBrowseButton);
        table.Controls.Add(_hamlogExecutableBrowseButton, 2, row);
        row++;
        // Run once after the role-dependent rows exist so their initial visibility matches the
        // checkbox; it also replaces the result text set earlier.
        ApplyRoleEditability();

        table.Controls.Add(_resultLabel, 0, row);
        table.SetColumnSpan(_resultLabel, 3);
        row++;

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(3, 12, 3, 3),
        };
        buttons.Controls.Add(_closeButton);
        buttons.Controls.Add(_pairButton);
        table.Controls.Add(buttons, 0, row);
        table.SetColumnSpan(buttons, 3);

        Controls.Add(table);
        // Enter triggers pairing and Escape triggers the close button.
        AcceptButton = _pairButton;
        CancelButton = _closeButton;
        // 「参照専用」の切り替え等で内容が変わっても下端が切れないよう、
        // 内容の希望サイズに高さを都度合わせる。
        table.Layout += (_, _) => FitHeightToContent(table);
        // Called once directly because the Layout handler is only attached now, after all controls
        // were added.
        FitHeightToContent(table);
    }

    private void FitHeightToContent(TableLayoutPanel table)
    {
        // Asking for the preferred size at the current width lets wrapped labels report their real
        // height. Changing ClientSize can raise Layout again, and the equality check stops the
        // repeat once the height already matches.
        var preferred = table.GetPreferredSize(new Size(ClientSize.Width, 0));
        if (ClientSize.Height != preferred.Height)
        {
            ClientSize = new Size(ClientSize.Width, preferred.Height);
        }
    }

    /// <summary>起動時のペアリング状態に応じた画面上部の説明文。</summary>
    private static string BuildCurrentStateText(AgentConfig config, bool addBindingMode)
    {
        if (addBindingMode)
        {
            return "追加するログブック専用の署名鍵をこの端末に作成し、そのログブックのエージェントとして登録します。既存のログブックの署名鍵には影響しません。";
        }

        // When the key store reports an existing key, the text shows the agentId from the config
        // and warns that pairing again registers the machine as a new device.
        return AgentSigningKeyStore.KeyExists(null)
            ? $"現在の状態: ペアリング済み（agentId: {config.AgentId}）。再実行すると新しい端末として登録し直します。"
            : "現在の状態: 未ペアリング。Webの設定 →「Windowsエージェント」で「ペアリングコードを発行」し、表示されたコードをここへ入力してください。";
    }

    /// <summary>サーバURLの編集可否（既定は固定・解ロック時は入力欄と注意書きを有効化）。</summary>
    private void ApplyServerUrlEditability()
    {
        // Unlocking makes the box editable, tabbable and white, shows the warning, and selects the
        // text so it can be overwritten at once.
        var unlocked = _changeServerCheckBox.Checked;
        _serverUrlTextBox.ReadOnly = !unlocked;
        _serverUrlTextBox.TabStop = unlocked;
        _serverUrlTextBox.BackColor = unlocked ? SystemColors.Window : SystemColors.Control;
        _serverWarningLabel.Visible = unlocked;
        if (unlocked)
        {
            _serverUrlTextBox.Focus();
            _serverUrlTextBox.SelectAll();
        }
        else
        {
            // Relocking puts the fixed URL back, so ServerUrl and RunPairingAsync never see a
            // half-edited value.
            _serverUrlTextBox.Text = _fixedServerUrl;
        }
    }

    /// <summary>
    /// 選択された役割（参照専用／同期）に応じて入力欄の要否とガイダンスを切り替える。
    /// 参照専用はHDBを取り扱わない（対象外）ため、HDB入力欄を隠しHamlogw.exeの場所だけ求める。
    /// </summary>
    private void ApplyRoleEditability()
    {
        var lookupOnly = _lookupOnlyCheckBox.Checked;
        // The HDB row appears only in add-binding mode without lookup-only; the Hamlogw.exe row
        // appears only with lookup-only. Plain sync pairing therefore shows neither.
        var hdbNeeded = _addBindingMode && !lookupOnly;
        _hamlogHdbLabel.Visible = hdbNeeded;
        _hamlogHdbPathTextBox.Visible = hdbNeeded;
        _hamlogHdbBrowseButton.Visible = hdbNeeded;
        _hamlogExecutableLabel.Visible = lookupOnly;
        _hamlogExecutablePathTextBox.Visible = lookupOnly;
        _hamlogExecutableBrowseButton.Visible = lookupOnly;
        // Any error currently in the result label is replaced by the guidance for the new role,
        // and its color reset, whenever the checkbox changes.
        ShowResult(
            lookupOnly
                ? "参照専用エージェントはHAMLOGユーザーリストの照会だけを代行します。HDBの取り込み・書き戻しは行いません（サーバ側でも拒否されます）。"
                : _addBindingMode
                    ? "追加するログブックごとに、そのログブックのペアリングコードとローカルのHamlog.hdbを指定します。追加は再起動後に同期を開始します。"
                    : "ペアリングは一度だけ行えば十分です。以後の全要求がこの端末の署名鍵で認証されます。",
            isError: false);
    }

    /// <summary>Web設定画面（ペアリングコード発行）を既定ブラウザで開く。</summary>
    private void OpenIssuePage()
    {
        var baseUrl = ServerUrl.TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            ShowResult("サーバURLを入力してください。", isError: true);
            return;
        }

        var url = baseUrl + "/#settings";
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser; with it
            // false, starting a URL as a process fails.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowResult($"ブラウザを開けませんでした。次のURLを手動で開いてください: {url}（{ex.Message}）", isError: true);
        }
    }

    /// <summary>
    /// The optional trigger is the button that opened the dialog; it stays disabled while the
    /// picker is open so a second picker cannot be started.
    /// </summary>
    private async void BrowseHdb(Button? trigger = null)
    {
        if (trigger is not null) trigger.Enabled = false;
        // The text is read here on the UI thread because the lambda below runs on another thread,
        // where touching the TextBox is not allowed.
        var current = _hamlogHdbPathTextBox.Text;
        try
        {
            // WinForms既定のコモンダイアログは呼出しスレッドでメッセージループを回し直すため、
            // STAの自前スレッドへオフロードしてUIスレッドの再入を防ぐ（OffThreadDialog）
            var chosen = await OffThreadDialog.PickAsync(() =>
            {
                using var dialog = new OpenFileDialog();
                dialog.Title = "このログブックのHamlog.hdbを選択";
                dialog.Filter = "HAMLOG database (*.hdb)|*.hdb|All files (*.*)|*.*";
                // Only the file name of the current value is preset, not its folder.
                dialog.FileName = Path.GetFileName(current);
                dialog.CheckFileExists = true;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            });
            // A cancelled picker returns null, so the existing path is kept; the assignment runs
            // after the await back on the UI thread.
            if (!string.IsNullOrWhiteSpace(chosen))
                _hamlogHdbPathTextBox.Text = chosen;
        }
        catch (Exception ex)
        {
            // コモンダイアログ起動に失敗した場合はパス直接入力にフォールバック
            ShowResult($"ファイル選択ダイアログを開けませんでした。パスを直接入力してください（{ex.Message}）", isError: true);
        }
        finally
        {
            // The form may have been closed while the picker was open, so a disposed button is
            // left alone.
            if (trigger is not null && !trigger.IsDisposed) trigger.Enabled = true;
        }
    }

    /// <summary>
    /// Same flow as BrowseHdb, but for the Hamlogw.exe path used by lookup-only agents.
    /// </summary>
    private async void BrowseHamlogExecutable(Button? trigger = null)
    {
        if (trigger is not null) trigger.Enabled = false;
        var current = _hamlogExecutablePathTextBox.Text;
        try
        {
            var chosen = await OffThreadDialog.PickAsync(() =>
            {
                using var dialog = new OpenFileDialog();
                dialog.Title = "Hamlogw.exe を選択";
                dialog.Filter = "HAMLOG (Hamlogw.exe)|Hamlogw.exe|実行ファイル (*.exe)|*.exe|All files (*.*)|*.*";
                dialog.FileName = Path.GetFileName(current);
                dialog.CheckFileExists = true;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            });
            if (!string.IsNullOrWhiteSpace(chosen))
                _hamlogExecutablePathTextBox.Text = chosen;
        }
        catch (Exception ex)
        {
            ShowResult($"ファイル選択ダイアログを開けませんでした。パスを直接入力してください（{ex.Message}）", isError: true);
        }
        finally
        {
            if (trigger is not null && !trigger.IsDisposed) trigger.Enabled = true;
        }
    }

    /// <summary>
    /// Checks run in order: server URL and code, then the Hamlogw.exe path for lookup-only, or the
    /// HDB path in add-binding mode. Plain sync pairing without add-binding mode needs neither
    /// path.
    /// </summary>
    private async Task RunPairingAsync()
    {
        var serverUrl = _serverUrlTextBox.Text.Trim();
        var pairingCode = _pairingCodeTextBox.Text.Trim();
        var displayName = _displayNameTextBox.Text.Trim();
        if (serverUrl.Length == 0 || pairingCode.Length == 0)
        {
            ShowResult("サーバURLとペアリングコードを入力してください。", isError: true);
            return;
        }

        var lookupOnly = _lookupOnlyCheckBox.Checked;
        // Lookup-only never sends an HDB path, so a path left in the hidden box is ignored.
        var hdbPath = lookupOnly ? "" : _hamlogHdbPathTextBox.Text.Trim();
        var hamlogExecutablePath = _hamlogExecutablePathTextBox.Text.Trim();
        if (lookupOnly)
        {
            if (hamlogExecutablePath.Length == 0)
            {
                ShowResult("参照専用ではHamlogw.exeの場所を指定してください（HDBが無く推定できません）。", isError: true);
                return;
            }
            if (!File.Exists(hamlogExecutablePath))
            {
                ShowResult("指定されたHamlogw.exeが見つかりません。", isError: true);
                return;
            }
        }
        else if (_addBindingMode)
        {
            if (hdbPath.Length == 0)
            {
                ShowResult("このログブックへ対応させるHamlog.hdbを指定してください。", isError: true);
                return;
            }
            if (!File.Exists(hdbPath))
            {
                ShowResult("指定されたHamlog.hdbが見つかりません。", isError: true);
                return;
            }
        }

        // The button stays disabled while the request is in flight; every failure path below
        // enables it again.
        _pairButton.Enabled = false;
        ShowResult(_addBindingMode ? "ログブックを追加中..." : "ペアリング中...", isError: false);
        try
        {
            // 端末固有の署名鍵を作る／読み、サーバとペアリングする。
            // ログブック追加では、そのログブック専用の署名鍵名を先に決める（成功後にbindingへ保存する）。
            var keyName = _addBindingMode ? NewSigningKeyName() : AgentSigningKeyStore.DefaultKeyName;
            // The signer is disposed when the try block ends, whether pairing succeeds or not.
            using var signer = AgentSigningKeyStore.OpenOrCreate(keyName);
            try
            {
                Result = await new AgentPairingClient(null).PairAsync(serverUrl, pairingCode, displayName, signer, CancellationToken.None);
            }
            catch
            {
                // Only the fresh per-logbook key is deleted on failure; the default key used in
                // plain pairing is kept.
                if (_addBindingMode)
                {
                    // ペアリング失敗時は、ログブック専用に作った署名鍵の残骸を残さない
                    AgentSigningKeyStore.DeleteKey(keyName);
                }
                // Rethrowing sends the error to the outer catch, which shows it and re-enables the
                // button.
                throw;
            }

            // 役割の食い違いは使う前に検知する
            var pairedLookupOnly = string.Equals(Result.Role, AgentRoles.LookupOnly, StringComparison.OrdinalIgnoreCase);
            if (pairedLookupOnly != lookupOnly)
            {
                // Clearing Result means a caller sees no pairing even though the server accepted
                // the code, and in add-binding mode the new key is removed as well.
                Result = null;
                if (_addBindingMode)
                {
                    AgentSigningKeyStore.DeleteKey(keyName);
                }
                ShowResult(
                    pairedLookupOnly
                        ? "このコードは参照専用エージェント用に発行されています。「参照専用」にチェックするか、同期用のコードを発行し直してください。"
                        : "このコードは同期用に発行されています。「参照専用」のチェックを外すか、参照専用のコードを発行し直してください。",
                    isError: true);
                // This path returns without reaching the outer catch, so the button is re-enabled
                // here.
                _pairButton.Enabled = true;
                return;
            }

            // Only add-binding mode builds a binding; plain pairing leaves AddedBinding null and
            // the caller uses Result.
            if (_addBindingMode)
            {
                // ペアリング結果をこのログブックの紐付けにまとめて返す（呼び出し側が設定へ登録する）。
                // 表示名が空ならagentIdを表示名にする。
                AddedBinding = new AgentBinding
                {
                    DisplayName = displayName.Length > 0 ? displayName : Result.AgentId,
                    HamlogHdbPath = hdbPath,
                    AgentId = Result.AgentId,
                    SigningKeyName = keyName,
                    Enabled = true,
                    Role = Result.Role,
                };
                // Normalize runs on the binding before it is handed to the caller.
                AddedBinding.Normalize();
            }

            var roleSuffix = lookupOnly ? "（参照専用）" : "";
            ShowResult(
                (_addBindingMode ? "ログブックを追加しました" : "ペアリングが完了しました") + roleSuffix + $"。agentId: {Result.AgentId}",
                isError: false);
            // Setting DialogResult to OK before Close is what the caller checks to know pairing
            // succeeded.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // The exception message is shown as is, prefixed by which operation failed.
            ShowResult((_addBindingMode ? "ログブックの追加に失敗しました: " : "ペアリングに失敗しました: ") + ex.Message, isError: true);
            _pairButton.Enabled = true;
        }
    }

    /// <summary>ログブック追加用の署名鍵名（既存と衝突しない短い一意名）。</summary>
    private static string NewSigningKeyName()
    {
        string name;
        do
        {
            // The "N" format is 32 hex digits without hyphens, and the result is cut to its first
            // 48 characters. For example, a 20-character base name plus the hyphen leaves room for
            // 27 of the 32 digits.
            name = $"{AgentSigningKeyStore.DefaultKeyName}-{Guid.NewGuid():N}"[..48];
        }
        while (AgentSigningKeyStore.KeyExists(name));
        return name;
    }

    private void ShowResult(string message, bool isError)
    {
        // Errors are shown in red and other messages in normal text color, replacing the gray used
        // at construction.
        _resultLabel.ForeColor = isError ? Color.Firebrick : SystemColors.ControlText;
        _resultLabel.Text = message;
    }

    private static void AddRow(TableLayoutPanel table, int row, string labelText, Control control, Label? label = null)
    {
        // A new label is created when none is given; callers pass one only when they need to
        // change it later.
        label ??= new Label();
        label.Text = labelText;
        label.AutoSize = true;
        label.Anchor = AnchorStyles.Left;
        label.Margin = new Padding(3, 8, 3, 3);
        table.Controls.Add(label, 0, row);
        // Column 2 is left empty here; browse buttons are added there separately.
        table.Controls.Add(control, 1, row);
    }
}
