/*
 * A modal dialog that is filled from the current settings. On Save it builds a new record and
 * validates its log file, and it publishes that record through Value with an OK result only if
 * validation passes. Export and import go to callbacks supplied by the caller, and their expected
 * failures appear as warnings without closing the dialog. A successful import closes the dialog
 * with Cancel, so Value, which still holds the settings passed in, is not offered as the result.
 */
using System.Text.Json;

namespace VpnDesk;

sealed class SettingsWindow : Form
{
    readonly CheckBox reconnect, log;
    readonly TextBox path;
    /// <summary>
    /// Starts as the record passed in and is replaced only by a Save that passes validation.
    /// </summary>
    public AppSettings Value { get; private set; }
    public SettingsWindow(AppSettings current, Icon icon, Action<IWin32Window> exportSettings, Func<IWin32Window, bool> importSettings)
    {
        reconnect = new CheckBox { Text = "Переподключаться при обрыве", AutoSize = true };
        log = new CheckBox { Text = "Вести журнал подключений", AutoSize = true };
        path = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Путь к файлу журнала" };
        SuspendLayout();
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi; Value = current; Text = "Настройки VPN Desk"; Icon = icon; Font = new("Segoe UI", 10);
        StartPosition = FormStartPosition.CenterParent; ClientSize = new(520, 252); FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        reconnect.Checked = current.AutoReconnect; log.Checked = current.LogEnabled; path.Text = current.LogFile;
        // Blank text means the default path, so the default is shown as a tooltip and is never
        // stored.
        new ToolTip().SetToolTip(path, AppSettings.DefaultLogFile);
        var files = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
        files.ColumnStyles.Add(new(SizeType.Percent, 100)); files.ColumnStyles.Add(new(SizeType.AutoSize));
        var browse = new Button { Text = "Обзор…", AutoSize = true, Margin = new(6, 0, 0, 0) };
        files.Controls.Add(path, 0, 0); files.Controls.Add(browse, 1, 0);
        // The path row is disabled whenever logging is off, matching ValidateLog, which ignores
        // the path in that case.
        files.Enabled = log.Checked;
        log.CheckedChanged += (_, _) => files.Enabled = log.Checked;
        browse.Click += (_, _) => {
            // Browsing starts from the current text or the default file; the overwrite prompt is
            // off because the log is appended to, not replaced.
            using var dialog = new SaveFileDialog {
                Title = "Файл журнала",
                Filter = "Журнал (*.log)|*.log|Все файлы (*.*)|*.*",
                DefaultExt = "log",
                FileName = path.Text.Length == 0 ? AppSettings.DefaultLogFile : path.Text,
                OverwritePrompt = false,
                CheckPathExists = true
            };
            if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.FileName;
        };
        var save = new Button { Text = "Сохранить", AutoSize = true };
        var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        // In right-to-left flow the first control added sits at the right edge, so Cancel appears
        // to the right of Save.
        buttons.Controls.AddRange([cancel, save]);
        save.Click += (_, _) => {
            try {
                // Trimming means an entry of only spaces is stored as empty, which is the
                // default-file case.
                AppSettings value = new(reconnect.Checked, log.Checked, path.Text.Trim());
                // Value and DialogResult change only after validation succeeds; a failure shows a
                // warning and leaves the dialog open with Value unchanged.
                value.ValidateLog(); Value = value; DialogResult = DialogResult.OK;
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var exportSettingsButton = new Button { Text = "Экспорт настроек…", AutoSize = true };
        var importSettingsButton = new Button { Text = "Импорт настроек…", AutoSize = true };
        var transferButtons = new FlowLayoutPanel {
            Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false
        };
        transferButtons.Controls.AddRange([exportSettingsButton, importSettingsButton]);
        exportSettingsButton.Click += (_, _) => RunTransfer(() => exportSettings(this));
        importSettingsButton.Click += (_, _) => RunTransfer(() => { if (importSettings(this)) DialogResult = DialogResult.Cancel; });
        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(16, 12, 16, 10)
        };
        // There are seven auto-sized rows, one for each control placed below in rows 0 to 6.
        for (int i = 0; i < 7; i++) layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(reconnect, 0, 0);
        layout.Controls.Add(log, 0, 1);
        layout.Controls.Add(new Label { Text = "Путь к файлу журнала", AutoSize = true }, 0, 2);
        layout.Controls.Add(files, 0, 3);
        layout.Controls.Add(new Label { Text = $"Пустое поле означает {nameof(VpnDesk)}.log рядом с программой.", AutoSize = true }, 0, 4);
        layout.Controls.Add(transferButtons, 0, 5);
        layout.Controls.Add(buttons, 0, 6);
        Controls.Add(layout);
        AcceptButton = save; CancelButton = cancel;
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Turns expected I/O, access, argument, format and JSON errors from a callback into a warning
    /// box; any other exception still propagates.
    /// </summary>
    void RunTransfer(Action transfer)
    {
        try {
            transfer();
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
                or InvalidDataException or JsonException) {
            MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
