/*
 * Hosts a web point-of-sale page inside a WebView2 control behind a local settings screen, and
 * relays messages from that page to native printing, cash-drawer and serial-scale services. At
 * load, saved settings fill the access, printing and scale tabs. The open button validates and
 * saves them, starts or stops the scale services, initializes WebView2 once, navigates to the
 * server's index page and switches the window to borderless fullscreen. Web messages are accepted
 * only from the origin of the last index URL, dispatched on their "type" field, and answered
 * through PostWebMessageAsJson with the same requestId. Escape, a top-right hover hint or a page
 * message open an in-form exit overlay. Several handlers read and write shared flags such as
 * _isTpvFullscreen, _isExitMenuOpen and the pending auto-login flags, so the order in which they
 * are set matters.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrileVik.Windows.Models;
using BrileVik.Windows.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrileVik.Windows;

/// <summary>
/// Owns every control and service of the app; the login card and the WebView share the form's
/// client area, and one of them is hidden at a time.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Appears in the header disclaimer and the startup log, and is sent with every weight
    /// broadcast to WebSocket clients.
    /// </summary>
    private const string AppVersion = "0.4.17";
    /// <summary>
    /// LoadInstalledPrinters always inserts this entry at index 0, and GetSelectedPrinter turns it
    /// into an empty string; that empty string is what gets saved and passed to the print and
    /// drawer services.
    /// </summary>
    private const string NoUsbPrinterOption = "— No usar impresora Windows USB —";

    private readonly AppSettingsStore _settingsStore = new();
    private readonly EposPrintService _eposPrintService = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it needs the _eposPrintService
    /// instance, and a field initializer cannot refer to another instance field.
    /// </summary>
    private readonly CashDrawerService _cashDrawerService;
    /// <summary>
    /// Reads weights from a serial port; each WeightReceived event is forwarded to
    /// _scaleWebSocketServer by ScaleService_WeightReceived.
    /// </summary>
    private readonly SerialScaleService _scaleService = new();
    private readonly ScaleWebSocketServer _scaleWebSocketServer = new();

    private readonly Panel _loginPanel = new();
    private readonly Panel _loginHost = new();
    private readonly Panel _loginCard = new();
    private readonly Panel _loginHeader = new();
    private readonly TableLayoutPanel _loginTable = new();
    private readonly TabControl _settingsTabs = new();
    private readonly TabPage _tabLogin = new("Login");
    private readonly TabPage _tabPrinting = new("Impresión");
    private readonly TabPage _tabScale = new("Báscula");
    private readonly Label _lblSubtitle = new();
    private readonly Label _lblDisclaimer = new();
    private readonly Label _lblServer = new();
    private readonly Label _lblUser = new();
    private readonly Label _lblPassword = new();
    private readonly Label _lblPrinter = new();
    private readonly Label _lblScalePort = new();
    private readonly Label _lblScaleOptions = new();
    private readonly TextBox _txtServer = new();
    private readonly TextBox _txtUser = new();
    private readonly TextBox _txtPassword = new();
    private readonly ComboBox _cmbPrinter = new();
    private readonly CheckBox _chkEnableScale = new();
    private readonly ComboBox _cmbScalePort = new();
    private readonly ComboBox _cmbScaleDataBits = new();
    private readonly CheckBox _chkScaleTpv0TypeA = new();
    private readonly Button _btnOpen = new();
    private readonly Label _lblError = new();
    private readonly WebView2 _webView = new();
    private readonly PictureBox _picLogo = new();

    private readonly Panel _floatingHintPanel = new();
    private readonly Label _floatingHintLabel = new();
    private readonly System.Windows.Forms.Timer _floatingHintHideTimer = new();

    private readonly Panel _exitOverlay = new();
    private readonly Panel _exitDialogPanel = new();
    private readonly Label _exitTitleLabel = new();
    private readonly Label _exitInfoLabel = new();
    private readonly Label _exitHelpLabel = new();
    private readonly Button _btnExitContinue = new();
    private readonly Button _btnExitWindowed = new();
    private readonly Button _btnExitLogin = new();
    private readonly Button _btnExitProgram = new();

    /// <summary>
    /// Becomes true only after InitializeWebViewCoreAsync has configured the control and injected
    /// the bridge script; PostWebMessage and NavigationCompleted do nothing until then.
    /// </summary>
    private bool _webViewReady;
    /// <summary>
    /// Set by OpenTpvAsync only when both username and password are non-blank, used up by
    /// WebView_NavigationCompleted, and cleared by ReturnToLogin.
    /// </summary>
    private bool _pendingAutoLogin;
    /// <summary>
    /// Arms the one-shot auto-select script that runs on the index navigation after the auto-login
    /// script.
    /// </summary>
    private bool _pendingAutoSelectSingleTpv;
    /// <summary>
    /// Credentials handed to the auto-login script; null whenever no auto-login is pending.
    /// </summary>
    private SavedLoginSettings? _pendingLoginSettings;
    /// <summary>
    /// Scheme, host and port of the last navigated index URL; while it is null every web message is
    /// rejected.
    /// </summary>
    private string? _tpvOrigin;
    /// <summary>
    /// Cached initialization task shared by every open attempt.
    /// </summary>
    private Task? _initializeWebViewTask;
    private bool _isTpvFullscreen;
    /// <summary>
    /// Window geometry, border, TopMost and state captured by EnterTpvFullscreen and put back by
    /// ExitTpvFullscreen.
    /// </summary>
    private Rectangle _restoreBoundsBeforeFullscreen;
    private FormBorderStyle _restoreBorderStyleBeforeFullscreen;
    private bool _restoreTopMostBeforeFullscreen;
    private FormWindowState _restoreWindowStateBeforeFullscreen;
    /// <summary>
    /// True while the exit overlay is shown; it blocks a second open and keeps the hover hint
    /// hidden.
    /// </summary>
    private bool _isExitMenuOpen;
    /// <summary>
    /// When set, the next Resize is consumed without checks, so the resize caused by a programmatic
    /// window-state change does not re-enter HandleRuntimeResize's maximize-to-fullscreen rule.
    /// </summary>
    private bool _ignoreNextResizeToMaximized;
    /// <summary>
    /// Time of the last accepted exit-menu open, used for a 350 ms debounce; MinValue lets the
    /// first press through.
    /// </summary>
    private DateTime _lastEscapeHandledUtc = DateTime.MinValue;

    private const uint ECM_FIRST = 0x1500;               // 5376
    private const uint EM_SETCUEBANNER = ECM_FIRST + 1;  // 5377 - texto gris de fondo

    /// <summary>
    /// Win32 SendMessage with the string lParam marshalled as UTF-16 because of CharSet.Unicode;
    /// SetCueBanner is its only caller.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, string lParam);

    /// <summary>
    /// Creates services first, then window settings, then the three control trees; Load is hooked
    /// after the layout exists, so MainForm_Load always finds populated controls.
    /// </summary>
    public MainForm()
    {
        _cashDrawerService = new CashDrawerService(_eposPrintService);

        Text = "BRIMEDOR TPV Online";
        // Makes the form's KeyDown fire before the focused child control gets the key, so Escape
        // can be intercepted in fullscreen.
        KeyPreview = true;
        KeyDown += MainForm_KeyDown;
        MouseMove += MainForm_MouseMove;
        FormClosed += MainForm_FormClosed;
        // Subscribed before any Start call, so no weight reading can arrive without a listener.
        _scaleService.WeightReceived += ScaleService_WeightReceived;
        DiagnosticLogService.Info("App", "Arranque MainForm", new { Version = AppVersion, LogFile = DiagnosticLogService.CurrentLogFile });
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "brimedor.ico");
        // The icon is optional; if the file is missing the default form icon stays.
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(780, 650);
        MinimumSize = new Size(720, 600);
        BackColor = Color.FromArgb(236, 247, 255);
        // A fixed border blocks drag-resizing, but the maximize box stays active; while the page
        // is shown, HandleRuntimeResize turns a maximize into fullscreen.
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = true;
        MinimizeBox = true;
        ControlBox = true;

        BuildLayout();
        BuildFloatingHint();
        BuildExitOverlay();

        Load += MainForm_Load;
        // Each resize repositions the hover hint and the exit dialog, then applies the
        // maximize-to-fullscreen rule.
        Resize += (_, _) =>
        {
            PositionFloatingHint();
            CenterExitDialogPanel();
            HandleRuntimeResize();
        };
    }

    /// <summary>
    /// Runs before focused controls see the key, so Escape opens the exit menu in fullscreen even
    /// when a child control has focus; returning true consumes it. KeyDown and PreviewKeyDown may
    /// also react to the same press, but the open-state check and the debounce in TryOpenExitMenu
    /// make the extra calls do nothing.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_isTpvFullscreen && keyData == Keys.Escape)
        {
            TryOpenExitMenu();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// The open button stays disabled until saved settings are in the fields, so a click cannot
    /// save blank values over them; a load failure only shows its message, and the finally block
    /// re-enables the button either way.
    /// </summary>
    private async void MainForm_Load(object? sender, EventArgs e)
    {
        _btnOpen.Enabled = false;

        try
        {
            await LoadSavedSettingsAsync();
        }
        catch (Exception ex)
        {
            SetLoginError(ex.Message);
        }
        finally
        {
            _btnOpen.Enabled = true;
        }
    }

    /// <summary>
    /// Each weight read from the serial port is logged and pushed to WebSocket clients together
    /// with the app version.
    /// </summary>
    private void ScaleService_WeightReceived(object? sender, ScaleWeightEventArgs e)
    {
        DiagnosticLogService.Info("Scale", "Peso recibido de puerto serie", new { e.Weight });

        _scaleWebSocketServer.BroadcastWeight(e.Weight, AppVersion);
    }

    /// <summary>
    /// Releases the serial port and the WebSocket listener when the form closes.
    /// </summary>
    private void MainForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        DiagnosticLogService.Info("App", "Cierre MainForm");
        _scaleService.Dispose();
        _scaleWebSocketServer.Dispose();
    }

    /// <summary>
    /// Builds the login screen as nested containers: _loginPanel holds _loginHost, which holds the
    /// manually centred _loginCard, which holds the header and the settings table. The WebView is
    /// created hidden here and revealed by OpenTpvAsync.
    /// </summary>
    private void BuildLayout()
    {
        _loginPanel.Dock = DockStyle.Fill;
        _loginPanel.BackColor = Color.FromArgb(236, 247, 255);
        _loginPanel.Padding = new Padding(0);
        _loginPanel.AutoScroll = true;

        _loginHost.Dock = DockStyle.Fill;
        _loginHost.BackColor = Color.Transparent;
        // The card is not docked, so it has to be recentred whenever its host changes size.
        _loginHost.Resize += (_, _) => CenterLoginCard();

        // Fixed card size; CenterLoginCard places it and clamps it to the host's top-left edge.
        _loginCard.Size = new Size(680, 610);
        _loginCard.BackColor = Color.White;
        _loginCard.BorderStyle = BorderStyle.FixedSingle;

        _loginHeader.Dock = DockStyle.Top;
        _loginHeader.Height = 146;
        _loginHeader.BackColor = Color.FromArgb(34, 160, 235);
        _loginHeader.Padding = new Padding(24, 14, 24, 12);

        var headerTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        headerTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Header rows add up to 80 + 22 + 18 = 120 px, which equals the 146 px header height minus
        // its 14 + 12 px vertical padding.
        headerTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        headerTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        headerTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));

        _picLogo.Dock = DockStyle.Fill;
        _picLogo.SizeMode = PictureBoxSizeMode.Zoom;
        _picLogo.Margin = new Padding(0);
        _picLogo.BackColor = Color.Transparent;

        _lblSubtitle.Dock = DockStyle.Fill;
        _lblSubtitle.Text = "Accede al TPV e imprime con ESC/POS por USB, Bluetooth y red.";
        _lblSubtitle.ForeColor = Color.FromArgb(229, 246, 255);
        _lblSubtitle.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        _lblSubtitle.TextAlign = ContentAlignment.MiddleCenter;
        _lblSubtitle.Margin = new Padding(0);
        _lblSubtitle.AutoEllipsis = false;

        _lblDisclaimer.Dock = DockStyle.Fill;
        _lblDisclaimer.Text = $"2026 - Todos los derechos reservados - Ver. {AppVersion}";
        _lblDisclaimer.ForeColor = Color.FromArgb(229, 246, 255);
        _lblDisclaimer.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _lblDisclaimer.TextAlign = ContentAlignment.MiddleCenter;
        _lblDisclaimer.Margin = new Padding(0);
        _lblDisclaimer.AutoEllipsis = false;

        headerTable.Controls.Add(_picLogo, 0, 0);
        headerTable.Controls.Add(_lblSubtitle, 0, 1);
        headerTable.Controls.Add(_lblDisclaimer, 0, 2);
        _loginHeader.Controls.Add(headerTable);

        ConfigureFieldLabel(_lblServer, "Servidor");
        ConfigureFieldLabel(_lblUser, "Usuario");
        ConfigureFieldLabel(_lblPassword, "Contraseña");
        ConfigureFieldLabel(_lblPrinter, "Impresora Windows ESC/POS (solo USB)");
        ConfigureFieldLabel(_lblScalePort, "Puerto COM báscula");
        ConfigureFieldLabel(_lblScaleOptions, "Opciones báscula");

        ConfigureTextBox(_txtServer);
        ConfigureTextBox(_txtUser);
        ConfigureTextBox(_txtPassword);
        ConfigureComboBox(_cmbPrinter);
        ConfigureComboBox(_cmbScalePort);
        ConfigureComboBox(_cmbScaleDataBits);
        ConfigureCheckBox(_chkEnableScale, "Activar báscula por puerto serie");
        ConfigureCheckBox(_chkScaleTpv0TypeA, "Protocolo TPV0 TYPE A");

        // Masks the password with the system password character.
        _txtPassword.UseSystemPasswordChar = true;

        // Cue banners: texto gris de placeholder de verdad
        SetCueBanner(_txtServer, "tuservidor.example");
        SetCueBanner(_txtUser, "Usuario");
        SetCueBanner(_txtPassword, "Contraseña");

        // Toggling the checkbox enables or disables every scale control together.
        _chkEnableScale.CheckedChanged += (_, _) => RefreshScaleControlsEnabled();
        // The data-bits items must exist before LoadSavedSettingsAsync tries to select the saved
        // value.
        BuildScaleDataBitsOptions();

        // Uses the first logo file found; when neither exists the picture box stays empty.
        var assetLogoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "tpv-online-logo.png");
        if (!File.Exists(assetLogoPath))
        {
            assetLogoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "brimedor.png");
        }

        if (File.Exists(assetLogoPath))
        {
            try
            {
                // GDI+ needs the source stream for the lifetime of an Image created from it, so
                // the image is copied into a new Bitmap and the stream and file are released at
                // the end of the using scope.
                using var stream = new FileStream(assetLogoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var img = Image.FromStream(stream);
                _picLogo.Image = new Bitmap(img);
            }
            catch
            {
                _picLogo.Image = null;
            }
        }

        _lblError.Dock = DockStyle.Fill;
        _lblError.ForeColor = Color.Firebrick;
        _lblError.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
        _lblError.TextAlign = ContentAlignment.MiddleLeft;

        _btnOpen.Text = "Aceptar y acceder al TPV";
        _btnOpen.Dock = DockStyle.Fill;
        _btnOpen.Height = 48;
        _btnOpen.FlatStyle = FlatStyle.Flat;
        _btnOpen.FlatAppearance.BorderSize = 0;
        _btnOpen.BackColor = Color.FromArgb(34, 160, 235);
        _btnOpen.ForeColor = Color.White;
        _btnOpen.FlatAppearance.MouseOverBackColor = Color.FromArgb(27, 136, 203);
        _btnOpen.FlatAppearance.MouseDownBackColor = Color.FromArgb(22, 118, 177);
        _btnOpen.Font = new Font("Segoe UI", 11f, FontStyle.Bold, GraphicsUnit.Point);
        _btnOpen.Cursor = Cursors.Hand;
        // OpenTpvAsync catches its own exceptions, so awaiting it in this async lambda does not
        // let errors escape the click event.
        _btnOpen.Click += async (_, _) => await OpenTpvAsync();

        ConfigureSettingsTabs();

        _loginTable.Dock = DockStyle.Fill;
        _loginTable.Padding = new Padding(22, 12, 22, 18);
        _loginTable.BackColor = Color.White;
        _loginTable.ColumnCount = 1;
        _loginTable.RowCount = 3;
        // Tabs take the remaining height, the error label gets 38 px and the open button 52 px.
        _loginTable.RowStyles.Clear();
        _loginTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _loginTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        _loginTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        _loginTable.Controls.Add(_settingsTabs, 0, 0);
        _loginTable.Controls.Add(_lblError, 0, 1);
        _loginTable.Controls.Add(_btnOpen, 0, 2);

        // The table is added before the header; WinForms docks controls from the back of the
        // z-order, so the header takes its top strip first and the Fill table takes what is left.
        _loginCard.Controls.Add(_loginTable);
        _loginCard.Controls.Add(_loginHeader);
        _loginHost.Controls.Add(_loginCard);
        _loginPanel.Controls.Add(_loginHost);

        _webView.Dock = DockStyle.Fill;
        _webView.Visible = false;
        // A second Escape path for when the WebView has keyboard focus.
        _webView.PreviewKeyDown += WebView_PreviewKeyDown;
        _webView.MouseMove += WebView_MouseMove;

        Controls.Add(_webView);
        Controls.Add(_loginPanel);

        CenterLoginCard();
        // Enter in any login field triggers the open button.
        AcceptButton = _btnOpen;
        // Sets the initial enabled state while the checkbox is still unchecked;
        // LoadSavedSettingsAsync refreshes it again later.
        RefreshScaleControlsEnabled();
    }

    /// <summary>
    /// Clears and rebuilds the three tabs; each section places the shared field controls, so every
    /// control appears in exactly one tab.
    /// </summary>
    private void ConfigureSettingsTabs()
    {
        _settingsTabs.Dock = DockStyle.Fill;
        _settingsTabs.Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
        _settingsTabs.Margin = new Padding(0, 0, 0, 10);
        // For a TabControl, Padding is a Point giving the horizontal and vertical space around
        // each tab header's text.
        _settingsTabs.Padding = new Point(16, 5);
        _settingsTabs.Controls.Clear();

        ConfigureSettingsTab(_tabLogin, CreateAccessSection());
        ConfigureSettingsTab(_tabPrinting, CreatePrintingSection());
        ConfigureSettingsTab(_tabScale, CreateScaleSection());

        _settingsTabs.Controls.Add(_tabLogin);
        _settingsTabs.Controls.Add(_tabPrinting);
        _settingsTabs.Controls.Add(_tabScale);
    }

    private static void ConfigureSettingsTab(TabPage tabPage, Control content)
    {
        tabPage.BackColor = Color.White;
        tabPage.Padding = new Padding(16, 16, 16, 12);
        tabPage.Controls.Clear();
        content.Dock = DockStyle.Fill;
        tabPage.Controls.Add(content);
    }

    private Control CreateAccessSection()
    {
        // Three field rows plus a filler row.
        var content = CreateTwoColumnFormLayout(3);
        AddLabeledControl(content, 0, _lblServer, _txtServer);
        AddLabeledControl(content, 1, _lblUser, _txtUser);
        AddLabeledControl(content, 2, _lblPassword, _txtPassword);

        return CreateSection("Acceso al TPV", content);
    }

    private Control CreatePrintingSection()
    {
        // Label, combo and help text stacked in one column: 22 px, 38 px, then the rest.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12, 4, 12, 8),
            BackColor = Color.White
        };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        content.Controls.Add(_lblPrinter, 0, 0);
        content.Controls.Add(_cmbPrinter, 0, 1);
        content.Controls.Add(CreateHelpLabel("Solo se usa si la dirección ESC/POS del TPV es USB/impresora Windows. Si el TPV imprime por red o Bluetooth, esta opción da igual y puede quedarse en ‘No usar impresora Windows USB’."), 0, 2);

        return CreateSection("Impresión ESC/POS", content);
    }

    private Control CreateScaleSection()
    {
        // Rows hold the enable checkbox (28 px), port label (22 px), port combo (38 px), options
        // row (38 px) and a filler.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(12, 4, 12, 8),
            BackColor = Color.White
        };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Data-bits combo in a 92 px column, protocol checkbox in 190 px, and the remaining width
        // left empty.
        var optionsRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0),
            BackColor = Color.White
        };
        optionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        optionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        optionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _cmbScaleDataBits.Margin = new Padding(0, 4, 10, 6);
        _chkScaleTpv0TypeA.Margin = new Padding(0, 8, 0, 0);
        optionsRow.Controls.Add(_cmbScaleDataBits, 0, 0);
        optionsRow.Controls.Add(_chkScaleTpv0TypeA, 1, 0);

        content.Controls.Add(_chkEnableScale, 0, 0);
        content.Controls.Add(_lblScalePort, 0, 1);
        content.Controls.Add(_cmbScalePort, 0, 2);
        content.Controls.Add(optionsRow, 0, 3);

        return CreateSection("Báscula", content);
    }

    /// <summary>
    /// Wraps content in a titled bold group box that fills its tab.
    /// </summary>
    private static GroupBox CreateSection(string title, Control content)
    {
        var box = new GroupBox
        {
            Text = title,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(10, 8, 10, 10),
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(18, 79, 125),
            BackColor = Color.White
        };
        content.Dock = DockStyle.Fill;
        box.Controls.Add(content);
        return box;
    }

    /// <summary>
    /// Builds rows + 1 rows: each field row is a fixed 46 px and the last percent row absorbs spare
    /// height, so fields stay at the top. For example, rows = 3 gives four rows, three of 46 px and
    /// one filler, with a 120 px label column.
    /// </summary>
    private static TableLayoutPanel CreateTwoColumnFormLayout(int rows)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = rows + 1,
            Padding = new Padding(24, 22, 20, 8),
            BackColor = Color.White
        };

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        for (var i = 0; i < rows; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        }

        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        return layout;
    }

    /// <summary>
    /// Puts the label in column 0 and the control in column 1 of the given row, both filling their
    /// cells.
    /// </summary>
    private static void AddLabeledControl(TableLayoutPanel layout, int row, Label label, Control control)
    {
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.Margin = new Padding(0, 0, 14, 0);
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(0, 7, 0, 7);

        layout.Controls.Add(label, 0, row);
        layout.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// AutoEllipsis trims help text that does not fit the label instead of clipping it.
    /// </summary>
    private static Label CreateHelpLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(91, 105, 119),
            TextAlign = ContentAlignment.TopLeft,
            BackColor = Color.White,
            Margin = new Padding(0, 2, 0, 0)
        };
    }

    /// <summary>
    /// The hint panel sits at the top-right corner; the label fills the panel and would otherwise
    /// swallow its mouse events, so both get the same enter, leave and click handlers.
    /// </summary>
    private void BuildFloatingHint()
    {
        _floatingHintPanel.Size = new Size(150, 34);
        _floatingHintPanel.Visible = false;
        _floatingHintPanel.BackColor = Color.FromArgb(205, 21, 32, 43);
        _floatingHintPanel.Padding = new Padding(12, 7, 12, 7);
        _floatingHintPanel.Cursor = Cursors.Hand;

        _floatingHintLabel.Dock = DockStyle.Fill;
        _floatingHintLabel.Text = "ESC · salir";
        _floatingHintLabel.ForeColor = Color.White;
        _floatingHintLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
        _floatingHintLabel.TextAlign = ContentAlignment.MiddleCenter;
        _floatingHintLabel.Cursor = Cursors.Hand;

        _floatingHintPanel.Controls.Add(_floatingHintLabel);

        // Entering the hint cancels any pending hide and keeps it shown.
        _floatingHintPanel.MouseEnter += (_, _) =>
        {
            _floatingHintHideTimer.Stop();
            ShowFloatingHint();
        };

        _floatingHintPanel.MouseLeave += (_, _) => ScheduleHideFloatingHint();

        _floatingHintPanel.Click += (_, _) => TryOpenExitMenu();

        _floatingHintLabel.MouseEnter += (_, _) =>
        {
            _floatingHintHideTimer.Stop();
            ShowFloatingHint();
        };

        _floatingHintLabel.MouseLeave += (_, _) => ScheduleHideFloatingHint();

        _floatingHintLabel.Click += (_, _) => TryOpenExitMenu();

        // A 900 ms grace period before hiding; the tick leaves the hint alone while the exit menu
        // is open.
        _floatingHintHideTimer.Interval = 900;
        _floatingHintHideTimer.Tick += (_, _) =>
        {
            _floatingHintHideTimer.Stop();
            if (!_isExitMenuOpen)
            {
                _floatingHintPanel.Visible = false;
            }
        };

        // The hint is added to the form itself and brought above the WebView so it can float over
        // the page.
        Controls.Add(_floatingHintPanel);
        _floatingHintPanel.BringToFront();
        PositionFloatingHint();
    }

    /// <summary>
    /// Builds a form-filling overlay with a centred dialog of four exit choices; both start hidden
    /// until ShowExitOverlay.
    /// </summary>
    private void BuildExitOverlay()
    {
        _exitOverlay.Dock = DockStyle.Fill;
        _exitOverlay.Visible = false;
        _exitOverlay.BackColor = Color.FromArgb(120, 0, 0, 0);

        // Fixed dialog size; CenterExitDialogPanel positions it inside the overlay.
        _exitDialogPanel.Size = new Size(640, 310);
        _exitDialogPanel.BackColor = Color.White;
        _exitDialogPanel.BorderStyle = BorderStyle.FixedSingle;
        _exitDialogPanel.Visible = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(24, 20, 24, 20),
            BackColor = Color.White
        };
        // Title 34 px, info 38 px, help text fills, buttons 56 px.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));

        _exitTitleLabel.Dock = DockStyle.Fill;
        _exitTitleLabel.Text = "Opciones de salida";
        _exitTitleLabel.Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Point);
        _exitTitleLabel.ForeColor = Color.FromArgb(18, 79, 125);
        _exitTitleLabel.TextAlign = ContentAlignment.MiddleLeft;

        _exitInfoLabel.Dock = DockStyle.Fill;
        _exitInfoLabel.Text = "Selecciona lo que quieres hacer con el TPV.";
        _exitInfoLabel.Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
        _exitInfoLabel.ForeColor = Color.FromArgb(70, 84, 97);
        _exitInfoLabel.TextAlign = ContentAlignment.MiddleLeft;

        var helpPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(240, 248, 255),
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(14),
            Margin = new Padding(0, 10, 0, 14)
        };

        _exitHelpLabel.Dock = DockStyle.Fill;
        _exitHelpLabel.Text =
            "• Continuar: vuelve al TPV en pantalla completa\r\n" +
            "• Salir de pantalla completa: deja la ventana normal\r\n" +
            "• Volver al login: cierra la vista TPV y regresa al acceso\r\n" +
            "• Salir del programa: cierra la aplicación";
        _exitHelpLabel.Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
        _exitHelpLabel.ForeColor = Color.FromArgb(44, 62, 80);
        helpPanel.Controls.Add(_exitHelpLabel);

        // Four equal columns of 25 % each for the four buttons.
        var buttonsRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0)
        };
        buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

        ConfigureDialogButton(_btnExitContinue, "Continuar", Color.FromArgb(34, 160, 235), Color.White);
        ConfigureDialogButton(_btnExitWindowed, "Salir de pantalla completa", Color.FromArgb(245, 166, 35), Color.White);
        ConfigureDialogButton(_btnExitLogin, "Volver al login", Color.FromArgb(220, 53, 69), Color.White);
        ConfigureDialogButton(_btnExitProgram, "Salir del programa", Color.FromArgb(52, 58, 64), Color.White);

        // Continue just hides the overlay and leaves fullscreen and the page as they are.
        _btnExitContinue.Click += (_, _) => HideExitOverlay();

        _btnExitWindowed.Click += (_, _) =>
        {
            HideExitOverlay();
            ExitTpvFullscreen();
        };

        _btnExitLogin.Click += (_, _) =>
        {
            HideExitOverlay();
            ReturnToLogin();
        };

        // Close raises FormClosed, which disposes the scale services.
        _btnExitProgram.Click += (_, _) =>
        {
            HideExitOverlay();
            Close();
        };

        buttonsRow.Controls.Add(_btnExitContinue, 0, 0);
        buttonsRow.Controls.Add(_btnExitWindowed, 1, 0);
        buttonsRow.Controls.Add(_btnExitLogin, 2, 0);
        buttonsRow.Controls.Add(_btnExitProgram, 3, 0);

        layout.Controls.Add(_exitTitleLabel, 0, 0);
        layout.Controls.Add(_exitInfoLabel, 0, 1);
        layout.Controls.Add(helpPanel, 0, 2);
        layout.Controls.Add(buttonsRow, 0, 3);

        _exitDialogPanel.Controls.Add(layout);
        _exitOverlay.Controls.Add(_exitDialogPanel);
        Controls.Add(_exitOverlay);

        // Keeps the dialog centred when the overlay changes size.
        _exitOverlay.Resize += (_, _) => CenterExitDialogPanel();
        // Clicking the dimmed area outside the dialog dismisses the menu; e.Location is in overlay
        // coordinates, the same space as the dialog's Bounds because the dialog is the overlay's
        // child.
        _exitOverlay.MouseClick += (_, e) =>
        {
            if (_exitDialogPanel.Visible && !_exitDialogPanel.Bounds.Contains(e.Location))
            {
                HideExitOverlay();
            }
        };
    }

    /// <summary>
    /// Turns a user maximize into fullscreen while the page is shown. The flag check consumes
    /// exactly one resize after a programmatic state change. BeginInvoke delays the switch until
    /// the current resize has finished, and the conditions are checked again inside because the
    /// state can change before the callback runs.
    /// </summary>
    private void HandleRuntimeResize()
    {
        if (_ignoreNextResizeToMaximized)
        {
            _ignoreNextResizeToMaximized = false;
            return;
        }

        if (_webView.Visible && !_isTpvFullscreen && WindowState == FormWindowState.Maximized)
        {
            BeginInvoke(new Action(() =>
            {
                if (_webView.Visible && !_isTpvFullscreen)
                {
                    EnterTpvFullscreen();
                }
            }));
        }
    }

    /// <summary>
    /// Flat, borderless button that fills its grid cell, with the given colours.
    /// </summary>
    private static void ConfigureDialogButton(Button button, string text, Color backColor, Color foreColor)
    {
        button.Text = text;
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(4, 0, 4, 0);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = backColor;
        button.ForeColor = foreColor;
        button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// EM_SETCUEBANNER needs a native handle, which the constructor has not created yet; without
    /// one, the message is sent from HandleCreated, which also resends it if the handle is
    /// recreated. With wParam 1 (the default here) the grey text stays visible while the box has
    /// focus.
    /// </summary>
    private static void SetCueBanner(TextBox textBox, string text, bool showWhenFocused = true)
    {
        if (textBox.IsHandleCreated)
        {
            SendMessage(textBox.Handle, EM_SETCUEBANNER, showWhenFocused ? 1 : 0, text);
        }
        else
        {
            textBox.HandleCreated += (_, _) =>
                SendMessage(textBox.Handle, EM_SETCUEBANNER, showWhenFocused ? 1 : 0, text);
        }
    }

    /// <summary>
    /// Bold blue label text aligned to the bottom-left of its cell.
    /// </summary>
    private static void ConfigureFieldLabel(Label label, string text)
    {
        label.Text = text;
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.BottomLeft;
        label.ForeColor = Color.FromArgb(18, 79, 125);
        label.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold, GraphicsUnit.Point);
        label.Margin = new Padding(0);
    }

    private static void ConfigureTextBox(TextBox textBox)
    {
        textBox.Dock = DockStyle.Fill;
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.Font = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Point);
        textBox.Margin = new Padding(0, 4, 0, 8);
        textBox.BackColor = Color.White;
        textBox.ForeColor = Color.FromArgb(23, 37, 54);
    }

    /// <summary>
    /// DropDownList stops free typing, so values only come from the item list, and
    /// SelectComboBoxValue is the way saved values are applied.
    /// </summary>
    private static void ConfigureComboBox(ComboBox comboBox)
    {
        comboBox.Dock = DockStyle.Fill;
        comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        comboBox.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);
        comboBox.Margin = new Padding(0, 4, 0, 8);
        comboBox.IntegralHeight = false;
        comboBox.MaxDropDownItems = 12;
        comboBox.BackColor = Color.White;
        comboBox.ForeColor = Color.FromArgb(23, 37, 54);
    }

    private static void ConfigureCheckBox(CheckBox checkBox, string text)
    {
        checkBox.Text = text;
        checkBox.AutoSize = true;
        checkBox.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
        checkBox.ForeColor = Color.FromArgb(23, 37, 54);
        checkBox.Margin = new Padding(0, 4, 18, 0);
        checkBox.BackColor = Color.White;
    }

    /// <summary>
    /// Only 7 or 8 data bits can be chosen; 8 is preselected.
    /// </summary>
    private void BuildScaleDataBitsOptions()
    {
        _cmbScaleDataBits.Items.Clear();
        _cmbScaleDataBits.Items.Add("7");
        _cmbScaleDataBits.Items.Add("8");
        _cmbScaleDataBits.SelectedItem = "8";
    }

    /// <summary>
    /// Rebuilds the port list while keeping the preferred port (or else the current selection). A
    /// blank first item stands for no port, and ports are sorted case-insensitively. Example: saved
    /// COM3 with ports COM4 and COM1 gives items "", COM1, COM4; there is no match, and Clear has
    /// reset the selection to -1, so the blank item is selected.
    /// </summary>
    private void LoadSerialPorts(string? preferredPort = null)
    {
        var selectedPort = string.IsNullOrWhiteSpace(preferredPort)
            ? _cmbScalePort.SelectedItem?.ToString()?.Trim() ?? string.Empty
            : preferredPort.Trim();

        // BeginUpdate stops repainting while the list is rebuilt; the finally block ensures
        // EndUpdate runs even if enumerating ports throws.
        _cmbScalePort.BeginUpdate();
        try
        {
            _cmbScalePort.Items.Clear();
            _cmbScalePort.Items.Add(string.Empty);

            foreach (var port in SerialPort.GetPortNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                _cmbScalePort.Items.Add(port);
            }
        }
        finally
        {
            _cmbScalePort.EndUpdate();
        }

        SelectComboBoxValue(_cmbScalePort, selectedPort);
    }

    /// <summary>
    /// Selects the first item equal to the trimmed value, ignoring case. On a miss it falls back to
    /// index 0 only when nothing is selected, so an existing selection survives an unknown value.
    /// </summary>
    private static void SelectComboBoxValue(ComboBox comboBox, string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        for (var i = 0; i < comboBox.Items.Count; i++)
        {
            if (string.Equals(comboBox.Items[i]?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }

        if (comboBox.Items.Count > 0 && comboBox.SelectedIndex < 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Every scale control follows the enable checkbox.
    /// </summary>
    private void RefreshScaleControlsEnabled()
    {
        var enabled = _chkEnableScale.Checked;
        _lblScalePort.Enabled = enabled;
        _lblScaleOptions.Enabled = enabled;
        _cmbScalePort.Enabled = enabled;
        _cmbScaleDataBits.Enabled = enabled;
        _chkScaleTpv0TypeA.Enabled = enabled;
    }

    /// <summary>
    /// Centres the card in its host, clamped so Left is never negative and Top is never above 12
    /// px. For example, a host 780 px wide gives Left = (780 − 680) / 2 = 50, and a host 600 px
    /// high gives (600 − 610) / 2 = −5, which is clamped to 12.
    /// </summary>
    private void CenterLoginCard()
    {
        _loginCard.Left = Math.Max(0, (_loginHost.ClientSize.Width - _loginCard.Width) / 2);
        _loginCard.Top = Math.Max(12, (_loginHost.ClientSize.Height - _loginCard.Height) / 2);
    }

    /// <summary>
    /// Skipped while the overlay has no size, because centring would produce meaningless positions.
    /// Example: an overlay of 1920×1080 gives Left = (1920 − 640) / 2 = 640 and Top = (1080 − 310)
    /// / 2 = 385.
    /// </summary>
    private void CenterExitDialogPanel()
    {
        if (_exitOverlay.ClientSize.Width <= 0 || _exitOverlay.ClientSize.Height <= 0)
        {
            return;
        }

        _exitDialogPanel.Left = Math.Max(0, (_exitOverlay.ClientSize.Width - _exitDialogPanel.Width) / 2);
        _exitDialogPanel.Top = Math.Max(0, (_exitOverlay.ClientSize.Height - _exitDialogPanel.Height) / 2);
    }

    /// <summary>
    /// Keeps the hint 14 px from the top and right edges and above the WebView in z-order.
    /// </summary>
    private void PositionFloatingHint()
    {
        _floatingHintPanel.Left = ClientSize.Width - _floatingHintPanel.Width - 14;
        _floatingHintPanel.Top = 14;
        _floatingHintPanel.BringToFront();
    }

    /// <summary>
    /// The hint is only ever shown in fullscreen.
    /// </summary>
    private void ShowFloatingHint()
    {
        if (!_isTpvFullscreen)
        {
            return;
        }

        PositionFloatingHint();
        _floatingHintPanel.Visible = true;
        _floatingHintPanel.BringToFront();
    }

    /// <summary>
    /// Stop followed by Start restarts the 900 ms countdown, so repeated leaves push the hide
    /// further back.
    /// </summary>
    private void ScheduleHideFloatingHint()
    {
        if (!_isTpvFullscreen || _isExitMenuOpen)
        {
            return;
        }

        _floatingHintHideTimer.Stop();
        _floatingHintHideTimer.Start();
    }

    /// <summary>
    /// Shows the hint when the pointer is in a 220×90 px zone at the top-right or over the hint
    /// itself, and otherwise schedules its hide. Example: with a client width of 1920 the zone
    /// spans x 1700–1919 and y 0–89, so (1800, 40) shows the hint. Math.Max keeps the zone starting
    /// at 0 on windows narrower than 220 px.
    /// </summary>
    private void EvaluateFloatingHintFromPoint(Point pointInClient)
    {
        if (!_isTpvFullscreen || _isExitMenuOpen)
        {
            _floatingHintPanel.Visible = false;
            return;
        }

        var hotZone = new Rectangle(Math.Max(0, ClientSize.Width - 220), 0, 220, 90);
        if (hotZone.Contains(pointInClient) || _floatingHintPanel.Bounds.Contains(pointInClient))
        {
            _floatingHintHideTimer.Stop();
            ShowFloatingHint();
            return;
        }

        if (_floatingHintPanel.Visible)
        {
            ScheduleHideFloatingHint();
        }
    }

    /// <summary>
    /// Opens at most once at a time. The hint is hidden first. The dialog stays invisible while the
    /// overlay is shown and laid out, then appears already centred. PerformLayout gives the docked
    /// overlay its current size before CenterExitDialogPanel reads it.
    /// </summary>
    private void ShowExitOverlay()
    {
        if (_isExitMenuOpen)
        {
            return;
        }

        _isExitMenuOpen = true;
        _floatingHintHideTimer.Stop();
        _floatingHintPanel.Visible = false;

        SuspendLayout();
        try
        {
            _exitDialogPanel.Visible = false;
            _exitOverlay.Visible = true;
            _exitOverlay.BringToFront();
            _exitOverlay.PerformLayout();
            CenterExitDialogPanel();
            _exitDialogPanel.Visible = true;
            _exitDialogPanel.BringToFront();
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }
    }

    /// <summary>
    /// Can be called repeatedly; clearing the flag lets the next Escape or hint click open the menu
    /// again.
    /// </summary>
    private void HideExitOverlay()
    {
        _exitDialogPanel.Visible = false;
        _exitOverlay.Visible = false;
        _isExitMenuOpen = false;
    }

    private void MainForm_MouseMove(object? sender, MouseEventArgs e)
    {
        EvaluateFloatingHintFromPoint(e.Location);
    }

    /// <summary>
    /// Converts the WebView's mouse position to form client coordinates through screen space, so
    /// the same hot zone applies over the page.
    /// </summary>
    private void WebView_MouseMove(object? sender, MouseEventArgs e)
    {
        var point = PointToClient(_webView.PointToScreen(e.Location));
        EvaluateFloatingHintFromPoint(point);
    }

    /// <summary>
    /// Lists installed printers after the "no USB printer" entry and keeps the current selection;
    /// on the first call nothing is selected yet, so SelectPrinter picks the first entry.
    /// </summary>
    private void LoadInstalledPrinters()
    {
        var currentSelection = GetSelectedPrinter();

        _cmbPrinter.BeginUpdate();
        try
        {
            _cmbPrinter.Items.Clear();
            _cmbPrinter.Items.Add(NoUsbPrinterOption);

            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                _cmbPrinter.Items.Add(printer);
            }
        }
        finally
        {
            _cmbPrinter.EndUpdate();
        }

        SelectPrinter(currentSelection);
    }

    private static string GetWindowsDefaultPrinter()
    {
        try
        {
            return new PrinterSettings().PrinterName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// An empty or blank name selects the "no USB printer" entry at index 0. Otherwise the name is
    /// matched ignoring case; if no printer matches, the current selection is kept, or index 0 is
    /// used when there is none.
    /// </summary>
    private void SelectPrinter(string? printerName)
    {
        var preferred = (printerName ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(preferred))
        {
            if (_cmbPrinter.Items.Count > 0)
            {
                _cmbPrinter.SelectedIndex = 0;
            }

            return;
        }

        for (var i = 0; i < _cmbPrinter.Items.Count; i++)
        {
            if (string.Equals(_cmbPrinter.Items[i]?.ToString(), preferred, StringComparison.OrdinalIgnoreCase))
            {
                _cmbPrinter.SelectedIndex = i;
                return;
            }
        }

        if (_cmbPrinter.Items.Count > 0 && _cmbPrinter.SelectedIndex < 0)
        {
            _cmbPrinter.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Returns an empty string for the "no USB printer" entry and for no selection; otherwise the
    /// trimmed printer name.
    /// </summary>
    private string GetSelectedPrinter()
    {
        var selected = _cmbPrinter.SelectedItem?.ToString()?.Trim();
        if (string.Equals(selected, NoUsbPrinterOption, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return selected ?? string.Empty;
    }

    /// <summary>
    /// An empty string when no port or the blank entry is selected.
    /// </summary>
    private string GetSelectedScalePort()
    {
        return _cmbScalePort.SelectedItem?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Falls back to 8 when nothing parseable is selected.
    /// </summary>
    private int GetSelectedScaleDataBits()
    {
        return int.TryParse(_cmbScaleDataBits.SelectedItem?.ToString(), out var value) ? value : 8;
    }

    /// <summary>
    /// When the scale is enabled, the WebSocket server is started before the serial reader so the
    /// first reading already has a broadcaster. On failure both are stopped and the exception is
    /// rethrown, so OpenTpvAsync reports it and stays on the login screen. When the scale is
    /// disabled, both are stopped, which ends any scale started in an earlier session.
    /// </summary>
    private void ApplyPeripheralSettings(SavedLoginSettings settings)
    {
        if (settings.EnableScale)
        {
            try
            {
                DiagnosticLogService.Info("Peripherals", "Arranque báscula", new
                {
                    settings.ScalePortName,
                    settings.ScaleDataBits,
                    settings.ScaleUseTpv0TypeAProtocol
                });
                _scaleWebSocketServer.Start(8075);
                _scaleService.Start(new ScaleSettings
                {
                    Enabled = true,
                    PortName = settings.ScalePortName,
                    DataBits = settings.ScaleDataBits,
                    UseTpv0TypeAProtocol = settings.ScaleUseTpv0TypeAProtocol
                });
            }
            catch (Exception ex)
            {
                DiagnosticLogService.Error("Peripherals", "Error arrancando báscula", ex);
                _scaleService.Stop();
                _scaleWebSocketServer.Stop();
                throw;
            }
        }
        else
        {
            DiagnosticLogService.Info("Peripherals", "Báscula desactivada");
            _scaleService.Stop();
            _scaleWebSocketServer.Stop();
        }
    }

    private Task InitializeWebViewAsync()
    {
        // Caches the first call's task, so concurrent or repeated clicks share one initialization.
        // A faulted task is dropped, so the next call tries the initialization again.
        if (_initializeWebViewTask?.IsFaulted == true)
        {
            _initializeWebViewTask = null;
        }

        _initializeWebViewTask ??= InitializeWebViewCoreAsync();
        return _initializeWebViewTask;
    }

    /// <summary>
    /// Creates the WebView2 environment with a per-user data folder, switches off context menus,
    /// dev tools and the status bar, and hooks the message and navigation handlers. Then it
    /// registers the bridge script for every future document. OpenTpvAsync awaits this before its
    /// first Navigate, so the bridge is present on the first page.
    /// </summary>
    private async Task InitializeWebViewCoreAsync()
    {
        // Prevents a second environment setup and duplicate handler subscriptions once
        // initialization has succeeded.
        if (_webViewReady)
        {
            return;
        }

        var userDataFolder = GetWebViewUserDataFolder();
        DiagnosticLogService.Info("WebView", "Inicializando WebView2", new { UserDataFolder = userDataFolder });
        var env = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: userDataFolder,
            options: null);

        await _webView.EnsureCoreWebView2Async(env);

        _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
        _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

        // Messages from the top-level document and from frames go through the same origin check
        // before dispatch.
        _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
        _webView.CoreWebView2.FrameCreated += CoreWebView2_FrameCreated;
        _webView.NavigationCompleted += WebView_NavigationCompleted;

        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(TpvBridgeScripts.BuildInjectedBridgeScript());

        // Set last so that PostWebMessage and NavigationCompleted never act on a partly configured
        // control.
        _webViewReady = true;
        DiagnosticLogService.Info("WebView", "WebView2 inicializado y bridge inyectado");
    }

    /// <summary>
    /// Printers are listed before the saved one is selected, and ports before the saved port is
    /// chosen. A saved data-bits value of 0 or less becomes "8". A saved 9 finds no item; "8" is
    /// already selected, so it stays selected.
    /// </summary>
    private async Task LoadSavedSettingsAsync()
    {
        LoadInstalledPrinters();
        var settings = await _settingsStore.LoadAsync();
        _txtServer.Text = settings.ServerUrl;
        _txtUser.Text = settings.Username;
        _txtPassword.Text = settings.Password;
        SelectPrinter(settings.DefaultEscPosPrinter);
        // Setting Checked raises CheckedChanged only when the value changes, so the explicit
        // refresh at the end covers the unchanged case.
        _chkEnableScale.Checked = settings.EnableScale;
        LoadSerialPorts(settings.ScalePortName);
        SelectComboBoxValue(_cmbScaleDataBits, settings.ScaleDataBits > 0 ? settings.ScaleDataBits.ToString() : "8");
        _chkScaleTpv0TypeA.Checked = settings.ScaleUseTpv0TypeAProtocol;
        RefreshScaleControlsEnabled();
    }

    /// <summary>
    /// Disables the button against double submits and re-enables it only on error; after a
    /// successful open it stays disabled until ReturnToLogin. Order: initialize WebView, read and
    /// validate fields, save, start peripherals, arm auto-login, swap views, clear cookies, record
    /// the origin, navigate, go fullscreen.
    /// </summary>
    private async Task OpenTpvAsync()
    {
        SetLoginError(string.Empty);
        _btnOpen.Enabled = false;

        try
        {
            // A WebView2 failure surfaces here, before anything is saved or any peripheral is
            // started.
            await InitializeWebViewAsync();

            var settings = new SavedLoginSettings
            {
                ServerUrl = TpvWebContract.NormalizeServerUrl(_txtServer.Text),
                Username = _txtUser.Text.Trim(),
                Password = _txtPassword.Text,
                DefaultEscPosPrinter = GetSelectedPrinter(),
                EnableScale = _chkEnableScale.Checked,
                ScalePortName = GetSelectedScalePort(),
                ScaleDataBits = GetSelectedScaleDataBits(),
                ScaleUseTpv0TypeAProtocol = _chkScaleTpv0TypeA.Checked
            };

            // Only the server is required; if normalization yields a blank URL, the message
            // appears in the error label and nothing is saved.
            if (string.IsNullOrWhiteSpace(settings.ServerUrl))
            {
                throw new InvalidOperationException("Rellena al menos el servidor.");
            }

            // Records whether credentials are present, never their values.
            DiagnosticLogService.Info("App", "Acceder al TPV", new
            {
                settings.ServerUrl,
                HasUsername = !string.IsNullOrWhiteSpace(settings.Username),
                HasPassword = !string.IsNullOrWhiteSpace(settings.Password),
                settings.DefaultEscPosPrinter,
                Fullscreen = true,
                settings.EnableScale,
                settings.ScalePortName,
                settings.ScaleDataBits,
                settings.ScaleUseTpv0TypeAProtocol
            });
            // Saved before peripherals start, so the settings persist even when the scale fails to
            // open.
            await _settingsStore.SaveAsync(settings);
            ApplyPeripheralSettings(settings);

            // Auto-login needs both values; a username with an empty password leaves the page to
            // be filled in by hand.
            var autoLoginReady = !string.IsNullOrWhiteSpace(settings.Username) && !string.IsNullOrWhiteSpace(settings.Password);
            _pendingLoginSettings = autoLoginReady ? settings : null;
            _pendingAutoLogin = autoLoginReady;
            _pendingAutoSelectSingleTpv = autoLoginReady;

            _loginPanel.Visible = false;
            _webView.Visible = true;
            _webView.BringToFront();

            // Clears cookies so no earlier session carries into this navigation and the auto-login
            // starts from a fresh page.
            _webView.CoreWebView2.CookieManager.DeleteAllCookies();
            var indexUrl = TpvWebContract.BuildTpvIndexUrl(settings.ServerUrl);
            // The origin is recorded before Navigate, so the first messages from the new page
            // already pass IsFromTpvOrigin.
            _tpvOrigin = GetOrigin(indexUrl);
            DiagnosticLogService.Info("WebView", "Navegando al TPV", new { indexUrl });
            _webView.CoreWebView2.Navigate(indexUrl);
            EnterTpvFullscreen();
            // Posted with BeginInvoke so the toast appears after the fullscreen layout has been
            // applied.
            BeginInvoke(new Action(ShowFullscreenHint));
        }
        catch (Exception ex)
        {
            DiagnosticLogService.Error("App", "Error accediendo al TPV", ex);
            SetLoginError(ex.Message);
            _btnOpen.Enabled = true;
        }
    }

    /// <summary>
    /// Saves the current bounds, border, TopMost and window state for ExitTpvFullscreen. The state
    /// is set to Normal before the Bounds assignment so the screen bounds take effect rather than
    /// the maximized size. Screen bounds, not the working area, are used, so the taskbar is
    /// covered, and TopMost keeps the window above it.
    /// </summary>
    private void EnterTpvFullscreen()
    {
        if (_isTpvFullscreen)
        {
            return;
        }

        _restoreBoundsBeforeFullscreen = Bounds;
        _restoreBorderStyleBeforeFullscreen = FormBorderStyle;
        _restoreTopMostBeforeFullscreen = TopMost;
        _restoreWindowStateBeforeFullscreen = WindowState;

        // Avoid any intermediate repaint/layout pass while changing styles.
        SuspendLayout();
        try
        {
            // Set before the style changes so the resize they cause is not treated as a user
            // maximize by HandleRuntimeResize.
            _ignoreNextResizeToMaximized = true;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromHandle(Handle).Bounds;
            TopMost = true;
            ShowInTaskbar = true;
            PositionFloatingHint();
            // Set inside the suspended layout after every style change, so handlers that check the
            // flag see a finished fullscreen.
            _isTpvFullscreen = true;
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }
    }

    /// <summary>
    /// Restores the saved window. Empty saved bounds fall back to a centred 680×800 client size. If
    /// the window was maximized before fullscreen, for example when a maximize triggered it, it is
    /// maximized again, with the ignore flag set so HandleRuntimeResize does not bounce straight
    /// back into fullscreen.
    /// </summary>
    private void ExitTpvFullscreen()
    {
        if (!_isTpvFullscreen)
        {
            return;
        }

        HideExitOverlay();
        _floatingHintHideTimer.Stop();
        _floatingHintPanel.Visible = false;

        SuspendLayout();
        try
        {
            TopMost = _restoreTopMostBeforeFullscreen;
            FormBorderStyle = _restoreBorderStyleBeforeFullscreen;
            WindowState = FormWindowState.Normal;

            if (_restoreBoundsBeforeFullscreen.Width > 0 && _restoreBoundsBeforeFullscreen.Height > 0)
            {
                Bounds = _restoreBoundsBeforeFullscreen;
            }
            else
            {
                ClientSize = new Size(680, 800);
                CenterToScreen();
            }

            if (_restoreWindowStateBeforeFullscreen == FormWindowState.Maximized)
            {
                _ignoreNextResizeToMaximized = true;
                WindowState = FormWindowState.Maximized;
            }

            _isTpvFullscreen = false;
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }
    }

    /// <summary>
    /// Leaves fullscreen, cancels any pending auto-login so a later navigation does not run it,
    /// stops both scale services and shows the login card again. The WebView keeps its initialized
    /// state, so the next OpenTpvAsync reuses it.
    /// </summary>
    private void ReturnToLogin()
    {
        HideExitOverlay();
        ExitTpvFullscreen();

        _pendingAutoLogin = false;
        _pendingAutoSelectSingleTpv = false;
        _pendingLoginSettings = null;
        _scaleService.Stop();
        _scaleWebSocketServer.Stop();

        _webView.Visible = false;
        _loginPanel.Visible = true;
        _loginPanel.BringToFront();

        _btnOpen.Enabled = true;
        SetLoginError(string.Empty);
        CenterLoginCard();

        Activate();
    }

    /// <summary>
    /// Only acts in fullscreen; suppressing the key press keeps Escape from reaching the focused
    /// control.
    /// </summary>
    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (!_isTpvFullscreen)
        {
            return;
        }

        if (e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            TryOpenExitMenu();
        }
    }

    private void WebView_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
    {
        if (_isTpvFullscreen && e.KeyCode == Keys.Escape)
        {
            TryOpenExitMenu();
        }
    }

    /// <summary>
    /// The single entry point from Escape, hint clicks and page messages. It opens only in
    /// fullscreen with the menu closed, and ignores calls within 350 ms of the last accepted one.
    /// Example: an open at t = 0, Continue at 200 ms and Escape at 300 ms are ignored because 300
    /// &lt; 350; Escape at 400 ms opens it.
    /// </summary>
    private void TryOpenExitMenu()
    {
        if (!_isTpvFullscreen || _isExitMenuOpen)
        {
            return;
        }

        var now = DateTime.UtcNow;
        if ((now - _lastEscapeHandledUtc).TotalMilliseconds < 350)
        {
            return;
        }

        _lastEscapeHandledUtc = now;
        ShowExitOverlay();
    }

    /// <summary>
    /// Shows a separate borderless topmost form centred horizontally 30 px below the top of the
    /// working area; with a working width of 1920 its Left is (1920 − 430) / 2 = 745. The first
    /// timer closes it after 2.2 s. Closing a modeless form disposes it, so the 2.3 s timer only
    /// closes it if it is not already disposed.
    /// </summary>
    private void ShowFullscreenHint()
    {
        var hint = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = true,
            BackColor = Color.FromArgb(21, 32, 43),
            Opacity = 0.95,
            Size = new Size(430, 86)
        };

        var screen = Screen.FromHandle(Handle).WorkingArea;
        hint.Location = new Point(screen.Left + (screen.Width - hint.Width) / 2, screen.Top + 30);

        var title = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Text = "Modo pantalla completa activado",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleCenter
        };

        var subtitle = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Pulsa ESC o acerca el ratón arriba a la derecha",
            ForeColor = Color.FromArgb(214, 234, 248),
            Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.TopCenter
        };

        // The Fill subtitle is added before the Top title, so the title is docked first and the
        // subtitle takes the space below it.
        hint.Controls.Add(subtitle);
        hint.Controls.Add(title);

        var timer = new System.Windows.Forms.Timer { Interval = 2200 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            hint.Close();
        };
        timer.Start();

        hint.Show();
        hint.BringToFront();

        var closeTimer = new System.Windows.Forms.Timer { Interval = 2300 };
        closeTimer.Tick += (_, _) =>
        {
            closeTimer.Stop();
            if (!hint.IsDisposed)
            {
                hint.Close();
            }
        };
        closeTimer.Start();
    }

    /// <summary>
    /// Each new iframe gets its own message subscription, which leads to the same origin check as
    /// top-level messages.
    /// </summary>
    private void CoreWebView2_FrameCreated(object? sender, CoreWebView2FrameCreatedEventArgs e)
    {
        DiagnosticLogService.Info("WebView", "Frame creado; se registra WebMessageReceived");
        e.Frame.WebMessageReceived += CoreWebView2_FrameWebMessageReceived;
    }

    /// <summary>
    /// The returned task is not awaited; the per-type handlers catch their own exceptions and
    /// report them to the page.
    /// </summary>
    private void CoreWebView2_FrameWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsFromTpvOrigin(e.Source))
        {
            DiagnosticLogService.Warn("Bridge", "Mensaje ignorado de origen no TPV", new { e.Source });
            return;
        }

        _ = HandleWebMessageAsync(e.WebMessageAsJson);
    }

    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsFromTpvOrigin(e.Source))
        {
            DiagnosticLogService.Warn("Bridge", "Mensaje ignorado de origen no TPV", new { e.Source });
            return;
        }

        _ = HandleWebMessageAsync(e.WebMessageAsJson);
    }

    private bool IsFromTpvOrigin(string? source)
    {
        var expected = _tpvOrigin;
        return !string.IsNullOrEmpty(expected)
            && string.Equals(GetOrigin(source), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GetLeftPart(Authority) keeps the scheme, host and any non-default port and drops the path;
    /// relative or unparseable URLs yield null, and a null origin never matches.
    /// </summary>
    private static string? GetOrigin(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : null;
    }

    /// <summary>
    /// Reads only the "type" field first. Malformed JSON, or a type that is not a string (GetString
    /// throws), drops the message silently. Unknown types are logged and ignored. The escape type
    /// is posted with BeginInvoke so the menu opens after the message has been handled.
    /// </summary>
    private async Task HandleWebMessageAsync(string rawJson)
    {
        string type;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            type = doc.RootElement.TryGetProperty("type", out var typeProp)
                ? (typeProp.GetString() ?? string.Empty)
                : string.Empty;
        }
        catch
        {
            return;
        }

        DiagnosticLogService.Info("Bridge", "Mensaje recibido", new { type });

        if (type == "brimedor.debug.log")
        {
            HandleDebugLogMessage(rawJson);
            return;
        }

        if (type == "brimedor.host.escape")
        {
            BeginInvoke(new Action(TryOpenExitMenu));
            return;
        }

        if (type == "brimedor.epos.print")
        {
            await HandleEposPrintMessageAsync(rawJson);
            return;
        }

        if (type == "brimedor.cashdrawer.open")
        {
            await HandleCashDrawerOpenMessageAsync(rawJson);
        }
    }

    /// <summary>
    /// A missing payload yields a default JsonElement of kind Undefined, so level falls back to
    /// info, area to "JS" and message to empty. Example: a payload with level "WARN" and area
    /// "cart" is logged as a warning under "JS:cart". The data field is kept as raw JSON text.
    /// </summary>
    private static void HandleDebugLogMessage(string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var payload = doc.RootElement.TryGetProperty("payload", out var payloadProp)
                ? payloadProp
                : default;

            var level = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("level", out var levelProp)
                ? levelProp.GetString() ?? "info"
                : "info";
            var area = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("area", out var areaProp)
                ? areaProp.GetString() ?? "JS"
                : "JS";
            var message = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("message", out var messageProp)
                ? messageProp.GetString() ?? string.Empty
                : string.Empty;
            var data = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("data", out var dataProp)
                ? dataProp.GetRawText()
                : string.Empty;

            if (string.Equals(level, "error", StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLogService.Error($"JS:{area}", message, null, new { data });
                return;
            }

            if (string.Equals(level, "warn", StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLogService.Warn($"JS:{area}", message, new { data });
                return;
            }

            DiagnosticLogService.Info($"JS:{area}", message, new { data });
        }
        catch (Exception ex)
        {
            DiagnosticLogService.Error("Bridge", "No se pudo procesar log JS", ex, new { rawJson });
        }
    }

    /// <summary>
    /// Deserializes the envelope, then its payload as a print request; a missing or mismatched
    /// payload ends in the catch block. On either path a print result goes back to the page. The
    /// error reply re-reads requestId from the raw JSON, so the page can match it even when the
    /// envelope failed to deserialize. The printer is read from the hidden combo, which keeps its
    /// login-time selection.
    /// </summary>
    private async Task HandleEposPrintMessageAsync(string rawJson)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<BridgeEnvelope>(rawJson);
            var request = envelope is null
                ? null
                : JsonSerializer.Deserialize<EposPrintRequest>(envelope.payload);

            if (envelope is null || request is null)
            {
                throw new InvalidOperationException("Mensaje de impresión inválido.");
            }

            DiagnosticLogService.Info("EPOS", "Solicitud impresión recibida", new
            {
                envelope.requestId,
                request.address,
                requestLength = request.request?.Length ?? 0,
                request.printJobId,
                request.timeout,
                selectedPrinter = GetSelectedPrinter()
            });

            var result = await _eposPrintService.SendAsync(request, GetSelectedPrinter());
            DiagnosticLogService.Info("EPOS", "Solicitud impresión OK", result);

            PostWebMessage(new
            {
                type = "brimedor.epos.result",
                requestId = envelope.requestId,
                ok = true,
                printJobId = request.printJobId,
                success = result.success,
                code = result.code,
                status = result.status,
                responseText = result.raw,
                selectedPrinter = GetSelectedPrinter(),
                payload = result
            });
        }
        catch (Exception ex)
        {
            DiagnosticLogService.Error("EPOS", "Solicitud impresión ERROR", ex);
            PostWebMessage(new
            {
                type = "brimedor.epos.result",
                requestId = TryGetRequestId(rawJson),
                ok = false,
                error = ex.Message,
                details = ex.ToString(),
                selectedPrinter = GetSelectedPrinter()
            });
        }
    }

    private async Task HandleCashDrawerOpenMessageAsync(string rawJson)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<BridgeEnvelope>(rawJson);
            if (envelope is null)
            {
                throw new InvalidOperationException("Mensaje de cajón inválido.");
            }

            // A missing or null payload becomes a default request, and a missing address becomes
            // an empty string passed to OpenAsync.
            var request = envelope.payload.ValueKind == JsonValueKind.Undefined || envelope.payload.ValueKind == JsonValueKind.Null
                ? new CashDrawerOpenRequest()
                : JsonSerializer.Deserialize<CashDrawerOpenRequest>(envelope.payload) ?? new CashDrawerOpenRequest();

            var address = request.address ?? string.Empty;
            DiagnosticLogService.Info("CashDrawer", "Solicitud desde TPV recibida", new
            {
                envelope.requestId,
                requestAddress = request.address,
                address,
                selectedPrinter = GetSelectedPrinter(),
                explicitAddress = true
            });

            var result = await _cashDrawerService.OpenAsync(address, GetSelectedPrinter());
            DiagnosticLogService.Info("CashDrawer", "Solicitud desde TPV OK", result);

            // Drawer replies use a different result type from print replies; failures also carry
            // status 0.
            PostWebMessage(new
            {
                type = "brimedor.native.result",
                requestId = envelope.requestId,
                ok = true,
                payload = result
            });
        }
        catch (Exception ex)
        {
            DiagnosticLogService.Error("CashDrawer", "Solicitud desde TPV ERROR", ex, new { rawJson });
            PostWebMessage(new
            {
                type = "brimedor.native.result",
                requestId = TryGetRequestId(rawJson),
                ok = false,
                error = ex.Message,
                details = ex.ToString(),
                status = 0
            });
        }
    }

    /// <summary>
    /// Replies are dropped while the WebView is not ready. Default serializer options keep the
    /// anonymous property names as written, which is the shape the page reads.
    /// </summary>
    private void PostWebMessage(object payload)
    {
        if (!_webViewReady || _webView.CoreWebView2 is null)
        {
            return;
        }

        var json = JsonSerializer.Serialize(payload);
        DiagnosticLogService.Info("Bridge", "Respuesta enviada a WebView", new { Length = json.Length });
        _webView.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Runs the two-phase auto-login. The first completed navigation to an index URL with a pending
    /// login runs the login script and arms auto-select; the next one runs the auto-select script
    /// once. Each flag is cleared before its script is awaited, so a navigation that completes
    /// during the await cannot run the same script again. Navigations to non-index URLs leave the
    /// flags waiting.
    /// </summary>
    private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!_webViewReady || _webView.Source is null)
        {
            return;
        }

        var currentUrl = _webView.Source.ToString();
        DiagnosticLogService.Info("WebView", "NavigationCompleted", new
        {
            currentUrl,
            e.IsSuccess,
            e.WebErrorStatus
        });

        if (string.IsNullOrWhiteSpace(currentUrl))
        {
            return;
        }

        if (_pendingAutoLogin && _pendingLoginSettings is not null && TpvWebContract.IsTpvIndexUrl(currentUrl))
        {
            _pendingAutoLogin = false;
            _pendingAutoSelectSingleTpv = true;

            DiagnosticLogService.Info("WebView", "Ejecutando auto-login");
            var script = TpvBridgeScripts.BuildAutoLoginScript(_pendingLoginSettings);
            await _webView.CoreWebView2.ExecuteScriptAsync(script);
            return;
        }

        if (_pendingAutoSelectSingleTpv && TpvWebContract.IsTpvIndexUrl(currentUrl))
        {
            _pendingAutoSelectSingleTpv = false;
            DiagnosticLogService.Info("WebView", "Ejecutando auto-selección TPV único");
            await _webView.CoreWebView2.ExecuteScriptAsync(TpvBridgeScripts.BuildAutoSelectSingleTpvScript());
        }
    }

    /// <summary>
    /// An empty string clears the error label.
    /// </summary>
    private void SetLoginError(string text)
    {
        _lblError.ForeColor = Color.Firebrick;
        _lblError.Text = text ?? string.Empty;
    }

    /// <summary>
    /// Returns an empty string when the JSON is malformed, requestId is missing, or requestId is
    /// not a string (GetString throws and the catch handles it).
    /// </summary>
    private static string TryGetRequestId(string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            return doc.RootElement.TryGetProperty("requestId", out var requestIdProp)
                ? (requestIdProp.GetString() ?? string.Empty)
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// One WebView2 profile folder per Windows user under local application data; CreateDirectory
    /// does nothing when the folder already exists.
    /// </summary>
    private static string GetWebViewUserDataFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRIMEDOR TPV Online",
            "WebView2");

        Directory.CreateDirectory(folder);
        return folder;
    }
}
