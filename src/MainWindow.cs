/*
 * The main window and the notification-area icon. It lists the Windows VPN profiles and the
 * imported WireGuard and OpenVPN files with their state, edits the routing of the selected
 * profile, connects and disconnects through VpnEngine, and polls every second: managed tunnels
 * through PollManaged, native connections and their byte counters through Ras. Preferences are
 * read at start and written after every change. Closing the window hides it; only «Выход» ends
 * the program, after every tunnel is disconnected.
 */
namespace VpnDesk;

sealed class MainWindow : Form
{
    static readonly string[] ModeLabels = ["Как в профиле", "Весь трафик через VPN", "Только указанные назначения", "Весь трафик, кроме указанных назначений"];
    readonly VpnEngine engine = new();
    readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    readonly ComboBox mode = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox routes = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 110 };
    readonly TextBox domain = new() { Dock = DockStyle.Fill }, servers = new() { Dock = DockStyle.Fill }, gateway = new() { Dock = DockStyle.Fill };
    readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = true };
    readonly NotifyIcon tray = new() { Text = "VPN Desk" };
    readonly System.Windows.Forms.Timer poll = new() { Interval = 1000 };
    /// <summary>
    /// One meter per native connection, keyed by scope and entry name; the handle inside each
    /// sample tells a new connection from the old one.
    /// </summary>
    readonly Dictionary<string, TrafficMeter> nativeMeters = [];
    /// <summary>
    /// Profiles whose Connect is running; the poll leaves them alone until it ends.
    /// </summary>
    readonly HashSet<string> connecting = [];
    Preferences preferences = LocalFiles.Read<Preferences>(LocalFiles.Prefs) ?? new();
    Profile[] discovered = [];
    RasConnection[] native = [];
    TrayTrafficWindow? panel;
    bool polling, exiting, rebuilding;

    public MainWindow()
    {
        Text = "VPN Desk"; Font = new("Segoe UI", 10); ClientSize = new(900, 520); Icon = SystemIcons.Application;
        list.Columns.Add("Профиль", 190); list.Columns.Add("Тип", 110); list.Columns.Add("Состояние", 170);
        mode.Items.AddRange(ModeLabels);
        var editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(8) };
        void Row(string label, Control control)
        {
            editor.Controls.Add(new Label { Text = label, AutoSize = true });
            editor.Controls.Add(control);
        }
        Row("Маршрутизация", mode);
        Row("Назначения (IP, сети, DNS-имена; «сеть via шлюз»)", routes);
        Row("Внутренний DNS-домен", domain);
        Row("IP DNS-серверов", servers);
        Row("Шлюз", gateway);
        var save = new Button { Text = "Сохранить маршрутизацию", AutoSize = true };
        editor.Controls.Add(save);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        void Add(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => click();
            buttons.Controls.Add(button);
        }
        Add("Подключить", () => { if (Selected is { } p) _ = ConnectProfile(p); });
        Add("Отключить", () => { if (Selected is { } p) _ = DisconnectProfile(p); });
        Add("Импорт профиля…", ImportProfile);
        Add("Обновить список", () => _ = Discover());
        Add("Настройки…", ShowSettings);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 55)); layout.ColumnStyles.Add(new(SizeType.Percent, 45));
        layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(list, 0, 0); layout.Controls.Add(editor, 1, 0);
        layout.Controls.Add(buttons, 0, 1); layout.SetColumnSpan(buttons, 2);
        layout.Controls.Add(status, 0, 2); layout.SetColumnSpan(status, 2);
        Controls.Add(layout);
        list.SelectedIndexChanged += (_, _) => { if (!rebuilding) ShowOptions(); };
        save.Click += (_, _) => SaveOptions();
        tray.Icon = Icon;
        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add("Открыть VPN Desk", null, (_, _) => { Show(); Activate(); });
        tray.ContextMenuStrip.Items.Add("Отключить все", null, async (_, _) => await DisconnectAll());
        tray.ContextMenuStrip.Items.Add("Выход", null, async (_, _) => await Exit());
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowPanel(); };
        tray.Visible = true;
        poll.Tick += async (_, _) => await Poll();
        Load += async (_, _) => await Start();
    }

    AppSettings Settings => preferences.Settings;
    Profile[] All => [.. discovered, .. preferences.Imported];
    Profile? Selected => list.SelectedItems.Count == 1 ? (Profile)list.SelectedItems[0].Tag : null;

    async Task Start()
    {
        try { await engine.Recover(); }
        catch (Exception error) { Warn("Не удалось восстановить прежние подключения: " + error.Message); }
        await Discover();
        poll.Start();
    }

    async Task Discover()
    {
        try
        {
            var result = await WindowsVpn.Discover();
            discovered = result.Profiles;
            if (result.Issues.Length > 0)
                Warn(string.Join(Environment.NewLine, result.Issues.Select(issue => (issue.Name ?? (issue.AllUsers ? "Профили для всех пользователей" : "Профили пользователя")) + ": " + issue.Message)));
        }
        catch (Exception error) { Warn("Не удалось получить VPN-профили Windows: " + error.Message); }
        RefreshList();
    }

    bool IsUp(Profile p) => p.Native && native.Any(c => c.Dials(p));

    string State(Profile p) => engine.Status(p) ?? (connecting.Contains(p.Id) ? "Подключение" : IsUp(p) ? "Подключён вне VPN Desk" : "Отключён");

    /// <summary>
    /// The rows are rebuilt only when the profiles change, so a poll never resets the editor.
    /// </summary>
    void RefreshList()
    {
        var profiles = All;
        if (list.Items.Count != profiles.Length || profiles.Where((p, index) => !ReferenceEquals(list.Items[index].Tag, p)).Any())
        {
            var selected = Selected?.Id;
            rebuilding = true;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var p in profiles)
                list.Items.Add(new ListViewItem([p.Name, p.Native ? "Windows " + p.Protocol : p.Backend.ToString(), ""]) { Tag = p, Selected = p.Id == selected });
            list.EndUpdate();
            rebuilding = false;
        }
        foreach (ListViewItem item in list.Items) item.SubItems[2].Text = State((Profile)item.Tag);
    }

    void ShowOptions()
    {
        if (Selected is not { } p) return;
        var options = preferences.For(p);
        mode.SelectedIndex = (int)options.Mode;
        routes.Text = string.Join(Environment.NewLine, options.Routes);
        domain.Text = options.Domain;
        servers.Text = string.Join(" ", options.Dns);
        gateway.Text = options.Gateway ?? "";
    }

    void SaveOptions()
    {
        if (Selected is not { } p) return;
        try
        {
            preferences.Profiles[p.Id] = Options.Parse((Routing)mode.SelectedIndex, routes.Text, domain.Text, servers.Text, gateway.Text);
            Save();
            ShowOptions();
        }
        catch (ArgumentException error) { Warn(error.Message); }
    }

    void Save() => LocalFiles.Write(LocalFiles.Prefs, preferences);

    internal async Task ConnectProfile(Profile p)
    {
        if (!connecting.Add(p.Id)) return;
        RefreshList();
        try
        {
            engine.CheckRequirements(p);
            var nativeActive = All.Where(IsUp).ToArray();
            var done = await engine.Connect(p, preferences.For(p), nativeActive, AskOpenVpn, AskWindows, () => Settings.AutoReconnect);
            Log(done ? "Подключено" : "Подключение отменено", p);
        }
        catch (Exception error)
        {
            Log("Ошибка подключения: " + error.Message, p);
            Warn(error.Message);
        }
        finally
        {
            connecting.Remove(p.Id);
            RefreshList();
        }
    }

    async Task DisconnectProfile(Profile p)
    {
        try
        {
            await engine.Disconnect(p);
            Log("Отключено", p);
        }
        catch (Exception error)
        {
            Log("Ошибка отключения: " + error.Message, p);
            Warn(error.Message);
        }
        RefreshList();
    }

    /// <summary>In VpnEngine.DisconnectAll's order, each profile as by «Отключить», with its log line.</summary>
    internal async Task DisconnectAll()
    {
        foreach (var p in engine.Managed.Reverse()) await DisconnectProfile(p);
    }

    async Task Exit()
    {
        poll.Stop();
        await DisconnectAll();
        exiting = true;
        tray.Visible = false;
        Application.Exit();
    }

    /// <summary>
    /// Skipped while the previous poll still runs. A lost tunnel is already disconnected by
    /// PollManaged; after an interruption it is connected again while AutoReconnect is on.
    /// </summary>
    internal async Task Poll()
    {
        if (polling) return;
        polling = true;
        try
        {
            native = Ras.Connected();
            foreach (var p in engine.Managed.Where(p => !connecting.Contains(p.Id)))
            {
                var loss = await engine.PollManaged(p, IsUp(p), Settings.AutoReconnect);
                if (loss == ConnectionLoss.None) continue;
                Log(loss == ConnectionLoss.CredentialsRequired ? "Нужны учётные данные, подключение закрыто" : "Подключение прервано", p);
                if (loss == ConnectionLoss.CredentialsRequired) Warn("«" + p.Name + "»: сервер требует заново ввести имя пользователя и пароль.");
                else if (Settings.AutoReconnect) _ = ConnectProfile(p);
            }
            foreach (var gone in nativeMeters.Keys.Except(native.Select(Key)).ToArray()) nativeMeters.Remove(gone);
            foreach (var connection in native)
            {
                if (!nativeMeters.TryGetValue(Key(connection), out var meter)) nativeMeters[Key(connection)] = meter = new TrafficMeter();
                if (Ras.Statistics(connection.Handle) is { } counters) meter.Observe(counters.Received, counters.Sent, connection.Handle, counters.Duration);
            }
            status.Text = "";
        }
        catch (Exception error) { status.Text = "Ошибка опроса: " + error.Message; }
        finally { polling = false; }
        RefreshList();
        panel?.SetStatus(TrayConnections());
    }

    static string Key(RasConnection connection) => connection.AllUsers + "|" + connection.Name.ToUpperInvariant();

    internal TrayConnection[] TrayConnections() =>
    [
        .. engine.Managed.Where(p => !p.Native).Select(p => new TrayConnection(p.Name, () => engine.Rate(p))),
        .. native.Select(c => new TrayConnection(c.Name, () => nativeMeters.GetValueOrDefault(Key(c))?.Current))
    ];

    void ShowPanel()
    {
        if (panel is { IsDisposed: false, Visible: true }) { panel.Hide(); return; }
        panel ??= new TrayTrafficWindow();
        panel.ShowAt(Cursor.Position, TrayConnections());
    }

    void ImportProfile()
    {
        using var dialog = new OpenFileDialog { Title = "Импорт профиля", Filter = "Профили WireGuard и OpenVPN (*.conf;*.ovpn)|*.conf;*.ovpn|Все файлы (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var openVpn = Path.GetExtension(dialog.FileName).Equals(".ovpn", StringComparison.OrdinalIgnoreCase);
        // Twelve hex digits keep "VpnDesk-" plus the id within WireGuard's 32-character tunnel
        // names.
        var id = (openVpn ? "ovpn-" : "wg-") + Guid.NewGuid().ToString("N").Substring(0, 12);
        preferences.Imported.Add(new Profile(id, Path.GetFileNameWithoutExtension(dialog.FileName), openVpn ? Backend.OpenVpn : Backend.WireGuard,
            dialog.FileName, openVpn ? "OpenVPN" : "WireGuard"));
        Save();
        RefreshList();
    }

    void ShowSettings()
    {
        using var window = new SettingsWindow(Settings, Icon, ExportSettings, ImportSettings);
        if (window.ShowDialog(this) != DialogResult.OK) return;
        preferences.Settings = window.Value;
        Save();
    }

    void ExportSettings(IWin32Window owner)
    {
        using var dialog = new SaveFileDialog { Title = "Экспорт настроек", Filter = "Настройки VPN Desk (*.json)|*.json", FileName = "VpnDesk-settings.json" };
        if (dialog.ShowDialog(owner) == DialogResult.OK) LocalFiles.Write(dialog.FileName, SettingsTransfer.Export(preferences, All));
    }

    bool ImportSettings(IWin32Window owner)
    {
        using var dialog = new OpenFileDialog { Title = "Импорт настроек", Filter = "Настройки VPN Desk (*.json)|*.json|Все файлы (*.*)|*.*" };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        preferences = SettingsTransfer.Read(dialog.FileName).Apply(preferences, All, out var matched, out var skipped);
        Save();
        ShowOptions();
        MessageBox.Show(owner, $"Применено профилей: {matched}. Пропущено: {skipped}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    Task<(string Username, string Password)?> AskOpenVpn(string name, bool askUser, bool retry)
    {
        var answer = AskCredentials("OpenVPN: " + name, retry ? "Сервер отклонил данные. Введи их ещё раз." : "Сервер запрашивает учётные данные.", askUser, false);
        return Task.FromResult(answer is { } value ? (value.User, value.Password) : ((string, string)?)null);
    }

    Task<Login?> AskWindows(string name, string user) =>
        Task.FromResult(AskCredentials("VPN Windows: " + name, "Введи учётные данные подключения.", true, true, user) is { } value
            ? new Login(value.User, value.Password, value.Remember) : null);

    /// <summary>
    /// The one credentials dialog for both backends: a user name (when asked for), a password and,
    /// for Windows, «Запомнить».
    /// </summary>
    (string User, string Password, bool Remember)? AskCredentials(string title, string message, bool askUser, bool canRemember, string user = "")
    {
        using var dialog = new Form { Text = title, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, ClientSize = new(380, 220), ShowInTaskbar = false };
        var name = new TextBox { Text = user, Enabled = askUser, Width = 340, AccessibleName = "Имя пользователя" };
        var password = new TextBox { UseSystemPasswordChar = true, Width = 340, AccessibleName = "Пароль" };
        var remember = new CheckBox { Text = "Запомнить", AutoSize = true, Visible = canRemember };
        var ok = new Button { Text = "Подключить", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new(12) };
        layout.Controls.AddRange([new Label { Text = message, AutoSize = true }, new Label { Text = "Имя пользователя", AutoSize = true }, name,
            new Label { Text = "Пароль", AutoSize = true }, password, remember]);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        buttons.Controls.AddRange([cancel, ok]);
        dialog.Controls.AddRange([layout, buttons]);
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        dialog.Shown += (_, _) => (askUser && user.Length == 0 ? name : password).Focus();
        return dialog.ShowDialog(Visible ? this : null) == DialogResult.OK ? (name.Text, password.Text, remember.Checked) : null;
    }

    void Log(string message, Profile p)
    {
        try { Settings.WriteLog(message, p); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { status.Text = "Журнал недоступен: " + error.Message; }
    }

    void Warn(string message) => MessageBox.Show(Visible ? this : null, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The tunnels stay up while the window is closed; the icon brings it back.
        if (!exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            tray.Dispose();
            poll.Dispose();
            panel?.Dispose();
        }
        base.Dispose(disposing);
    }
}
