/*
 * Builds and runs a modal settings dialog that edits an agent configuration and its list of
 * logbook bindings. The constructor copies each value from the passed AgentConfig into a control,
 * lays the controls out on seven tabs, and works on cloned bindings so the caller's config is
 * untouched while the dialog is open. Clicking Save runs ValidateInputs, which can keep the dialog
 * open. The caller then calls ApplyTo to write the edited values back and reads RemovedBindings to
 * learn which bindings were deleted. Browse buttons go through BrowseInto, which opens file and
 * folder pickers off the UI thread and writes the result back on it.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace DalriRix.Agent;

internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Callback that pairs and returns a new binding, or null if the user gave up; when it is null
    /// the "add" button is hidden and AddBindingFromList does nothing.
    /// </summary>
    private readonly Func<AgentBinding?>? _addBindingRequested;
    /// <summary>
    /// The config passed to the constructor, kept for later reads: the server URL fill-in in
    /// AddBindingFromList and the hQSL folder suggestion in BrowseHqslFolder.
    /// </summary>
    private readonly AgentConfig _config;
    // ログブック（バインディング）一覧。編集作業はこのローカルコピーだけを触り、
    // OKで受け入れた場合のみ呼び出し側の AgentConfig に反映する（キャンセルなら破棄）。
    private readonly List<AgentBinding> _bindings;
    /// <summary>
    /// True only while ReloadBindingsListView rebuilds the list, so ItemChecked events raised by
    /// adding pre-checked items are not written back into the bindings.
    /// </summary>
    private bool _reloadingBindings;
    /// <summary>
    /// Bindings the user deleted during this session, as the same objects that were in the local
    /// list. The form only records them here; it does nothing else with them.
    /// </summary>
    public IReadOnlyList<AgentBinding> RemovedBindings => _removedBindings;
    // 設定値が未入力の状態で開いた時だけtrueで渡される。true のとき:
    //   - Hamlog.hdbを空のまま保存しようとしたら確認ダイアログを出す
    //   - フォームを開いた直後に、まだ未入力のHamlog.hdbへキーボードフォーカスを移す
    // 通常の設定画面（トレイ「オプション」）では従来どおりの挙動を変えない。
    private readonly bool _firstRunGuide;
    /// <summary>
    /// Each control below mirrors one AgentConfig value. The constructor fills it and ApplyTo reads
    /// it back, except the agent ID and server URL, which are shown but never read back.
    /// </summary>
    private readonly TextBox _agentIdTextBox = new();
    private readonly TextBox _hamlogHdbPathTextBox = new();
    private readonly TextBox _wsjtXLogPathTextBox = new();
    private readonly TextBox _jtAlertAdifLogPathTextBox = new();
    private readonly CheckBox _wsjtXUdpEnabledCheckBox = new();
    private readonly CheckBox _hqslFolderScanEnabledCheckBox = new();
    private readonly TextBox _hqslFolderPathTextBox = new();
    private readonly CheckBox _hqslImageServeEnabledCheckBox = new();
    private readonly TextBox _hqslImageSearchPathsTextBox = new();
    private readonly TextBox _wsjtXUdpBindAddressTextBox = new();
    private readonly NumericUpDown _wsjtXUdpPortInput = new();
    private readonly LinkLabel _wsjtHelpLink = new();
    // 設定画面ではサーバURLを自由に書き換えられるようにはしない（ペアリングで設定される）。
    private readonly TextBox _serverBaseUrlTextBox = new() { ReadOnly = true };
    private readonly CheckBox _browserTunnelEnabledCheckBox = new();
    private readonly Label _browserTunnelDescriptionLabel = new();
    private readonly NumericUpDown _browserTunnelLocalPortInput = new();
    private readonly CheckBox _serverEventsEnabledCheckBox = new();
    private readonly TextBox _credentialTargetTextBox = new();
    private readonly NumericUpDown _scanIntervalSecondsInput = new();
    private readonly NumericUpDown _stableFileSecondsInput = new();
    private readonly NumericUpDown _stableFileTimeoutSecondsInput = new();
    private readonly CheckBox _detailedLoggingEnabledCheckBox = new();
    private readonly TextBox _logDirectoryTextBox = new();
    private readonly NumericUpDown _logRetentionDaysInput = new();
    private readonly TextBox _tqslPathTextBox = new();
    private readonly TextBox _hamlogExecutablePathTextBox = new();
    private readonly CheckBox _autoStartHamlogEnabledCheckBox = new();
    private readonly CheckBox _launchAtLoginCheckBox = new();
    private readonly CheckBox _autoUpdateCheckBox = new();
    private readonly CheckBox _notifyHamlogWriteSuccessCheckBox = new();
    private readonly CheckBox _notifySyncFailureCheckBox = new();
    private readonly CheckBox _notifyHamlogActionRequiredCheckBox = new();
    private readonly CheckBox _notifyAdifImportCheckBox = new();
    private readonly CheckBox _notifyLotwUploadCheckBox = new();
    /// <summary>
    /// Holds the seven tab pages; FocusTabOf looks in it to find which page owns a control.
    /// </summary>
    private readonly TabControl _tabControl = new();
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// Rows are rebuilt from _bindings in the same order, so a row's Index is also its index in
    /// _bindings and row 0 is the primary binding.
    /// </summary>
    private readonly ListView _bindingsListView = new();
    private readonly Button _addBindingButton = new();
    private readonly Button _removeBindingButton = new();
    private readonly Button _approveMassChangeButton = new();
    /// <summary>
    /// Filled by RemoveSelectedBinding and exposed through RemovedBindings.
    /// </summary>
    private readonly List<AgentBinding> _removedBindings = new();

    /// <summary>
    /// Builds the whole dialog; each control is sized and placed here once.
    /// </summary>
    public SettingsForm(AgentConfig config, Func<AgentBinding?>? addBindingRequested = null, bool firstRunGuide = false)
    {
        _firstRunGuide = firstRunGuide;
        _addBindingRequested = addBindingRequested;
        _config = config;
        // Each binding is cloned, so checkbox toggles, approvals, additions and removals only
        // change this copy until ApplyTo copies it back.
        _bindings = config.Bindings.Select(binding => binding.Clone()).ToList();
        Text = "DalriRix 設定";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ShowIcon = false;
        // Starts at 720x560 but shrinks to fit small screens; see ClampToWorkingArea.
        ClientSize = ClampToWorkingArea(new Size(720, 560));
        MinimumSize = new Size(640, 480);

        // Three rows: an optional first-run banner, the tabs, and the Save/Cancel bar. The
        // auto-sized first row takes no height when no banner is added.
        var rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The tab row takes all remaining height, so resizing the window grows only the tabs.
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _agentIdTextBox.Text = config.AgentId;
        // サーバとのペアリングで自動設定される値なので触らせず、
        // 変更が反映されないと勘違いして迷わないようにする。
        _agentIdTextBox.ReadOnly = true;
        _agentIdTextBox.TabStop = false;
        _agentIdTextBox.BackColor = SystemColors.Control;
        _toolTip.SetToolTip(
            _agentIdTextBox,
            "サーバとのペアリングで自動的に設定されます。ここでは変更できません。");
        _hamlogHdbPathTextBox.Text = config.HamlogHdbPath;
        _wsjtXLogPathTextBox.Text = config.WsjtXLogPath;
        _jtAlertAdifLogPathTextBox.Text = config.JtAlertAdifLogPath;
        _toolTip.SetToolTip(
            _wsjtXLogPathTextBox,
            "WSJT-X自身が書く wsjtx_log.adi を追跡します。\n交信の素の記録（Call・日時・バンド・モード・RST・Grid）だけが入ります。\nJTAlertを使っているなら、下のJTAlert ADIFの方を設定してください（両方は設定しない）。");
        _toolTip.SetToolTip(
            _jtAlertAdifLogPathTextBox,
            "JTAlertのStandard ADIF fileを追跡します。\nJTAlertが付けたName・QTH・DXCC・Zone等も一緒に取り込めます。\nWSJT-Xログと両方を設定すると同じ交信が2経路から届くので、どちらか一方にします。");
        _hqslFolderScanEnabledCheckBox.Checked = config.HqslFolderScanEnabled;
        _hqslFolderScanEnabledCheckBox.Text = "送信・受信フォルダを読み取る";
        _hqslFolderScanEnabledCheckBox.AutoSize = true;
        _hqslFolderScanEnabledCheckBox.Anchor = AnchorStyles.Left;
        _toolTip.SetToolTip(
            _hqslFolderScanEnabledCheckBox,
            "hQSL（HAMLOG E-Mail QSL）の「送信」「受信」「QslMsg」フォルダを読み、\nどの交信で電子QSLを送った・受け取ったかをサーバへ記録します。\n送るのはファイル名・更新時刻・サイズ・ハッシュだけで、画像とメール本文は送りません。\nhQSLにもHAMLOGにも何も書き込みません。");
        _hqslFolderPathTextBox.Text = config.HqslFolderPath;
        _toolTip.SetToolTip(
            _hqslFolderPathTextBox,
            "MailQSL.exe のあるフォルダ（「送信」「受信」フォルダの1つ上）を指定します。\n指定するまで読み取りは始まりません。hQSLの「ヘルプ → バージョン情報」で実際の場所を確認できます。\nHAMLOGと同じフォルダに入れている場合が多いので、参照ボタンはそのフォルダから開きます。");
        _hqslImageServeEnabledCheckBox.Checked = config.HqslImageServeEnabled;
        _hqslImageServeEnabledCheckBox.Text = "画像とメッセージの表示要求に応える";
        _hqslImageServeEnabledCheckBox.AutoSize = true;
        _hqslImageServeEnabledCheckBox.Anchor = AnchorStyles.Left;
        _toolTip.SetToolTip(
            _hqslImageServeEnabledCheckBox,
            "スマホやブラウザで電子QSLの画像を表示するときに、その画像を1枚だけ送ります。\n受け取った電子QSLには、相手がメール本文に書いたメッセージ（QslMsgフォルダの同じ名前の.txt）も添えます。\n画像とメッセージはサーバに保存されず、表示のためにその都度このPCから読まれます（このPCが動いているときだけ見られます）。\n読むのは、上のhQSLのフォルダと、下の検索フォルダだけです。\n「送信・受信フォルダを読み取る」が有効なときだけ働きます。");
        // Search paths are shown as one semicolon-joined string. ParseSearchPaths splits it back
        // when the box is saved or browsed. A null list shows as an empty box.
        _hqslImageSearchPathsTextBox.Text = string.Join(";", config.HqslImageSearchPaths ?? new());
        _toolTip.SetToolTip(
            _hqslImageSearchPathsTextBox,
            "古い電子QSLを「受信」フォルダから別のフォルダへ移している場合に、移動先を指定します。\n複数あるときは ; で区切ります。下の階層（3階層まで）も探します。\n探すのは表示を求められた画像のファイル名だけで、観測したときと内容が同じものだけを送ります。");
        _wsjtXUdpEnabledCheckBox.Checked = config.WsjtXUdpEnabled;
        _wsjtXUdpEnabledCheckBox.Text = "UDP通知を受信する";
        _wsjtXUdpEnabledCheckBox.AutoSize = true;
        _wsjtXUdpEnabledCheckBox.Anchor = AnchorStyles.Left;
        _toolTip.SetToolTip(
            _wsjtXUdpEnabledCheckBox,
            "ADIFログの補助です（正本ではありません）。\nUDPだけを根拠に交信を確定させたり外部サービスへ送ったりはせず、\n後からADIFログに同じ交信が現れた時点で確定します。\n24時間ログに現れなければ「取り逃がし」警告に出ます。");
        _wsjtXUdpBindAddressTextBox.Text = config.WsjtXUdpBindAddress;
        // Reads the URL from config directly, since it runs before the server URL box below is
        // filled.
        ConfigureWsjtHelpLink(config.ServerBaseUrl);
        _serverBaseUrlTextBox.Text = config.ServerBaseUrl;
        // ペアリングで設定される値なので読み取り専用にし、ToolTipで変更方法を伝える。
        _serverBaseUrlTextBox.TabStop = false;
        _serverBaseUrlTextBox.BackColor = SystemColors.Control;
        _toolTip.SetToolTip(
            _serverBaseUrlTextBox,
            "サーバとのペアリング（「サーバとペアリング...」）で設定されます。\n変更するには再ペアリングしてください。");
        _browserTunnelEnabledCheckBox.Checked = config.BrowserTunnelEnabled;
        _browserTunnelEnabledCheckBox.Text = "有効にする";
        _browserTunnelEnabledCheckBox.AutoSize = true;
        _browserTunnelEnabledCheckBox.Anchor = AnchorStyles.Left;
        _toolTip.SetToolTip(
            _browserTunnelEnabledCheckBox,
            "127.0.0.1:トンネル待受ポート で受けた接続をサーバURL宛へそのまま中継します。\nGoogleログインのリダイレクト先がhttp://localhost:8080固定のため、\nSSHローカルフォワードの代わりに使えます。");
        _browserTunnelDescriptionLabel.Text =
            "ブラウザから localhost:8080 でサーバにアクセスできるようにします（SSHポートフォワード不要）。有効化にはサーバURLの設定が必要です。";
        _browserTunnelDescriptionLabel.AutoSize = true;
        _browserTunnelDescriptionLabel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _browserTunnelDescriptionLabel.Margin = new Padding(3, 0, 3, 6);
        _browserTunnelDescriptionLabel.ForeColor = SystemColors.GrayText;
        _serverEventsEnabledCheckBox.Checked = config.ServerEventsEnabled;
        _serverEventsEnabledCheckBox.Text = "サーバからの即時通知を受ける";
        _serverEventsEnabledCheckBox.AutoSize = true;
        _serverEventsEnabledCheckBox.Anchor = AnchorStyles.Left;
        _toolTip.SetToolTip(
            _serverEventsEnabledCheckBox,
            "サーバへ張りっぱなしのSSE接続でジョブ通知を即時に受け取ります（ポート開放不要）。\n応答をバッファするセキュリティソフト等でうまく動かない場合はオフにすると、\n従来どおり短間隔ポーリングで動作します。");
        _credentialTargetTextBox.Text = config.CredentialTarget;
        _detailedLoggingEnabledCheckBox.Checked = config.DetailedLoggingEnabled;
        _detailedLoggingEnabledCheckBox.Text = "詳細ログを出力する";
        _detailedLoggingEnabledCheckBox.AutoSize = true;
        _detailedLoggingEnabledCheckBox.Anchor = AnchorStyles.Left;
        _logDirectoryTextBox.Text = config.LogDirectory;
        _tqslPathTextBox.Text = config.TqslPath;
        _hamlogExecutablePathTextBox.Text = config.HamlogExecutablePath;
        _autoStartHamlogEnabledCheckBox.Checked = config.AutoStartHamlogEnabled;
        _autoStartHamlogEnabledCheckBox.Text = "照会・書き戻しジョブの直前、未起動ならHAMLOGを自動起動する";
        _autoStartHamlogEnabledCheckBox.AutoSize = true;
        _autoStartHamlogEnabledCheckBox.Anchor = AnchorStyles.Left;
        _toolTip.SetToolTip(
            _autoStartHamlogEnabledCheckBox,
            "ユーザリスト照会またはHAMLOG書き戻しのジョブを受け取ったとき、HAMLOGが\n起動していなければ引数なし（前回のhdb）で起動します。どのログブックかは問いません。\n応答可能になるまで待ち、確認できないと照会は失敗応答、書き戻しは保留になります。\nHAMLOG実行ファイルを空欄にすると、Hamlog.hdbと同じフォルダのHamlogw.exeを使います。");
        _launchAtLoginCheckBox.Text = "Windowsログオン時にエージェントを自動起動する";
        _launchAtLoginCheckBox.AutoSize = true;
        _launchAtLoginCheckBox.Anchor = AnchorStyles.Left;
        // When the installation can manage the logon entry, the checkbox reflects the real
        // registration; otherwise it shows the stored value and stays disabled.
        if (StartupRegistration.CanManage)
        {
            // モデル値（config）ではなく現在の登録状態から初期化する。
            _launchAtLoginCheckBox.Checked = StartupRegistration.IsEnabled();
            _toolTip.SetToolTip(
                _launchAtLoginCheckBox,
                "この端末（現在のWindowsユーザー）でログオンした時にエージェントを自動起動します。");
        }
        else
        {
            _launchAtLoginCheckBox.Checked = config.LaunchAtLoginEnabled;
            // 開発用（dotnet run）やポータブル起動では登録対象がないので無効化し、
            // ツールチップで理由を伝える。
            _launchAtLoginCheckBox.Enabled = false;
            _toolTip.SetToolTip(
                _launchAtLoginCheckBox,
                "この設定はインストール版でのみ変更できます（開発用・ポータブル起動では対象がありません）。");
        }
        _autoUpdateCheckBox.Checked = config.AutoUpdateEnabled;
        _autoUpdateCheckBox.Text = "新しい版を自動で取得して適用する";
        _autoUpdateCheckBox.AutoSize = true;
        _autoUpdateCheckBox.Anchor = AnchorStyles.Left;
        // Unlike the logon checkbox, the auto-update box always starts from the config value; only
        // its enabled state and tooltip depend on the install type.
        if (UpdateEnvironment.IsInstalled)
        {
            _toolTip.SetToolTip(
                _autoUpdateCheckBox,
                "ペアリングしているサーバと同じ環境の配信元から新しい版を取得します。\n適用（再起動）はHAMLOGへの書き戻し・照会が動いていない時にだけ行います。\n適用待ちの間はトレイメニューから「今すぐ更新して再起動」もできます。");
        }
        else
        {
            // 開発用（dotnet run）やポータブル起動では更新対象がない。
            _autoUpdateCheckBox.Enabled = false;
            _toolTip.SetToolTip(
                _autoUpdateCheckBox,
                "この設定はインストール版でのみ有効です（開発用・ポータブル起動では更新対象がありません）。");
        }
        _notifyHamlogWriteSuccessCheckBox.Checked = config.NotifyHamlogWriteSuccess;
        _notifyHamlogWriteSuccessCheckBox.Text = "HAMLOG書き込み成功時に通知する";
        _notifyHamlogWriteSuccessCheckBox.AutoSize = true;
        _notifyHamlogWriteSuccessCheckBox.Anchor = AnchorStyles.Left;
        _notifySyncFailureCheckBox.Checked = config.NotifySyncFailure;
        _notifySyncFailureCheckBox.Text = "同期失敗時に通知する";
        _notifySyncFailureCheckBox.AutoSize = true;
        _notifySyncFailureCheckBox.Anchor = AnchorStyles.Left;
        _notifyHamlogActionRequiredCheckBox.Checked = config.NotifyHamlogActionRequired;
        _notifyHamlogActionRequiredCheckBox.Text = "HAMLOG側の操作が必要そうな時に通知する";
        _notifyHamlogActionRequiredCheckBox.AutoSize = true;
        _notifyHamlogActionRequiredCheckBox.Anchor = AnchorStyles.Left;
        _notifyAdifImportCheckBox.Checked = config.NotifyAdifImport;
        _notifyAdifImportCheckBox.Text = "ADIFログから交信を取り込んだ時に通知する";
        _notifyAdifImportCheckBox.AutoSize = true;
        _notifyAdifImportCheckBox.Anchor = AnchorStyles.Left;
        _notifyLotwUploadCheckBox.Checked = config.NotifyLotwUpload;
        _notifyLotwUploadCheckBox.Text = "LoTWへの送信が成功した時に通知する";
        _notifyLotwUploadCheckBox.AutoSize = true;
        _notifyLotwUploadCheckBox.Anchor = AnchorStyles.Left;

        // Each input's range also decides what value it starts with. For example, a stored scan
        // interval of 5 is clamped up to 15, and a stored port of 0 is clamped up to 1.
        ConfigureNumber(_scanIntervalSecondsInput, 15, 86400, config.ScanIntervalSeconds);
        ConfigureNumber(_stableFileSecondsInput, 1, 3600, config.StableFileSeconds);
        ConfigureNumber(_stableFileTimeoutSecondsInput, 1, 3600, config.StableFileTimeoutSeconds);
        ConfigureNumber(_wsjtXUdpPortInput, 1, 65535, config.WsjtXUdpPort);
        ConfigureNumber(_browserTunnelLocalPortInput, 1, 65535, config.BrowserTunnelLocalPort);
        ConfigureNumber(_logRetentionDaysInput, 1, 3650, config.LogRetentionDays);

        // Basic tab rows: 0 to 3 are paths and auto-start, 4 is the bindings explanation, 5 the
        // list, 6 the list's buttons, and 7 and 8 the logon and update options.
        var basicTable = CreateTabTable(rowCount: 9);
        AddTextRow(basicTable, 0, "Hamlog.hdb", _hamlogHdbPathTextBox, BrowseHdb);
        AddTextRow(basicTable, 1, "HAMLOG実行ファイル", _hamlogExecutablePathTextBox, BrowseHamlogExecutable);
        AddCheckRow(basicTable, 2, "HAMLOG自動起動", _autoStartHamlogEnabledCheckBox);
        AddTextRow(basicTable, 3, "TQSL", _tqslPathTextBox, BrowseTqsl);
        var bindingsLabel = new Label
        {
            AutoSize = true,
            Text = "ログブック（バインディング）一覧。チェック＝同期対象。下の「ログブックを追加...」で新しいログブックをペアリングして追加できます。変更・追加はエージェント再起動後に反映します。",
            ForeColor = SystemColors.GrayText,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(3, 16, 3, 3)
        };
        // The explanation label spans all three columns so it can wrap across the full width.
        basicTable.Controls.Add(bindingsLabel, 0, 4);
        basicTable.SetColumnSpan(bindingsLabel, 3);

        _bindingsListView.View = View.Details;
        _bindingsListView.CheckBoxes = true;
        _bindingsListView.FullRowSelect = true;
        _bindingsListView.MultiSelect = false;
        _bindingsListView.HideSelection = false;
        _bindingsListView.Height = 120;
        _bindingsListView.Dock = DockStyle.Fill;
        _bindingsListView.Columns.Add("表示名", 120);
        _bindingsListView.Columns.Add("役割", 70);
        _bindingsListView.Columns.Add("agentId", 130);
        _bindingsListView.Columns.Add("Hamlog.hdb", 200);
        _bindingsListView.Columns.Add("署名鍵", 90);
        // A checkbox change writes straight into the binding object held in the row's Tag.
        _bindingsListView.ItemChecked += OnBindingItemChecked;
        // Selection drives which binding buttons are enabled.
        _bindingsListView.SelectedIndexChanged += (_, _) => UpdateRemoveBindingButtonState();
        var bindingsListLabel = new Label
        {
            AutoSize = true,
            Text = "ログブック",
            Anchor = AnchorStyles.Left
        };
        basicTable.Controls.Add(bindingsListLabel, 0, 5);
        basicTable.Controls.Add(_bindingsListView, 1, 5);
        basicTable.SetColumnSpan(_bindingsListView, 2);

        _addBindingButton.Text = "ログブックを追加...";
        _addBindingButton.AutoSize = true;
        _addBindingButton.Margin = new Padding(0, 0, 8, 0);
        // Adding is only offered when the caller supplied a pairing callback.
        _addBindingButton.Visible = _addBindingRequested is not null;
        _addBindingButton.Click += (_, _) => AddBindingFromList();
        _removeBindingButton.Text = "選択したログブックを削除...";
        _removeBindingButton.AutoSize = true;
        _removeBindingButton.Enabled = false;
        _removeBindingButton.Click += (_, _) => RemoveSelectedBinding();
        _approveMassChangeButton.Text = "HDB大量変化を承認...";
        _approveMassChangeButton.AutoSize = true;
        _approveMassChangeButton.Margin = new Padding(8, 0, 0, 0);
        _approveMassChangeButton.Enabled = false;
        _approveMassChangeButton.Click += (_, _) => ApproveMassChangeForSelectedBinding();
        _toolTip.SetToolTip(
            _approveMassChangeButton,
            "HDBの内容が大きく変わって同期が停止したとき、次回スキャン1回だけ変化を承認して再開します。");
        var bindingButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0)
        };
        bindingButtons.Controls.Add(_addBindingButton);
        bindingButtons.Controls.Add(_removeBindingButton);
        bindingButtons.Controls.Add(_approveMassChangeButton);
        // Empty label fills column 0 so the button row lines up under the list, not under the
        // labels.
        basicTable.Controls.Add(new Label(), 0, 6);
        basicTable.Controls.Add(bindingButtons, 1, 6);
        basicTable.SetColumnSpan(bindingButtons, 2);
        AddCheckRow(basicTable, 7, "自動起動", _launchAtLoginCheckBox);
        AddCheckRow(basicTable, 8, "自動更新", _autoUpdateCheckBox);

        var serverTable = CreateTabTable(rowCount: 3);
        AddTextRow(serverTable, 0, "サーバURL（ペアリング）", _serverBaseUrlTextBox, null);
        AddTextRow(serverTable, 1, "資格情報ターゲット", _credentialTargetTextBox, null);
        AddCheckRow(serverTable, 2, "サーバ即時通知", _serverEventsEnabledCheckBox);

        var wsjtTable = CreateTabTable(rowCount: 6);
        AddTextRow(wsjtTable, 0, "WSJT-Xログ", _wsjtXLogPathTextBox, BrowseWsjtXLog);
        AddTextRow(wsjtTable, 1, "JTAlert ADIF", _jtAlertAdifLogPathTextBox, BrowseJtAlertAdifLog);
        AddCheckRow(wsjtTable, 2, "WSJT系 UDP", _wsjtXUdpEnabledCheckBox);
        AddTextRow(wsjtTable, 3, "UDP待受アドレス", _wsjtXUdpBindAddressTextBox, null);
        AddNumberRow(wsjtTable, 4, "UDP待受ポート", _wsjtXUdpPortInput);
        AddLinkRow(wsjtTable, 5, "ヘルプ", _wsjtHelpLink);

        var hqslTable = CreateTabTable(rowCount: 4);
        AddCheckRow(hqslTable, 0, "hQSLフォルダ", _hqslFolderScanEnabledCheckBox);
        AddTextRow(hqslTable, 1, "hQSLの場所", _hqslFolderPathTextBox, BrowseHqslFolder);
        AddCheckRow(hqslTable, 2, "画像の表示", _hqslImageServeEnabledCheckBox);
        AddTextRow(hqslTable, 3, "画像の検索フォルダ", _hqslImageSearchPathsTextBox, AddHqslImageSearchPath);

        var notifyTable = CreateTabTable(rowCount: 5);
        AddCheckRow(notifyTable, 0, "通知: 書込成功", _notifyHamlogWriteSuccessCheckBox);
        AddCheckRow(notifyTable, 1, "通知: 同期失敗", _notifySyncFailureCheckBox);
        AddCheckRow(notifyTable, 2, "通知: 要操作", _notifyHamlogActionRequiredCheckBox);
        AddCheckRow(notifyTable, 3, "通知: ADIF取込", _notifyAdifImportCheckBox);
        AddCheckRow(notifyTable, 4, "通知: LoTW送信", _notifyLotwUploadCheckBox);

        var syncTable = CreateTabTable(rowCount: 3);
        AddNumberRow(syncTable, 0, "スキャン間隔 秒", _scanIntervalSecondsInput);
        AddNumberRow(syncTable, 1, "安定確認 秒", _stableFileSecondsInput);
        AddNumberRow(syncTable, 2, "安定待ち上限 秒", _stableFileTimeoutSecondsInput);

        var diagnosticsTable = CreateTabTable(rowCount: 8);
        AddCheckRow(diagnosticsTable, 0, "詳細ログ", _detailedLoggingEnabledCheckBox);
        AddTextRow(diagnosticsTable, 1, "ログフォルダ", _logDirectoryTextBox, BrowseLogDirectory);
        AddNumberRow(diagnosticsTable, 2, "ログ保持 日", _logRetentionDaysInput);
        AddTextRow(diagnosticsTable, 3, "エージェントID（ペアリング）", _agentIdTextBox, null);
        AddCheckRow(diagnosticsTable, 4, "ブラウザ用トンネル", _browserTunnelEnabledCheckBox);
        diagnosticsTable.Controls.Add(_browserTunnelDescriptionLabel, 0, 5);
        diagnosticsTable.SetColumnSpan(_browserTunnelDescriptionLabel, 3);
        AddNumberRow(diagnosticsTable, 6, "トンネル待受ポート", _browserTunnelLocalPortInput);

        var configPathLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Text = AgentConfig.DefaultConfigPath,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        diagnosticsTable.Controls.Add(new Label { AutoSize = true, Text = "設定ファイル", Anchor = AnchorStyles.Left }, 0, 7);
        diagnosticsTable.Controls.Add(configPathLabel, 1, 7);
        diagnosticsTable.SetColumnSpan(configPathLabel, 2);

        _tabControl.Dock = DockStyle.Fill;
        _tabControl.TabPages.Add(CreateTabPage("基本", basicTable));
        _tabControl.TabPages.Add(CreateTabPage("サーバ接続", serverTable));
        _tabControl.TabPages.Add(CreateTabPage("WSJT連携", wsjtTable));
        _tabControl.TabPages.Add(CreateTabPage("hQSL", hqslTable));
        _tabControl.TabPages.Add(CreateTabPage("通知", notifyTable));
        _tabControl.TabPages.Add(CreateTabPage("詳細", syncTable));
        _tabControl.TabPages.Add(CreateTabPage("ログ・診断", diagnosticsTable));

        // Filled only after the list view has its columns and handlers; this also sets the initial
        // button states.
        ReloadBindingsListView();

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(12, 8, 12, 8)
        };
        // DialogResult.OK closes the dialog on click unless OnOkClick resets it to None after a
        // failed check.
        var okButton = new Button
        {
            Text = "保存",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(88, 32),
            Padding = new Padding(8, 0, 8, 0)
        };
        var cancelButton = new Button
        {
            Text = "キャンセル",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(88, 32),
            Padding = new Padding(8, 0, 8, 0)
        };
        // The handler runs before the dialog closes, which gives ValidateInputs the chance to
        // cancel the close.
        okButton.Click += OnOkClick;
        buttonPanel.Controls.Add(okButton);
        buttonPanel.Controls.Add(cancelButton);

        if (_firstRunGuide)
        {
            // 初回ガイド：何を・どこへ指定すればよいかを上の行に案内として出す。
            var guideBanner = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(680, 0),
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(255, 244, 206),
                Padding = new Padding(12, 10, 12, 10),
                Text = "ようこそ。同期を始めるにはHAMLOGのデータファイル（Hamlog.hdb）の指定が必須です。「基本」タブの一番上で「参照...」から選ぶか、パスを直接貼り付けて保存してください（例: C:\\Hamlog\\Hamlog.hdb）。保存後、サーバとのペアリング画面が続けて開きます。"
            };
            // Goes into the auto-sized row 0 of the root layout; without a first-run guide that
            // row stays empty.
            rootLayout.Controls.Add(guideBanner, 0, 0);

            // 未入力のHamlog.hdb欄を強調し、入力されたら通常の色へ戻す。
            // 表示直後にはその欄のタブを開いてフォーカスを移す。
            _hamlogHdbPathTextBox.BackColor = Color.LemonChiffon;
            // Keeps the highlight in step with the text: whitespace-only still counts as empty and
            // stays yellow.
            _hamlogHdbPathTextBox.TextChanged += (_, _) =>
            {
                _hamlogHdbPathTextBox.BackColor = string.IsNullOrWhiteSpace(_hamlogHdbPathTextBox.Text)
                    ? Color.LemonChiffon
                    : SystemColors.Window;
            };
            // Deferred to Shown because the tab cannot be switched or the box focused until the
            // form is visible.
            Shown += (_, _) => FocusTabOf(_hamlogHdbPathTextBox);
        }

        // Runs after the first-run setup, so for a lookup-only primary it disables the HDB box
        // even when the guide highlighted it.
        ApplyPrimaryRoleEditability(config);

        // Tabs and buttons are added after the banner, into rows 1 and 2, so the banner stays on
        // top.
        rootLayout.Controls.Add(_tabControl, 0, 1);
        rootLayout.Controls.Add(buttonPanel, 0, 2);
        Controls.Add(rootLayout);
        // Enter triggers Save (with validation) and Escape triggers Cancel.
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// Greys out the source-related controls when the primary binding is lookup-only, matching
    /// ApplyTo, which ignores those values in that case.
    /// </summary>
    private void ApplyPrimaryRoleEditability(AgentConfig config)
    {
        // The check reads the primary binding of the passed config, not the editable copy in
        // _bindings.
        if (!config.PrimaryBinding.IsLookupOnly)
        {
            return;
        }

        // 参照専用の主バインディングでは、HDB/ADIF/UDP/hQSL系の値は保存時に採用されないため、
        // 編集不能にして見た目を合わせる。
        foreach (Control control in new Control[]
                 {
                     _hamlogHdbPathTextBox,
                     _wsjtXLogPathTextBox,
                     _jtAlertAdifLogPathTextBox,
                     _wsjtXUdpEnabledCheckBox,
                     _wsjtXUdpBindAddressTextBox,
                     _wsjtXUdpPortInput,
                     _hqslFolderScanEnabledCheckBox,
                     _hqslFolderPathTextBox,
                     _hqslImageServeEnabledCheckBox,
                     _hqslImageSearchPathsTextBox
                 })
        {
            // Disabled controls keep their loaded values; ApplyTo decides separately which of them
            // are saved.
            control.Enabled = false;
            _toolTip.SetToolTip(control, "参照専用エージェントではHDB同期・ADIF取り込みを行いません。");
        }

        // 実行ファイル指定は必須扱いを維持する（Hamlog.hdbが無い以上、推定もとのファイルがない）。
        if (string.IsNullOrWhiteSpace(_hamlogExecutablePathTextBox.Text))
        {
            // The highlight is set once at construction and is not updated as the user types.
            _hamlogExecutablePathTextBox.BackColor = Color.LemonChiffon;
            _toolTip.SetToolTip(
                _hamlogExecutablePathTextBox,
                "参照専用ではHAMLOG実行ファイルの指定が必須です（Hamlog.hdbが無く推定できません）。");
        }
    }

    /// <summary>
    /// Writes the dialog's values into config. It assembles a full clone first and copies from it
    /// in one call, so settings not on the form carry over from the clone.
    /// </summary>
    public void ApplyTo(AgentConfig config)
    {
        // 画面にない設定を保持するため、編集値は保存済み設定のクローンへ書き込む。
        var updated = config.Clone();
        // Clones again so the saved config does not share binding objects with this form, which
        // the caller may still reach through RemovedBindings.
        updated.Bindings = _bindings.Select(binding => binding.Clone()).ToList();
        // Agent ID and server URL come from config, never from their read-only boxes, including
        // any URL filled in by AddBindingFromList.
        updated.AgentId = config.AgentId;
        updated.ServerBaseUrl = config.ServerBaseUrl;
        // 参照専用の主バインディングでは、HDB/ADIF/UDP/hQSL系の画面の値を採用しない。
        var primaryIsLookupOnly = config.PrimaryBinding.IsLookupOnly;
        // Lookup-only primaries get empty paths and false flags for every source setting, whatever
        // the disabled controls still show.
        updated.HamlogHdbPath = primaryIsLookupOnly ? "" : _hamlogHdbPathTextBox.Text.Trim();
        updated.WsjtXLogPath = primaryIsLookupOnly ? "" : _wsjtXLogPathTextBox.Text.Trim();
        updated.JtAlertAdifLogPath = primaryIsLookupOnly ? "" : _jtAlertAdifLogPathTextBox.Text.Trim();
        updated.WsjtXUdpEnabled = !primaryIsLookupOnly && _wsjtXUdpEnabledCheckBox.Checked;
        updated.HqslFolderScanEnabled = !primaryIsLookupOnly && _hqslFolderScanEnabledCheckBox.Checked;
        updated.HqslFolderPath = primaryIsLookupOnly ? "" : _hqslFolderPathTextBox.Text.Trim();
        updated.HqslImageServeEnabled = !primaryIsLookupOnly && _hqslImageServeEnabledCheckBox.Checked;
        updated.HqslImageSearchPaths = primaryIsLookupOnly
            ? new()
            : ParseSearchPaths(_hqslImageSearchPathsTextBox.Text);
        // UDP address and port are taken from the boxes even for a lookup-only primary; only the
        // enable flag is forced off.
        updated.WsjtXUdpBindAddress = _wsjtXUdpBindAddressTextBox.Text.Trim();
        // The spin boxes hold whole numbers within their configured ranges, so this conversion
        // keeps the value as is.
        updated.WsjtXUdpPort = decimal.ToInt32(_wsjtXUdpPortInput.Value);
        updated.BrowserTunnelEnabled = _browserTunnelEnabledCheckBox.Checked;
        updated.BrowserTunnelLocalPort = decimal.ToInt32(_browserTunnelLocalPortInput.Value);
        updated.ServerEventsEnabled = _serverEventsEnabledCheckBox.Checked;
        updated.CredentialTarget = _credentialTargetTextBox.Text.Trim();
        updated.ScanIntervalSeconds = decimal.ToInt32(_scanIntervalSecondsInput.Value);
        updated.StableFileSeconds = decimal.ToInt32(_stableFileSecondsInput.Value);
        updated.StableFileTimeoutSeconds = decimal.ToInt32(_stableFileTimeoutSecondsInput.Value);
        updated.DetailedLoggingEnabled = _detailedLoggingEnabledCheckBox.Checked;
        updated.LogDirectory = _logDirectoryTextBox.Text.Trim();
        updated.LogRetentionDays = decimal.ToInt32(_logRetentionDaysInput.Value);
        updated.TqslPath = _tqslPathTextBox.Text.Trim();
        updated.HamlogExecutablePath = _hamlogExecutablePathTextBox.Text.Trim();
        updated.AutoStartHamlogEnabled = _autoStartHamlogEnabledCheckBox.Checked;
        updated.NotifyHamlogWriteSuccess = _notifyHamlogWriteSuccessCheckBox.Checked;
        updated.NotifySyncFailure = _notifySyncFailureCheckBox.Checked;
        updated.NotifyHamlogActionRequired = _notifyHamlogActionRequiredCheckBox.Checked;
        updated.NotifyAdifImport = _notifyAdifImportCheckBox.Checked;
        updated.NotifyLotwUpload = _notifyLotwUploadCheckBox.Checked;
        // When the logon entry cannot be managed, this box is disabled and still holds the config
        // value, so this writes it back unchanged.
        updated.LaunchAtLoginEnabled = _launchAtLoginCheckBox.Checked;
        updated.AutoUpdateEnabled = _autoUpdateCheckBox.Checked;
        // The copy goes into the caller's object, so anything holding that config sees the new
        // values.
        config.CopyEditableValuesFrom(updated);
        // 自動起動の設定はWindows側の登録にも反映する。
        StartupRegistration.Apply(config.LaunchAtLoginEnabled);
    }

    /// <summary>
    /// Rebuilds every row from _bindings. It is called after each add and remove, so row indexes
    /// never go stale.
    /// </summary>
    private void ReloadBindingsListView()
    {
        _reloadingBindings = true;
        try
        {
            _bindingsListView.BeginUpdate();
            _bindingsListView.Items.Clear();
            for (var index = 0; index < _bindings.Count; index++)
            {
                var binding = _bindings[index];
                // Row names: index 0 with no name shows "（主）", a later nameless one "（無名）", and a
                // primary named "Home" shows "Home（主）".
                var item = new ListViewItem(string.IsNullOrWhiteSpace(binding.DisplayName)
                    ? (index == 0 ? "（主）" : "（無名）")
                    : binding.DisplayName + (index == 0 ? "（主）" : ""))
                {
                    Checked = binding.Enabled,
                    Tag = binding
                };
                item.SubItems.Add(binding.IsLookupOnly ? "参照専用" : "同期");
                item.SubItems.Add(binding.AgentId);
                // Lookup-only bindings show a placeholder instead of a path in the HDB column.
                item.SubItems.Add(binding.IsLookupOnly ? "（HDBなし）" : binding.HamlogHdbPath);
                // 既定鍵と専用鍵の区別だけを表示する（鍵の値は出さない）。
                item.SubItems.Add(string.IsNullOrWhiteSpace(binding.SigningKeyName) ? "既定" : "専用");
                _bindingsListView.Items.Add(item);
            }

            _bindingsListView.EndUpdate();
        }
        finally
        {
            _reloadingBindings = false;
        }

        // Runs after the reset so a row removed while selected no longer leaves the buttons
        // enabled.
        UpdateRemoveBindingButtonState();
    }

    /// <summary>
    /// Mirrors the row's checkbox into the binding's Enabled flag. It skips events raised while the
    /// list is being rebuilt and any row without a binding tag.
    /// </summary>
    private void OnBindingItemChecked(object? sender, ItemCheckedEventArgs e)
    {
        if (_reloadingBindings || e.Item.Tag is not AgentBinding binding)
        {
            return;
        }

        binding.Enabled = e.Item.Checked;
    }

    private void UpdateRemoveBindingButtonState()
    {
        var selectedIndex = SelectedBindingIndex();
        // Index 0 is the primary and cannot be removed; -1 means nothing is selected.
        _removeBindingButton.Enabled = selectedIndex > 0;
        // Approval is allowed for every binding, including the primary.
        _approveMassChangeButton.Enabled = selectedIndex >= 0;
    }

    /// <summary>
    /// After a Yes on the warning, marks the selected binding to accept the next large HDB change.
    /// The mark lives on the local copy and only reaches the config if the dialog is saved through
    /// ApplyTo.
    /// </summary>
    private void ApproveMassChangeForSelectedBinding()
    {
        var selectedIndex = SelectedBindingIndex();
        if (selectedIndex < 0 || selectedIndex >= _bindings.Count)
        {
            return;
        }

        var binding = _bindings[selectedIndex];
        // Falls back to the agent ID so the prompt always names the logbook, even when it has no
        // display name.
        var name = string.IsNullOrWhiteSpace(binding.DisplayName) ? binding.AgentId : binding.DisplayName;
        if (MessageBox.Show(
                this,
                $"ログブック「{name}」のHDB大量変化を承認します。\n\n"
                + "・次回スキャン1回だけ、既知レコードの大量変更・消失を許可して同期を再開します（保存時に確定）。\n"
                + "・対象のHamlog.hdbが意図したファイルであることを先に確認してください。\n"
                + "　誤ったHDBを承認すると、サーバ側のQSOが別ログブックの内容で更新されます。\n\n"
                + "承認しますか。",
                "DalriRix 設定",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        binding.ApproveNextHdbMassChange = true;
    }

    /// <summary>
    /// MultiSelect is off, so at most one row is selected; -1 means none.
    /// </summary>
    private int SelectedBindingIndex()
        => _bindingsListView.SelectedItems.Count == 0 ? -1 : _bindingsListView.SelectedItems[0].Index;

    /// <summary>
    /// Asks the caller to pair a new logbook, appends a clone of the result, refreshes the list and
    /// selects the new last row.
    /// </summary>
    private void AddBindingFromList()
    {
        if (_addBindingRequested is null)
        {
            return;
        }

        var newBinding = _addBindingRequested();
        if (newBinding is null)
        {
            return;
        }

        // Appended at the end, so an existing primary stays at index 0.
        _bindings.Add(newBinding.Clone());
        // サーバURL欄が空欄なら、ペアリングで設定された値を補う。
        if (string.IsNullOrWhiteSpace(_serverBaseUrlTextBox.Text) && !string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
        {
            // Display only: ApplyTo keeps config's URL, but filling the box lets the tunnel check
            // in ValidateInputs pass without reopening the dialog.
            _serverBaseUrlTextBox.Text = _config.ServerBaseUrl;
        }

        ReloadBindingsListView();

        if (_bindingsListView.Items.Count > 0)
        {
            var last = _bindingsListView.Items.Count - 1;
            // Selecting raises SelectedIndexChanged, which enables the remove and approve buttons
            // for the new row.
            _bindingsListView.Items[last].Selected = true;
            _bindingsListView.EnsureVisible(last);
        }
    }

    /// <summary>
    /// Asks for confirmation, then moves the selected non-primary binding from the local list to
    /// _removedBindings and redraws.
    /// </summary>
    private void RemoveSelectedBinding()
    {
        var selectedIndex = SelectedBindingIndex();
        // インデックス0は主バインディングなので削除しない（「削除」ボタン自体も
        // UpdateRemoveBindingButtonStateでこの場合無効化しているが、二重に守る）。
        if (selectedIndex <= 0 || selectedIndex >= _bindings.Count)
        {
            return;
        }

        var binding = _bindings[selectedIndex];
        var name = string.IsNullOrWhiteSpace(binding.DisplayName) ? binding.AgentId : binding.DisplayName;
        if (MessageBox.Show(
                this,
                $"ログブック「{name}」をこの端末から削除します。\n\n"
                + "・ローカルの対応付けと専用署名鍵を削除します（保存時に確定）。\n"
                + "・サーバ側のログブックとQSOデータは削除されません。\n"
                + "・再び同期するには、もう一度「ログブックを追加」でペアリングし直します。\n\n"
                + "削除しますか。",
                "DalriRix 設定",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // Recorded before removal so the object is still reachable after it leaves _bindings.
        _removedBindings.Add(binding);
        _bindings.RemoveAt(selectedIndex);
        ReloadBindingsListView();
    }

    /// <summary>
    /// Caps the size at the primary screen's working area minus 80 pixels on each axis, but never
    /// below 480x320. For example, a 1024x600 working area gives a 944x520 cap, so 720x560 becomes
    /// 720x520.
    /// </summary>
    private static Size ClampToWorkingArea(Size preferred)
    {
        // With no primary screen, the requested size is used as the bounds, so the result equals
        // the request.
        var bounds = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, preferred.Width, preferred.Height);
        var maximumHeight = Math.Max(320, bounds.Height - 80);
        var maximumWidth = Math.Max(480, bounds.Width - 80);
        return new Size(Math.Min(preferred.Width, maximumWidth), Math.Min(preferred.Height, maximumHeight));
    }

    /// <summary>
    /// Each tab uses three columns: a 160-pixel label column, a stretching field column, and a
    /// 96-pixel column for a browse button or a placeholder. Every row sizes to its content.
    /// </summary>
    private static TableLayoutPanel CreateTabTable(int rowCount)
    {
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Padding = new Padding(12),
            ColumnCount = 3,
            RowCount = rowCount
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
        for (var row = 0; row < rowCount; row++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        return table;
    }

    /// <summary>
    /// Wraps a table in an auto-scrolling panel so long tabs stay reachable in small windows.
    /// </summary>
    private static TabPage CreateTabPage(string title, TableLayoutPanel table)
    {
        var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scrollHost.Controls.Add(table);
        var page = new TabPage(title) { UseVisualStyleBackColor = true };
        page.Controls.Add(scrollHost);
        return page;
    }

    /// <summary>
    /// Climbs the parent chain to the tab page in _tabControl that holds the control, selects that
    /// page, then focuses the control. Without the page switch, focus cannot land on a control on a
    /// hidden page.
    /// </summary>
    private void FocusTabOf(Control control)
    {
        for (Control? current = control; current is not null; current = current.Parent)
        {
            if (current is TabPage page && _tabControl.TabPages.Contains(page))
            {
                _tabControl.SelectedTab = page;
                break;
            }
        }

        control.Focus();
    }

    /// <summary>
    /// Sets the range first and clamps the value into it, because a NumericUpDown throws if Value
    /// is set outside Minimum and Maximum.
    /// </summary>
    private static void ConfigureNumber(NumericUpDown input, int minimum, int maximum, int value)
    {
        input.Minimum = minimum;
        input.Maximum = maximum;
        input.Value = Math.Clamp(value, minimum, maximum);
        input.Dock = DockStyle.Left;
        input.Width = 120;
        input.TextAlign = HorizontalAlignment.Right;
    }

    /// <summary>
    /// Adds one label, field and optional browse button row. The button passes itself to the browse
    /// action so the action can disable it while a picker is open.
    /// </summary>
    private static void AddTextRow(TableLayoutPanel table, int row, string labelText, TextBox textBox, Action<Button>? browseAction)
    {
        textBox.Dock = DockStyle.Fill;
        table.Controls.Add(new Label { AutoSize = true, Text = labelText, Anchor = AnchorStyles.Left }, 0, row);
        table.Controls.Add(textBox, 1, row);
        if (browseAction is null)
        {
            // An empty label fills the third cell when there is no browse button, so every row has
            // three cells.
            table.Controls.Add(new Label(), 2, row);
            return;
        }

        var button = new Button { Text = "参照...", Dock = DockStyle.Fill };
        button.Click += (_, _) => browseAction(button);
        table.Controls.Add(button, 2, row);
    }

    /// <summary>
    /// Points the help link at the server's help page, or shows a greyed hint with no clickable
    /// part when no server URL is set.
    /// </summary>
    private void ConfigureWsjtHelpLink(string serverBaseUrl)
    {
        _wsjtHelpLink.AutoSize = true;
        _wsjtHelpLink.Anchor = AnchorStyles.Left;
        var root = (serverBaseUrl ?? "").Trim().TrimEnd('/');
        if (root.Length == 0)
        {
            _wsjtHelpLink.Text = "（サーバとペアリングすると説明ページを開けます）";
            // An empty link area leaves the text plain, and no click handler is attached on this
            // path.
            _wsjtHelpLink.LinkArea = new LinkArea(0, 0);
            _wsjtHelpLink.ForeColor = SystemColors.GrayText;
            return;
        }

        var url = root + "/help/wsjt-adif";
        _wsjtHelpLink.Text = "WSJT-Xログ・JTAlert ADIF・UDPの違いと選び方";
        _toolTip.SetToolTip(_wsjtHelpLink, url);
        _wsjtHelpLink.LinkClicked += (_, _) => OpenInBrowser(url);
    }

    /// <summary>
    /// Opens the URL in the default browser. If that fails, it shows the URL and the error instead
    /// of throwing.
    /// </summary>
    private void OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute must be true for the shell to open a URL; modern .NET defaults it to
            // false.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // URLは上のツールチップでも確認できるが、取り出しやすさのため本文にも入れる。
            MessageBox.Show(
                this,
                $"ブラウザを開けませんでした。次のURLを手動で開いてください。\n\n{url}\n\n{ex.Message}",
                "ヘルプ",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Same three-cell layout as AddTextRow, with a link in place of a text box and a placeholder
    /// in the button column.
    /// </summary>
    private static void AddLinkRow(TableLayoutPanel table, int row, string labelText, LinkLabel link)
    {
        table.Controls.Add(new Label { AutoSize = true, Text = labelText, Anchor = AnchorStyles.Left }, 0, row);
        table.Controls.Add(link, 1, row);
        table.Controls.Add(new Label(), 2, row);
    }

    /// <summary>
    /// Number rows never get a browse button; the third cell is a placeholder.
    /// </summary>
    private static void AddNumberRow(TableLayoutPanel table, int row, string labelText, NumericUpDown input)
    {
        table.Controls.Add(new Label { AutoSize = true, Text = labelText, Anchor = AnchorStyles.Left }, 0, row);
        table.Controls.Add(input, 1, row);
        table.Controls.Add(new Label(), 2, row);
    }

    /// <summary>
    /// Check rows follow the same three-cell pattern, with the checkbox in the field column.
    /// </summary>
    private static void AddCheckRow(TableLayoutPanel table, int row, string labelText, CheckBox checkBox)
    {
        table.Controls.Add(new Label { AutoSize = true, Text = labelText, Anchor = AnchorStyles.Left }, 0, row);
        table.Controls.Add(checkBox, 1, row);
        table.Controls.Add(new Label(), 2, row);
    }

    // 選択ダイアログはOffThreadDialogで別スレッドに開き、結果の反映と失敗表示は
    // UIスレッドに戻ってから行う。開いている間は参照ボタンを無効にしておく。
    private async void BrowseInto(TextBox target, Button? trigger, Func<string?> showDialogAndPick)
    {
        // Disabling the button stops a second picker opening while the first is still up.
        if (trigger is not null)
        {
            trigger.Enabled = false;
        }

        try
        {
            // Resuming on the captured context brings the result back to the UI thread before it
            // touches the text box.
            var result = await OffThreadDialog.PickAsync(showDialogAndPick).ConfigureAwait(true);
            // A null or blank result means the picker was cancelled, so the current text is kept.
            if (!string.IsNullOrWhiteSpace(result))
            {
                target.Text = result;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"ファイル選択ダイアログを開けませんでした。パスを直接入力してください。\n\n{ex.Message}",
                "DalriRix 設定",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            // The form may have been closed and its controls disposed while the picker was open.
            if (trigger is not null && !trigger.IsDisposed)
            {
                trigger.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Runs on the picker thread, so it takes plain strings instead of reading controls. It returns
    /// the chosen file, or null if cancelled.
    /// </summary>
    private static string? PickFile(string title, string filter, string currentPath, string initialDirectory)
    {
        using var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = Path.GetFileName(currentPath),
            InitialDirectory = initialDirectory,
            CheckFileExists = true
        };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// Each browse method reads its text boxes on the UI thread before calling BrowseInto, so the
    /// picker lambda never touches a control from the other thread.
    /// </summary>
    private void BrowseHdb(Button? trigger = null)
    {
        var current = _hamlogHdbPathTextBox.Text;
        var initial = GetExistingDirectory(current);
        BrowseInto(_hamlogHdbPathTextBox, trigger, () => PickFile("Hamlog.hdbを選択", "HAMLOG database (*.hdb)|*.hdb|All files (*.*)|*.*", current, initial));
    }

    private void BrowseWsjtXLog(Button? trigger = null)
    {
        var current = _wsjtXLogPathTextBox.Text;
        var initial = GetExistingDirectory(current);
        BrowseInto(_wsjtXLogPathTextBox, trigger, () => PickFile("wsjtx_log.adiを選択", "ADIF log (*.adi)|*.adi|All files (*.*)|*.*", current, initial));
    }

    private void BrowseJtAlertAdifLog(Button? trigger = null)
    {
        var current = _jtAlertAdifLogPathTextBox.Text;
        var initial = GetExistingDirectory(current);
        BrowseInto(_jtAlertAdifLogPathTextBox, trigger, () => PickFile("JTAlertのADIFログを選択", "ADIF log (*.adi;*.adif)|*.adi;*.adif|All files (*.*)|*.*", current, initial));
    }

    private void BrowseTqsl(Button? trigger = null)
    {
        var current = _tqslPathTextBox.Text;
        var initial = GetExistingDirectory(current);
        BrowseInto(_tqslPathTextBox, trigger, () => PickFile("tqsl.exeを選択", "Executable files (*.exe)|*.exe|All files (*.*)|*.*", current, initial));
    }

    private void BrowseHamlogExecutable(Button? trigger = null)
    {
        var current = _hamlogExecutablePathTextBox.Text;
        // With no executable set yet, the picker starts in the folder of the chosen Hamlog.hdb.
        var initial = GetExistingDirectory(string.IsNullOrWhiteSpace(current) ? _hamlogHdbPathTextBox.Text : current);
        BrowseInto(_hamlogExecutablePathTextBox, trigger, () => PickFile("Hamlogw.exeを選択", "HAMLOG (Hamlogw.exe)|Hamlogw.exe|Executable files (*.exe)|*.exe|All files (*.*)|*.*", current, initial));
    }

    private void BrowseHqslFolder(Button? trigger = null)
    {
        // 開始フォルダが決まらなければ、HqslFolderScanner.SuggestFolderの推測を使う。
        // GetExistingDirectory never returns empty (it falls back to Documents), so the box itself
        // is checked.
        var initial = GetExistingDirectory(_hqslFolderPathTextBox.Text);
        // The suggestion replaces the start folder only when the box does not name an existing
        // folder and the suggestion is non-empty. A box holding a file path counts as not existing
        // here, so the suggestion wins.
        if (!Directory.Exists(_hqslFolderPathTextBox.Text) && HqslFolderScanner.SuggestFolder(_config, File.Exists) is { Length: > 0 } suggested)
        {
            initial = suggested;
        }
        BrowseInto(_hqslFolderPathTextBox, trigger, () =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "hQSL（MailQSL.exe）のフォルダを選択",
                SelectedPath = initial,
                UseDescriptionForTitle = true
            };
            return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
        });
    }

    /// <summary>
    /// Splits on semicolons, trims entries, drops empties and removes case-insensitive duplicates,
    /// keeping the first spelling. For example, " C:\a ; c:\A;;D:\b " becomes ["C:\a", "D:\b"], and
    /// null gives an empty list.
    /// </summary>
    internal static List<string> ParseSearchPaths(string? text)
        => (text ?? string.Empty)
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// 検索フォルダは複数指定できるので、参照は1つのフォルダを
    /// 選んだ結果を一覧へ追加する（一覧から直接も編集できる）。
    /// </summary>
    private void AddHqslImageSearchPath(Button? trigger = null)
    {
        // Parsed on the UI thread; the picker result is merged with this snapshot, not with the
        // box as it reads when the picker closes.
        var existing = ParseSearchPaths(_hqslImageSearchPathsTextBox.Text);
        // Starts the picker from the folder of the last listed entry. With no entries it uses the
        // hQSL folder's location instead.
        var initial = existing.Select(GetExistingDirectory).LastOrDefault(path => !string.IsNullOrEmpty(path))
                      ?? GetExistingDirectory(_hqslFolderPathTextBox.Text);
        BrowseInto(_hqslImageSearchPathsTextBox, trigger, () =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "古い電子QSLの移動先フォルダを選択（追加されます）",
                SelectedPath = initial ?? string.Empty,
                UseDescriptionForTitle = true
            };
            return dialog.ShowDialog() == DialogResult.OK
                ? string.Join(";", ParseSearchPaths(string.Join(";", existing.Append(dialog.SelectedPath))))
                : null;
        });
    }

    private void BrowseLogDirectory(Button? trigger = null)
    {
        var current = _logDirectoryTextBox.Text;
        var initial = GetExistingDirectory(current);
        BrowseInto(_logDirectoryTextBox, trigger, () =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "ログフォルダを選択",
                SelectedPath = initial,
                UseDescriptionForTitle = true
            };
            return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
        });
    }

    /// <summary>
    /// Keeps the dialog open by clearing DialogResult when validation fails or the user answers No
    /// to a warning.
    /// </summary>
    private void OnOkClick(object? sender, EventArgs e)
    {
        if (!ValidateInputs())
        {
            DialogResult = DialogResult.None;
        }
    }

    /// <summary>
    /// Runs the checks in order and stops at the first that fails, moving to the failing control's
    /// tab. The last three checks ask Yes/No and return the answer at once, so one click shows at
    /// most one such question.
    /// </summary>
    private bool ValidateInputs()
    {
        if (string.IsNullOrWhiteSpace(_credentialTargetTextBox.Text))
        {
            ShowValidationMessage("資格情報ターゲットを入力してください。", _credentialTargetTextBox);
            return false;
        }

        // The bind address only has to parse as an IP address when UDP is on; a bad address is
        // accepted while UDP is off.
        if (_wsjtXUdpEnabledCheckBox.Checked && !IPAddress.TryParse(_wsjtXUdpBindAddressTextBox.Text.Trim(), out _))
        {
            ShowValidationMessage("UDP待受アドレスは有効なIPアドレスで入力してください。", _wsjtXUdpBindAddressTextBox);
            return false;
        }

        // For example, a stable check of 30 seconds with a 10-second limit is rejected, while
        // equal values pass.
        if (_stableFileTimeoutSecondsInput.Value < _stableFileSecondsInput.Value)
        {
            ShowValidationMessage("安定待ち上限秒は、安定確認秒以上にしてください。", _stableFileTimeoutSecondsInput);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_logDirectoryTextBox.Text))
        {
            ShowValidationMessage("ログフォルダを入力してください。", _logDirectoryTextBox);
            return false;
        }

        // トンネル有効でサーバURL未設定のままの保存は、ここで弾く。
        if (_browserTunnelEnabledCheckBox.Checked && string.IsNullOrWhiteSpace(_serverBaseUrlTextBox.Text))
        {
            ShowValidationMessage(
                "ブラウザ用トンネルを有効にするには、先にサーバとペアリングしてサーバURLを設定してください。",
                _browserTunnelEnabledCheckBox);
            return false;
        }

        // 初回ガイドの時だけ、Hamlog.hdbが空欄のまま保存する前に確認を挟む。
        var hdbValue = _hamlogHdbPathTextBox.Text.Trim();
        // In first-run mode, an empty HDB returns the user's answer right away, so the executable
        // check below is skipped.
        if (_firstRunGuide && hdbValue.Length == 0)
        {
            FocusTabOf(_hamlogHdbPathTextBox);
            var guideResult = MessageBox.Show(
                this,
                "Hamlog.hdbが指定されていません。指定するまでHAMLOGとの同期は始まりません。\nこのまま保存しますか。",
                "DalriRix 設定",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            return guideResult == DialogResult.Yes;
        }

        // 存在しないパスはあくまで注意喚起に留める（入力中の一時的なパスを
        // 拒否すると、困るケースのほうが多い）。
        if (hdbValue.Length > 0 && !File.Exists(hdbValue))
        {
            FocusTabOf(_hamlogHdbPathTextBox);
            var result = MessageBox.Show(
                this,
                "指定されたHamlog.hdbは存在しません。このまま保存しますか。",
                "DalriRix 設定",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            return result == DialogResult.Yes;
        }

        // 実行ファイルも同じ方針で、存在しなければ保存するかを確認する。
        var executableValue = _hamlogExecutablePathTextBox.Text.Trim();
        // An empty executable box is allowed and skips this check.
        if (executableValue.Length > 0 && !File.Exists(executableValue))
        {
            FocusTabOf(_hamlogExecutablePathTextBox);
            var result = MessageBox.Show(
                this,
                "指定されたHAMLOG実行ファイルは存在しません。このまま保存しますか。\n（自動起動は実行ファイルが見つからないと動作しません。空欄にするとHamlog.hdbと同じフォルダのHamlogw.exeを使います）",
                "DalriRix 設定",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            return result == DialogResult.Yes;
        }

        return true;
    }

    /// <summary>
    /// Used for errors that only need OK; the user fixes the focused field and presses Save again.
    /// </summary>
    private void ShowValidationMessage(string message, Control control)
    {
        // 別のタブにあるコントロールでも気づけるよう、そのタブを開いてから知らせる。
        FocusTabOf(control);
        MessageBox.Show(this, message, "DalriRix 設定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Returns a folder that exists for a picker to start in. A folder path is returned as is, a
    /// file path gives its parent if that exists, and anything else falls back to Documents. For
    /// example, "C:\Hamlog\Hamlog.hdb" gives "C:\Hamlog" when that folder exists.
    /// </summary>
    private static string GetExistingDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        // The folder test comes first, so a root like "C:\" is returned directly instead of going
        // through GetDirectoryName, which returns null for a root.
        var candidate = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        return !string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate)
            ? candidate
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
