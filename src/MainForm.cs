/*
 * Windows Forms front end for resetting parts of the Windows print subsystem. Each action button
 * shows a Yes/No warning, then runs a fixed sequence of steps through the helper classes: spooler
 * stop/start, registry edits, file deletions, PowerShell scripts or external tools. Most actions
 * then reload the diagnostic tabs. RefreshDiagnosticsAsync fills an overview text and seven
 * read-only grids from the spooler status, the spool folder, registry counts, PowerShell JSON
 * output and pnputil results. All output goes to one log box through a Logger wrapping AppendLog.
 * A volatile closing flag and one CancellationTokenSource let every step stop with
 * OperationCanceledException once the window starts closing, and each async void handler swallows
 * that exception.
 */
using DruckerResetAssistent.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DruckerResetAssistent
{
    /// <summary>
    /// Controls come from InitializeComponent. The constructor then adds the grid policy and the
    /// lifecycle handlers, so all controls exist before any handler can run.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Created in the constructor after InitializeComponent, because its sink AppendLog writes
        /// to txtLog. It is passed to every helper call, so helper messages land in the same log
        /// box as the form's own.
        /// </summary>
        private readonly Logger _log;
        /// <summary>
        /// One source for the whole form lifetime. It is cancelled on FormClosing and FormClosed
        /// and disposed in FormClosed. Code reaches it only through Token and ThrowIfClosing.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Set only when ApplyInitialSplitLayout gets through without an exception. Until then
        /// every Resize reruns the three layout steps; afterwards Resize leaves the splitters where
        /// they are.
        /// </summary>
        private bool _splitterInitialized;

        // UNTERDRÜCKT ObjectDisposedException bei geschlossener/disposer Form
        private volatile bool _isClosingOrDisposed;

        /// <summary>
        /// InitializeComponent never assigns this field, so Dispose finds it null unless something
        /// else sets it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Despite its name it uses Orientation.Horizontal: the action and inventory area sits
        /// above the log. SafeSetSplitterDistance therefore measures it by height.
        /// </summary>
        private SplitContainer splitVertical;
        /// <summary>
        /// Default vertical orientation: the action column is on the left and the tabs are on the
        /// right. Its splitter distance is measured in width.
        /// </summary>
        private SplitContainer splitMain;
        /// <summary>
        /// Six absolute-height rows, one per group box. ApplyDpiAwareRowHeights rewrites these
        /// heights by index, so the row order must match its desired array.
        /// </summary>
        private TableLayoutPanel leftMain;
        private GroupBox grpHeader;
        private TableLayoutPanel tlpHeader;
        private Label lblTitle;
        private Button btnRefresh;
        private GroupBox grpOptions;
        /// <summary>
        /// Read through KeepDefaults. It starts checked and chooses both the confirmation text and
        /// which printer-removal script runs.
        /// </summary>
        private CheckBox chkKeepWindowsDefaults;
        /// <summary>
        /// Read through Force. It is used only when deleting driver packages with pnputil.
        /// </summary>
        private CheckBox chkForce;
        private GroupBox grpServiceQueue;
        private TableLayoutPanel tlpServiceQueue;
        private Button btnStopSpooler;
        private Button btnClearQueue;
        private Button btnStartSpooler;
        private GroupBox grpCleanupObjects;
        private TableLayoutPanel tlpCleanupObjects;
        private Button btnRemovePrinters;
        private Button btnRemoveDrivers;
        private Button btnRemovePorts;
        private GroupBox grpSystemComponents;
        private TableLayoutPanel tlpSystemComponents;
        private Button btnCleanMonitorsProcessorsProviders;
        private Button btnQueuesSetDefaults;
        private GroupBox grpRepairNetwork;
        private TableLayoutPanel tlpRepairNetwork;
        private Button btnRepairSpoolerService;
        private Button btnRepairSpoolerPermissions;
        private Button btnResetUserCaches;
        private Button btnResetWinsock;
        private GroupBox grpLog;
        /// <summary>
        /// Written only by AppendLog, and only on the UI thread.
        /// </summary>
        private TextBox txtLog;
        private TabControl tabs;
        private TabPage tabOverview;
        /// <summary>
        /// Its text is replaced on every diagnostic refresh, not appended to, apart from the
        /// stopped-spooler note.
        /// </summary>
        private TextBox txtOverview;
        private TabPage tabPrinters;
        /// <summary>
        /// Each grid's DataSource is replaced wholesale by RefreshDiagnosticsAsync.
        /// ApplyReadOnlyGridPolicy makes every grid view-only.
        /// </summary>
        private DataGridView gridPrinters;
        private TabPage tabDrivers;
        private DataGridView gridDrivers;
        private TabPage tabPackages;
        private DataGridView gridPackages;
        private TabPage tabPorts;
        private DataGridView gridPorts;
        private TabPage tabMonitors;
        private DataGridView gridMonitors;
        private TabPage tabProcessors;
        private DataGridView gridProcessors;
        private TabPage tabProviders;
        private DataGridView gridProviders;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusCopyright;
        private ToolStripStatusLabel statusSpacer;
        /// <summary>
        /// Its click handler hands a fixed address to the shell.
        /// </summary>
        private ToolStripStatusLabel statusLink;

        public MainForm()
        {
            // Must run first: the grids and txtLog are created here, and both the grid policy and
            // the Logger sink use them.
            InitializeComponent();
            _log = new Logger(AppendLog);

            // Applied after the designer code, so these settings override any grid settings made
            // in InitializeComponent.
            ApplyReadOnlyGridPolicy(gridPrinters);
            ApplyReadOnlyGridPolicy(gridDrivers);
            ApplyReadOnlyGridPolicy(gridPackages);
            ApplyReadOnlyGridPolicy(gridPorts);
            ApplyReadOnlyGridPolicy(gridMonitors);
            ApplyReadOnlyGridPolicy(gridProcessors);
            ApplyReadOnlyGridPolicy(gridProviders);

            // Load only logs messages. Shown performs the first layout and diagnostic load. Resize
            // repeats the layout until the splitters have been placed.
            this.Load += MainForm_Load;
            this.Shown += MainForm_ShownAsync;
            this.Resize += MainForm_Resize;

            // Abschaltlogik
            this.FormClosing += MainForm_FormClosing;
            // All three lifecycle hooks set the closing flag. FormClosing comes first, then
            // FormClosed, with Disposed last from Dispose.
            this.FormClosed += MainForm_FormClosed;
            this.Disposed += MainForm_Disposed;
        }

        /// <summary>
        /// Accepts null and does nothing for it. The grid becomes display-only with single full-row
        /// selection, and copying puts cell values on the clipboard without header text.
        /// </summary>
        private static void ApplyReadOnlyGridPolicy(DataGridView gv)
        {
            if (gv == null) return;
            gv.ReadOnly = true;
            gv.AllowUserToAddRows = false;
            gv.AllowUserToDeleteRows = false;
            gv.AllowUserToResizeRows = false;
            gv.EditMode = DataGridViewEditMode.EditProgrammatically;
            gv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gv.MultiSelect = false;
            gv.RowHeadersVisible = false;
            // AllCells sizes columns by measuring every row, including off-screen ones. Row
            // heights are measured only for displayed rows.
            gv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            gv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            gv.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
        }

        // ---------- UI-Layouting & Events ----------

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Only a warning: the actions remain enabled and fail one by one without elevation. An
            // unelevated token of an admin account is not in the Administrator role.
            if (!IsAdministrator())
            {
                AppendLog("Hinweis: Keine Administratorrechte. Viele Funktionen werden nicht funktionieren.");
            }
            AppendLog("Bereit. Links: Aktionen auswählen. Rechts: Diagnose / Inventar. Hier im Feld: Protokoll über die ausgeführten Aktionen.");
        }

        /// <summary>
        /// Runs once the window is first shown, when real screen and window sizes are available.
        /// Layout comes before loading so the splitter math uses the final size. The catch is
        /// needed for the ThrowIfClosing at the top of RefreshDiagnosticsAsync, which sits outside
        /// that method's own try.
        /// </summary>
        private async void MainForm_ShownAsync(object? sender, EventArgs e)
        {
            try
            {
                FitToScreenWorkingArea();      // 1) Fenstergröße an Monitor anpassen
                ApplyInitialSplitLayout();     // 2) SplitContainer-Abstände im Layout setzen
                ApplyDpiAwareRowHeights();     // 3) Zeilenhöhen im linken Panel setzen
                await RefreshDiagnosticsAsync(Token); // 4) Diagnosedaten laden
            }
            catch (OperationCanceledException) { /* beim Schließen abgebrochen */ }
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Resize can still fire while the form is tearing down; the layout methods repeat this
            // check themselves.
            if (_isClosingOrDisposed) return; // während Close/Dispose nichts mehr tun
            // Resize can fire before Shown. This branch lets layout happen on the first usable
            // size and stops once the splitters have been placed.
            if (!_splitterInitialized)
            {
                FitToScreenWorkingArea();
                ApplyInitialSplitLayout();
                ApplyDpiAwareRowHeights();
            }
        }

        // Ruhigstellen & Cancel
        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // The flag comes first. From here on, Token returns an already cancelled token, and
            // AppendLog, Confirm and the layout methods return early.
            _isClosingOrDisposed = true;
            _cts.Cancel(); // schickt Cancel an laufende async-Arbeiten
        }

        private void MainForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // Repeating the flag and Cancel is harmless, because cancelling an already cancelled
            // source has no further effect.
            _isClosingOrDisposed = true;
            _cts.Cancel();
            // The source is disposed only here; Token gives a cancelled token from the flag on,
            // because reading the disposed source's token would throw.
            _cts.Dispose();
        }

        private void MainForm_Disposed(object? sender, EventArgs e)
        {
            // Also covers a form that is disposed without passing through FormClosing, so logging
            // and layout stop in that case too.
            _isClosingOrDisposed = true;
        }

        // Vorteilhafte Splitter-Layout (zwei Spalten / zwei Zeilen) ohne SplitterMoved-Feedback
        private void ApplyInitialSplitLayout()
        {
            // Example with the designer sizes: splitMain width 1300 gives max(360, 650) = 650,
            // inside [360, 940]. splitVertical height 838 gives max(360, 638) = 638, inside [360,
            // 658], so about 200 px are left for the log. Any exception lands in the catch with
            // _splitterInitialized still false, so the next Resize tries again.
            if (_isClosingOrDisposed) return;
            try
            {
                // Setting minimum sizes can throw when the container is too small to hold both
                // panels. That is one reason the whole block is wrapped in a catch.
                splitMain.Panel1MinSize = 360;
                splitMain.Panel2MinSize = 360;
                splitVertical.Panel1MinSize = 360;
                splitVertical.Panel2MinSize = 180;

                // Aim for half the width, but never less than the left panel minimum.
                SafeSetSplitterDistance(splitMain, Math.Max(splitMain.Panel1MinSize, splitMain.Width / 2));
                // Aim to leave 200 px for the log panel, clamped by SafeSetSplitterDistance
                // against the 180 px minimum of Panel2.
                SafeSetSplitterDistance(splitVertical, Math.Max(splitVertical.Panel1MinSize, splitVertical.Height - 200));

                // Reached only when none of the setters above threw.
                _splitterInitialized = true;
            }
            catch { /* ignore */ }
        }

        // Fenster an sichtbaren Bereich anpassen
        private void FitToScreenWorkingArea()
        {
            if (_isClosingOrDisposed) return;
            try
            {
                // WorkingArea excludes the taskbar, and it belongs to the monitor that holds most
                // of the window.
                var area = Screen.FromControl(this).WorkingArea;
                // The window only shrinks, never grows, and each dimension is handled on its own.
                // Example: a 1300 px wide window on a 1280 px working area becomes 1280 px wide.
                // The form's MinimumSize of 980x650 can still stop the shrink.
                int w = Math.Min(this.Width, area.Width);
                int h = Math.Min(this.Height, area.Height);
                // Size is assigned only when something actually changes, which avoids a needless
                // extra Resize event.
                if (w != this.Width || h != this.Height)
                    this.Size = new Size(w, h);
            }
            catch { }
        }

        // Zeilenhöhen im linken Panel DPI-aware setzen
        private void ApplyDpiAwareRowHeights()
        {
            if (_isClosingOrDisposed) return;
            try
            {
                // With AutoScaleMode.Dpi, CurrentAutoScaleDimensions is the current DPI, so 96 DPI
                // gives 1.0 and 144 DPI gives 1.5.
                float scale = this.CurrentAutoScaleDimensions.Width / 96f;
                // The same base heights the designer gives leftMain, one per row. They are
                // recomputed from these fixed values each time, so repeated calls never compound
                // the scaling.
                var desired = new[] { 88, 80, 100, 100, 90, 140 };

                // Bounded by the shorter of the row list and the array, so a row count that
                // differs from six cannot index out of range.
                for (int i = 0; i < leftMain.RowStyles.Count && i < desired.Length; i++)
                {
                    // Example at 1.5 scale: 88 becomes 132, 90 becomes 135 and 140 becomes 210.
                    int px = (int)Math.Round(desired[i] * scale);
                    leftMain.RowStyles[i].Height = px;
                }
            }
            catch { /* defensiv */ }
        }

        // Robuste Splitter-Setup-Hilfe
        private void SafeSetSplitterDistance(SplitContainer sc, int desired)
        {
            if (_isClosingOrDisposed) return;

            // A vertical splitter divides columns, so the distance is counted in width; a
            // horizontal one divides rows and uses height.
            if (sc.Orientation == Orientation.Vertical) // Spaltenteiler → Breite
            {
                int total = sc.Width;
                // A width of zero, for example while minimized, leaves the splitter unchanged.
                if (total <= 0) return;
                int min1 = sc.Panel1MinSize;
                // The upper bound never drops below the lower one. Example: width 600 with both
                // minimums at 360 gives max(360, 240) = 360, so the result is 360 whatever was
                // requested.
                int max1 = Math.Max(min1, total - sc.Panel2MinSize);
                // Clamps the request into [Panel1MinSize, total − Panel2MinSize]. The setter can
                // still throw when the panels do not fit, and the caller's catch handles that.
                sc.SplitterDistance = Math.Min(Math.Max(desired, min1), max1);
            }
            else // Zeilenteiler → Höhe
            {
                int total = sc.Height;
                // A height of zero leaves the splitter unchanged.
                if (total <= 0) return;
                int min1 = sc.Panel1MinSize;
                int max1 = Math.Max(min1, total - sc.Panel2MinSize);
                // Same clamp as the width branch, applied to height.
                sc.SplitterDistance = Math.Min(Math.Max(desired, min1), max1);
            }
        }

        private bool IsAdministrator()
        {
            // Checks the token of the running process, and disposes the identity after the check.
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // Thread-sicheres Log-Append – thread-sicher & unterdrückt ObjectDisposedException
        private void AppendLog(string line)
        {
            // Once closing starts, lines are dropped rather than written to controls that may be
            // gone.
            if (_isClosingOrDisposed) return;
            if (txtLog == null) return;

            try
            {
                // Lines logged before the text box has a window handle are dropped, because Invoke
                // and BeginInvoke need a handle.
                if (txtLog.IsDisposed || !txtLog.IsHandleCreated) return;

                if (txtLog.InvokeRequired)
                {
                    try
                    {
                        // Queues a call to this same method on the UI thread without waiting for
                        // it. The queued call repeats every check above, so lines queued just
                        // before closing are dropped.
                        txtLog.BeginInvoke(new Action<string>(AppendLog), line);
                    }
                    catch (ObjectDisposedException)
                    {
                        // nie werfen statt dessen: wenn disposing, nicht weiter marshaln
                    }
                    // The background caller returns here; the actual write happens later in the
                    // queued call.
                    return;
                }

                // Prefixes each line with local wall-clock time as HH:mm:ss.
                txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");
            }
            catch (ObjectDisposedException)
            {
                // ignorieren: Happens during shutdown
            }
            catch (InvalidOperationException)
            {
                // ignorieren: Handle im shutdown nicht verfügbar
            }
        }

        private void statusLink_Click(object sender, EventArgs e)
        {
            // UseShellExecute lets the shell choose the handler for the address. Any failure to
            // launch is swallowed.
            try { Process.Start(new ProcessStartInfo("https://www.fennelio.de") { UseShellExecute = true }); }
            catch { /* defensiv */ }
        }

        // ---------- Utilities ----------

        private static string PSUtf8(string body)
        {
            // Every PowerShell script in the form goes through this prefix. It turns off progress
            // output, enables the information stream, and sets both the pipeline and console
            // output encodings to UTF-8, so non-ASCII printer names reach the caller intact.
            return "$ProgressPreference='SilentlyContinue'; $InformationPreference='Continue'; $OutputEncoding = [Console]::OutputEncoding = [System.Text.UTF8Encoding]::new(); " + body;
        }

        private bool Confirm(string title, string text)
        {
            // Shows no dialog while closing and reports "No", so the calling handler returns
            // without acting.
            if (_isClosingOrDisposed) return false; // während Close: nichts mehr tun
            // The dialog is modal: the handler waits here and nothing runs until the user answers.
            return MessageBox.Show(text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }


        /// <summary>
        /// Read at call time, not cached. The printer-removal handler reads it twice: once for the
        /// dialog text and once to pick the script.
        /// </summary>
        private bool KeepDefaults => chkKeepWindowsDefaults.Checked;
        private bool Force => chkForce.Checked;
        /// <summary>
        /// Once the flag is set, this returns an already cancelled token instead of touching the
        /// source, which FormClosed disposes.
        /// </summary>
        private CancellationToken Token => _isClosingOrDisposed ? new CancellationToken(true) : _cts.Token;

        // Helper: werf OperationCanceledException, wenn geschlossen wird
        private void ThrowIfClosing()
        {
            // The flag is checked first so that a closing form never reaches the token of the
            // disposed source.
            if (_isClosingOrDisposed)
                throw new OperationCanceledException();
            Token.ThrowIfCancellationRequested();
        }

        // ---------- Button-Events ----------

        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            // Catches the OperationCanceledException that RefreshDiagnosticsAsync throws from its
            // very first line when the form is closing.
            try { await RefreshDiagnosticsAsync(Token); }
            catch (OperationCanceledException) { /* on exit */ }
        }

        private async void btnStopSpooler_Click(object sender, EventArgs e)
        {
            if (!Confirm("Spooler stoppen",
                "WAS PASSIERT (technisch):\r\n" +
                "• Der Windows-Druckerspoolerdienst „Spooler“ (Dienstname: Spooler) wird mittels `sc stop Spooler` angehalten. " +
                "Gesperrte Dateien/Handles im Spool-Baum werden dadurch freigegeben.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n" +
                "• Wenn Druckaufträge hängen bleiben oder sich nicht löschen lassen, Treiber/Ports/Monitore durch Sperren blockieren " +
                "oder die Spooler-Datenstruktur inkonsistent ist.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n" +
                "• Aktuelle Druckaufträge werden angehalten/abgebrochen; während des Stopps ist Drucken nicht möglich.\r\n" +
                "• Abhängige Tools/Diagnosen (Get-Printer/Port/Driver) funktionieren erst wieder nach Neustart des Spoolers.\r\n" +
                "\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // After the stop, the refresh shows the stopped-spooler view: the spooler-based
                // grids are emptied and only the registry lists stay filled.
                await ServiceHelper.StopAsync("Spooler", _log, false);
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnStartSpooler_Click(object sender, EventArgs e)
        {
            if (!Confirm("Spooler starten",
                "WAS PASSIERT:\r\n• Der Dienst „Spooler“ wird gestartet (`sc start Spooler`).\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Notwendig für Druckfunktionen und Diagnose-/Verwaltungscmdlets (Get-Printer/Port/Driver).\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• Keine besonderen. Starttyp/Abhängigkeiten werden nicht verändert.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // The refresh afterwards fills the printer, driver, package and port grids again
                // once the status reads Running.
                await ServiceHelper.StartAsync("Spooler", _log, false);
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnClearQueue_Click(object sender, EventArgs e)
        {
            if (!Confirm("Warteschlangen leeren",
                "WAS PASSIERT (technisch):\r\n" +
                "• Spooler-Stopp → Löschen sämtlicher *.SPL/*.SHD im Ordner `%windir%\\System32\\spool\\PRINTERS` → " +
                "Entfernen der Job-Schlüssel in HKLM → Spooler-Neustart.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Beseitigt festgefahrene/korrupten Jobs (z. B. „Wird gedruckt…“), die auch per GUI nicht löschbar sind.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• Alle offenen Druckaufträge gehen verloren und müssen neu gesendet werden.\r\n• Währenddessen kein Drucken möglich.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // Order matters: the spooler is stopped first so it releases the spool files. The
                // folder is emptied and the job keys removed, then the spooler starts again.
                await ServiceHelper.StopAsync("Spooler", _log, false);
                // Failures inside ClearSpoolFolderAsync are logged, not thrown, so the spooler
                // restart below is still reached.
                await ClearSpoolFolderAsync();
                RegistryHelper.DeleteJobKeys(_log, false);
                await ServiceHelper.StartAsync("Spooler", _log, false);
                _log.Info("Warteschlangen wurden bereinigt.");
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnRemovePrinters_Click(object sender, EventArgs e)
        {
            // Computed before the dialog so the warning matches the script chosen below for the
            // same checkbox state.
            var keep = KeepDefaults ? "Es bleiben nur Windows-Standarddrucker erhalten: Microsoft Print to PDF, Microsoft XPS Document Writer, Fax." : "Es werden auch Windows-Standarddrucker entfernt (komplette Leere).";
            if (!Confirm("Drucker entfernen",
                "WAS PASSIERT:\r\n" +
                "• Entfernt vorhandene Druckerwarteschlangen (Queues) über `Remove-Printer`. " + keep + "\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Bereinigt fehlerhafte/inkonsistente Queues (z. B. falsche Port-/Treiberverknüpfungen), die Neuinstallationen behindern.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• Getrennte Netzwerkverbindungen (\\\\Server\\Freigabe) müssen neu verbunden werden (ggf. Anmeldedaten erneut).\r\n" +
                "• In domänengemanagten Umgebungen werden Drucker ggf. per GPO/MDM beim nächsten Zyklus erneut bereitgestellt.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // Get-Printer and Remove-Printer need a running spooler.
                await EnsureSpoolerRunningAsync();

                // Each printer gets its own try, so one failure becomes a warning and the loop
                // goes on. ErrorAction Stop turns non-terminating errors into catchable ones.
                // PowerShell's -notcontains compares names without regard to case.
                string psDelete = KeepDefaults ? @"
$keep = @('Microsoft XPS Document Writer','Microsoft Print to PDF','Fax');
Get-Printer | Where-Object { $keep -notcontains $_.Name } | ForEach-Object {
  try { Remove-Printer -Name $_.Name -Confirm:$false -ErrorAction Stop; Write-Host ('Removed: ' + $_.Name) }
  catch { Write-Warning ('Fehler: ' + $_) }
}" : @"
Get-Printer | ForEach-Object {
  try { Remove-Printer -Name $_.Name -Confirm:$false -ErrorAction Stop; Write-Host ('Removed: ' + $_.Name) }
  catch { Write-Warning ('Fehler: ' + $_) }
}";

                await PowerShellHelper.RunAsync(PSUtf8(psDelete), _log, false);
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnRemoveDrivers_Click(object sender, EventArgs e)
        {
            if (!Confirm("Treiber & Treiberpakete entfernen",
                "WAS PASSIERT (technisch):\r\n" +
                "• Entfernt installierte Druckertreiber über `Remove-PrinterDriver`.\r\n" +
                "• Entfernt zugehörige INF-Treiberpakete mit `pnputil /delete-driver <oem*.inf>` (bei Bedarf `/force`) – nur Klasse „Printer“.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Behebt fehlerhafte/inkompatible Treiber und blockierte Neuinstallationen.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• In Benutzung befindliche Module können Löschungen verhindern → ggf. Neustart notwendig.\r\n" +
                "• Modelle, die dasselbe INF-Paket teilen, benötigen anschließend eine **Neuinstallation**.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // RemoveDriversAndPackagesAsync starts the spooler if needed, so no separate start
                // is done here.
                await RemoveDriversAndPackagesAsync();
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnRemovePorts_Click(object sender, EventArgs e)
        {
            if (!Confirm("Ungenutzte Ports entfernen",
                "WAS PASSIERT:\r\n" +
                "• Ermittelt Ports, die von keiner Queue referenziert werden, und entfernt nur diese.\r\n" +
                "• System-/Standardports (COM/LPT/USB/WSD/FILE:/XPSPort etc.) bleiben bestehen.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Beseitigt „Portleichen“, die falsche Zuordnungen/Fehler begünstigen.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• Spezielle manuell angelegte TCP/LPR-Ports könnten entfernt werden, wenn sie bewusst ungebunden waren.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();

                _log.Info("Starte Portbereinigung: Analyse der verwendeten und vorhandenen Ports …");
                // The summary of kept and removed ports is logged inside RemoveUnusedPortsAsync.
                await RemoveUnusedPortsAsync();
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnCleanMonitorsProcessorsProviders_Click(object sender, EventArgs e)
        {
            if (!Confirm("Monitore/Prozessoren/Provider bereinigen",
                "WAS PASSIERT (technisch):\r\n" +
                "• Entfernt **nicht standardmäßige** Druckmonitore, -prozessoren und -provider aus HKLM anhand Whitelists.\r\n" +
                "• Spooler wird dafür gestoppt und neu gestartet.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Entfernt fehlerhafte Drittanbieter-Erweiterungen, die Spooler-Abstürze/Hänger auslösen.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• Hersteller-Spezialfunktionen entfallen bis zur gezielten Neuinstallation.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();

                // The registry cleanup of monitors, processors and providers runs only while the
                // spooler is stopped, and the spooler is started again afterwards.
                await ServiceHelper.StopAsync("Spooler", _log, false);
                RegistryHelper.CleanNonDefaultMonitors(_log, false);
                RegistryHelper.CleanNonDefaultProcessors(_log, false);
                RegistryHelper.CleanNonDefaultProviders(_log, false);
                await ServiceHelper.StartAsync("Spooler", _log, false);

                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnQueuesSetDefaults_Click(object sender, EventArgs e)
        {
            if (!Confirm("Queues: Standard setzen",
                "WAS PASSIERT:\r\n• Setzt Printprozessor auf „winprint“ und – sofern verfügbar – RenderPrintJobsOnClient = false.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Umgeht instabile Drittanbieter-Prozessoren/Client-Renderpfade.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• Spezielle Treiberfeatures können deaktiviert werden.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();

                // Set-Printer needs a running spooler.
                await EnsureSpoolerRunningAsync();
                // The script first checks whether Set-Printer has a RenderPrintJobsOnClient
                // parameter on this system, and uses it only if present. Every printer is set to
                // the winprint processor. With the SilentlyContinue preferences, Set-Printer
                // failures produce no output.
                await PowerShellHelper.RunAsync(PSUtf8(@"
$ErrorActionPreference = 'SilentlyContinue';
$hasParam = (Get-Command Set-Printer -ErrorAction SilentlyContinue).Parameters.Keys -contains 'RenderPrintJobsOnClient';

Get-Printer | ForEach-Object {
  try {
    Set-Printer -Name $_.Name -PrintProcessor 'winprint' -ErrorAction SilentlyContinue
    if ($hasParam) {
      Set-Printer -Name $_.Name -RenderPrintJobsOnClient $false -ErrorAction SilentlyContinue
      Write-Host ('Standard angewendet: ' + $_.Name + ' (winprint, RenderPrintJobsOnClient=false)')
    }
    else {
      Write-Host ('Standard angewendet: ' + $_.Name + ' (winprint); RenderPrintJobsOnClient wird nicht unterstützt.')
    }
  }
  catch { Write-Warning $_ }
}"), _log, false);

                _log.Info("Warteschlangen auf Standard gesetzt.");
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnRepairSpoolerService_Click(object sender, EventArgs e)
        {
            if (!Confirm("Spooler-Dienst reparieren",
                "WAS PASSIERT (technisch):\r\n" +
                "• Starttyp Automatisch + DelayedAutoStart=1, Abhängigkeit RPCSS, Wiederherstellung 3× Neustart.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Stabilerer Systemstart, automatische Erholung bei Spooler-Crashes.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• GPO/MDM kann Einstellungen überschreiben.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // sc.exe requires the space after "start=".
                await ProcessHelper.RunAsync("sc.exe", @"config spooler start= auto", _log, false, true);
                // The delayed start flag is written straight into the service's registry key with
                // reg.exe; /f overwrites an existing value without asking.
                await ProcessHelper.RunAsync("reg.exe", @"add HKLM\SYSTEM\CurrentControlSet\Services\Spooler /v DelayedAutoStart /t REG_DWORD /d 1 /f", _log, false, true);
                // Replaces the service's dependency list with RPCSS alone.
                await ProcessHelper.RunAsync("sc.exe", @"config spooler depend= RPCSS", _log, false, true);
                // The failure count resets after 86400 s (one day). Each of the three failures is
                // followed by a restart after 60000 ms (60 s).
                await ProcessHelper.RunAsync("sc.exe", @"failure spooler reset= 86400 actions= restart/60000/restart/60000/restart/60000", _log, false, true);
                // No diagnostic refresh follows, so the overview keeps the older status until the
                // next refresh.
                await ServiceHelper.StartAsync("Spooler", _log, false);
                _log.Info("Spooler-Dienstkonfiguration repariert (Auto + DelayedAutoStart=1, RPCSS, Recovery).");
            }
            catch (OperationCanceledException) { }
        }

        private async void btnResetUserCaches_Click(object sender, EventArgs e)
        {
            if (!Confirm("Benutzer-Cache (HKCU) zurücksetzen",
                "WAS PASSIERT (technisch):\r\n" +
                "• Löscht per-User-Druckerschlüssel (Devices, PrinterPorts, Windows, DevModes2, Settings) aus HKCU.\r\n" +
                "• Spooler wird kurz gestoppt/gestartet.\r\n\r\n" +
                "WOBEI HILFT ES:\r\n• Behebt profilgebundene Fehler/DevMode-Korruption.\r\n\r\n" +
                "RISIKEN & HINWEISE:\r\n• Persönliche Druckeinstellungen gehen verloren (im aktuellen Benutzerprofil).\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // The spooler stays stopped while the per-user keys are deleted, then it is
                // started again.
                await ServiceHelper.StopAsync("Spooler", _log, false);
                try
                {
                    // All paths are relative to Registry.CurrentUser, which is the registry hive
                    // of the account the process runs under.
                    string[] paths = new[] {
                        @"Software\Microsoft\Windows NT\CurrentVersion\Devices",
                        @"Software\Microsoft\Windows NT\CurrentVersion\PrinterPorts",
                        @"Software\Microsoft\Windows NT\CurrentVersion\Windows",
                        @"Software\Microsoft\Windows NT\CurrentVersion\Printers\DevModes2",
                        @"Software\Microsoft\Windows NT\CurrentVersion\Printers\Settings"
                    };
                    foreach (var p in paths)
                    {
                        // throwOnMissingSubKey: false means an absent key counts as deleted and is
                        // still logged that way. Each key has its own try, so one failure does not
                        // skip the rest.
                        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(p, throwOnMissingSubKey: false); _log.Info("HKCU gelöscht: " + p); }
                        catch (Exception ex) { _log.Warn("HKCU nicht gelöscht (" + p + "): " + ex.Message); }
                    }
                }
                catch (Exception ex) { _log.Warn("Fehler beim Zurücksetzen der Benutzer-Caches: " + ex.Message); }
                await ServiceHelper.StartAsync("Spooler", _log, false);
                _log.Info("Benutzer-Drucker-Cache zurückgesetzt.");
                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void btnResetWinsock_Click(object sender, EventArgs e)
        {
            if (!Confirm("Netzwerk-Stack (Winsock/IP) zurücksetzen & Adapter auf DHCP umstellen",
            "WAS PASSIERT (technisch):\r\n" +
            "• `netsh winsock reset`, `netsh int ip reset`, Adapter auf DHCP (IP & DNS) und `ipconfig /renew`.\r\n\r\n" +
            "WOBEI HILFT ES:\r\n• Behebt Netzwerk-Fehlkonfigurationen/Winsock-Anomalien, die Drucken/Nameauflösung stören.\r\n\r\n" +
            "RISIKEN & HINWEISE:\r\n• Manuell gesetzte IP/DNS gehen verloren; für Geräte mit statischer IP ungeeignet; Neustart empfohlen.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                // Order: the Winsock and IP resets come first, then DHCP is switched on, and only
                // then are the leases renewed with ipconfig.
                ThrowIfClosing();
                await ProcessHelper.RunAsync("cmd.exe", "/c netsh winsock reset", _log, false, true);
                await ProcessHelper.RunAsync("cmd.exe", "/c netsh int ip reset", _log, false, true);

                // Only IPv4 interfaces that have an alias and a positive MTU are changed. Address
                // and DNS settings each have their own empty catch, so a failing adapter is
                // skipped silently.
                await PowerShellHelper.RunAsync(PSUtf8(@"
$ErrorActionPreference = 'SilentlyContinue';
$ifaces = Get-NetIPInterface -AddressFamily IPv4 | Where-Object { $_.InterfaceAlias -and $_.NlMtu -gt 0 };
foreach ($i in $ifaces) {
  try { Set-NetIPInterface -InterfaceIndex $i.InterfaceIndex -Dhcp Enabled -ErrorAction Stop } catch {}
  try { Set-DnsClientServerAddress -InterfaceIndex $i.InterfaceIndex -ResetServerAddresses -ErrorAction Stop } catch {}
}
Write-Host 'IPv4-Adapter auf DHCP (IP & DNS) umgestellt.';
"), _log, false);

                // No diagnostic refresh follows, because nothing print-related is shown for this
                // action.
                await ProcessHelper.RunAsync("cmd.exe", "/c ipconfig /renew", _log, false, true);
                _log.Info("Winsock/IP zurückgesetzt, Adapter auf DHCP gestellt und Leases erneuert (Neustart empfohlen).");
            }
            catch (OperationCanceledException) { }
        }

        private async void btnRepairSpoolerPermissions_Click(object sender, EventArgs e)
        {
            if (!Confirm("Spooler-Berechtigungen reparieren (gezielt, ohne System-Dateien)",
            "WAS PASSIERT:\r\n• Setzt NTFS-ACLs gezielt auf druckrelevanten Ordnern (PRINTERS, drivers\\x64\\3, drivers\\W32X86\\3, prtprocs, V4Dirs, SERVERS).\r\n" +
            "• Systembereiche (drivers\\color, tools, Inbox-V4) bleiben unangetastet.\r\n\r\n" +
            "WOBEI HILFT ES:\r\n• Behebt „Zugriff verweigert“-Fehler beim Spoolen/Treiberoperationen.\r\n\r\n" +
            "RISIKEN & HINWEISE:\r\n• Firmenspezifische Sonderrechte gehen in diesen Ordnern verloren; ggf. nachziehen.\r\n\r\nFORTFAHREN?"))
                return;

            try
            {
                ThrowIfClosing();
                // Paths are built from the Windows folder, so this works whatever drive Windows is
                // installed on.
                var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var spool = Path.Combine(windir, "System32", "spool");
                var printers = Path.Combine(spool, "PRINTERS");
                var drivers = Path.Combine(spool, "drivers");
                var driversX64_3 = Path.Combine(drivers, "x64", "3");
                var driversW32_3 = Path.Combine(drivers, "W32X86", "3");
                var prtprocs = Path.Combine(spool, "prtprocs");
                var servers = Path.Combine(spool, "SERVERS");
                var v4dirs = Path.Combine(spool, "V4Dirs");

                // The spooler is stopped so that open files in the spool tree do not block the
                // ownership and ACL changes.
                await ServiceHelper.StopAsync("Spooler", _log, false);

                try
                {
                    // Creating the folders first means the ACL reset below runs on all six,
                    // because ResetAclsAggressivelyAsync skips missing folders. CreateDirectory
                    // does nothing for a folder that already exists.
                    Directory.CreateDirectory(printers);
                    Directory.CreateDirectory(driversX64_3);
                    Directory.CreateDirectory(driversW32_3);
                    Directory.CreateDirectory(prtprocs);
                    Directory.CreateDirectory(servers);
                    Directory.CreateDirectory(v4dirs);
                }
                catch (Exception ex) { _log.Warn("Ordnererstellung: " + ex.Message); }

                // These six folders are reset recursively. The spool root gets only the
                // non-recursive reset below, so its other subfolders are left alone.
                await ResetAclsAggressivelyAsync(printers);
                await ResetAclsAggressivelyAsync(driversX64_3);
                await ResetAclsAggressivelyAsync(driversW32_3);
                await ResetAclsAggressivelyAsync(prtprocs);
                await ResetAclsAggressivelyAsync(servers);
                await ResetAclsAggressivelyAsync(v4dirs);

                // Without /T this applies only to the spool folder itself.
                await ProcessHelper.RunAsync("icacls", @"""" + spool + @""" /inheritance:e /reset", _log, false, true);
                // A * prefix makes icacls read a SID: S-1-5-18 is LocalSystem and S-1-5-32-544 is
                // Administrators. (OI)(CI)(F) grants full control that files and subfolders
                // inherit.
                await ProcessHelper.RunAsync("icacls", @"""" + spool + @""" /grant *S-1-5-18:(OI)(CI)(F) *S-1-5-32-544:(OI)(CI)(F)", _log, false, true);

                await ServiceHelper.StartAsync("Spooler", _log, false);
                _log.Info("Spooler-Berechtigungen gezielt zurückgesetzt.");

                await RefreshDiagnosticsAsync(Token);
            }
            catch (OperationCanceledException) { }
        }

        // ---------- Implementierung gemeinsamer Funktionen ----------

        private async Task ClearSpoolFolderAsync()
        {
            // Throws before anything is deleted if the form is closing.
            ThrowIfClosing();
            var spoolPrinters = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "spool", "PRINTERS");
            _log.Info("Spool-Ordner leeren: " + spoolPrinters);
            try
            {
                // A missing folder means there is nothing to delete.
                if (!Directory.Exists(spoolPrinters)) return;
                // Only top-level files are deleted; subfolders and their contents stay.
                foreach (var f in Directory.GetFiles(spoolPrinters))
                {
                    // Each file has its own try, so a locked file is logged and the rest are still
                    // deleted.
                    try { File.Delete(f); }
                    catch (Exception ex) { _log.Warn($"Datei konnte nicht gelöscht werden: {f} ({ex.Message})"); }
                }
            }
            catch (Exception ex) { _log.Warn("Spool-Bereinigung: " + ex.Message); }
        }

        private async Task EnsureSpoolerRunningAsync()
        {
            ThrowIfClosing();
            // Any status other than "Running" (case-insensitive), including null, triggers a
            // start.
            if (!string.Equals(ServiceHelper.GetServiceStatus("Spooler"), "Running", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Spooler ist nicht gestartet – wird gestartet, um die Aktion auszuführen.");
                await ServiceHelper.StartAsync("Spooler", _log, false);
            }
        }

        private async Task RemoveDriversAndPackagesAsync()
        {
            ThrowIfClosing();
            // Both PrintManagement cmdlets and the package listing below need the spooler.
            await EnsureSpoolerRunningAsync();

            _log.Info("Treiber entfernen (PrintManagement)...");
            // Drivers are removed one by one in name order. A driver still in use becomes a
            // warning and the loop moves on.
            var psRemoveDrivers = PSUtf8(@"
$drivers = Get-PrinterDriver | Sort-Object Name
foreach ($d in $drivers) {
  try { Remove-PrinterDriver -Name $d.Name -ErrorAction Stop; Write-Host ('Removed driver: ' + $d.Name) }
  catch { Write-Warning ('Treiber nicht entfernt: ' + $d.Name + ' -> ' + $_.Exception.Message) }
}");
            // Drivers are removed through PrintManagement before any package is deleted with
            // pnputil.
            await PowerShellHelper.RunAsync(psRemoveDrivers, _log, false);

            _log.Info("Treiberpakete ermitteln (pnputil)...");
            var pkgs = await PnpUtilHelper.EnumPrinterDriverPackagesAsync(_log);
            // An empty package list is logged, and the residual cleanup still runs.
            if (pkgs.Count == 0)
            {
                _log.Info("Keine druckerbezogenen Treiberpakete gefunden.");
            }
            else
            {
                _log.Info("Treiberpakete entfernen (pnputil)...");
                // Distinct, case-insensitive published names mean an INF listed more than once is
                // deleted only once.
                foreach (var inf in pkgs.Select(p => p.PublishedName).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Closing is checked between packages, so a close stops the loop after the
                    // current package.
                    ThrowIfClosing();
                    await PnpUtilHelper.DeleteDriverPackageAsync(inf, Force, _log);
                }
            }

            // The residual cleanup runs on a thread-pool thread, and AppendLog moves its log lines
            // back to the UI thread. The token only prevents the start if it is already cancelled;
            // it does not stop work already running.
            await Task.Run(() =>
            {
                RegistryHelper.TryCleanDriverFolderResiduals(_log);
            }, Token);
        }

        // Gezielte, saubere Portbereinigung
        private async Task RemoveUnusedPortsAsync()
        {
            ThrowIfClosing();
            await EnsureSpoolerRunningAsync();

            _log.Info("Ermittle verwendete Ports aus vorhandenen Queues …");
            var psAll = @"Get-Printer | Select-Object -ExpandProperty PortName | Sort-Object -Unique | ConvertTo-Json -Compress";
            // Collects the port names that at least one printer references, without duplicates.
            var jsonAll = await PowerShellHelper.RunAndCaptureAsync(PSUtf8(psAll), _log, false);
            ThrowIfClosing();
            var usedPorts = new HashSet<string>(PowerShellHelper.ParseStringArrayFromJson(jsonAll), StringComparer.OrdinalIgnoreCase);
            _log.Info("Gefundene verwendete Ports: " + (usedPorts.Count == 0 ? "keine" : string.Join(", ", usedPorts)));

            _log.Info("Lese alle konfigurierten Ports …");
            var psMap = PSUtf8(@"Get-PrinterPort | Select-Object Name,PrinterHostAddress,PortMonitor | ConvertTo-Json -Compress");
            var jsonPorts = await PowerShellHelper.RunAndCaptureAsync(psMap, _log, false);
            ThrowIfClosing();
            // The port table is read after the used set has been built. A port created between the
            // two queries would count as unused.
            var table = PowerShellHelper.JsonToDataTable(jsonPorts);
            if (table == null || table.Rows.Count == 0)
            {
                _log.Info("Es sind keine Druckerports konfiguriert (oder Abfrage lieferte keine Daten).");
                return;
            }

            // Schutzlisten: nur minimal, keine Rücksicht auf installierte Software
            string[] whitelist = new[] { "FILE:", "PORTPROMPT:", "SHRFAX:", "nul:", "XPSPort:" };
            // The whitelist holds exact names. The regex is anchored only at the start, so
            // "COM1:", "LPT3:", "USB001" and any name beginning with "WSD" match it, but "COM1"
            // without a colon does not.
            var rxSystem = new Regex(@"^(COM\d+:|LPT\d+:|USB\d+|WSD)", RegexOptions.IgnoreCase);

            int totalPorts = table.Rows.Count;
            int removed = 0, skippedUsed = 0, skippedWhitelisted = 0;
            var candidates = new List<string>();
            var skippedDetails = new List<string>();

            _log.Info($"Insgesamt konfigurierte Ports: {totalPorts}");

            foreach (DataRow r in table.Rows)
            {
                ThrowIfClosing();
                // Missing values arrive as DBNull, whose ToString is empty, so such rows fall into
                // the empty-name branch below.
                string name = (r["Name"]?.ToString() ?? "").Trim();
                string mon = (r["PortMonitor"]?.ToString() ?? "").Trim();
                string addr = (r["PrinterHostAddress"]?.ToString() ?? "").Trim();

                if (string.IsNullOrEmpty(name))
                {
                    skippedDetails.Add("Übersprungen: (leer/ungültig)");
                    continue;
                }

                bool isUsed = usedPorts.Contains(name);
                bool isSystem = whitelist.Contains(name, StringComparer.OrdinalIgnoreCase)
                                || rxSystem.IsMatch(name);

                if (isUsed)
                {
                    skippedUsed++;
                    skippedDetails.Add($"Behalten (wird verwendet): {name}  Monitor={mon} Host={addr}");
                    continue;
                }

                if (isSystem)
                {
                    skippedWhitelisted++;
                    skippedDetails.Add($"Behalten (Whitelist/Systemport): {name}  Monitor={mon} Host={addr}");
                    continue;
                }

                candidates.Add(name);
            }

            _log.Info("Kandidaten für Entfernung (ungenutzt & nicht-Whitelist): " + (candidates.Count == 0 ? "keine" : string.Join(", ", candidates)));

            foreach (var name in candidates)
            {
                ThrowIfClosing();
                // The name goes inside single-quoted PowerShell strings, where a quote is written
                // by doubling it: O'Brien becomes 'O''Brien'.
                var escapedName = name.Replace("'", "''");
                // Doubled braces in the interpolated string produce the literal braces of the
                // PowerShell try and catch blocks.
                var del = $"try {{ Remove-PrinterPort -Name '{escapedName}' -ErrorAction Stop; Write-Host ('Removed port: {escapedName}') }} catch {{ Write-Warning $_ }}";
                await PowerShellHelper.RunAsync(PSUtf8(del), _log, false);
                // Counts the candidates for which the removal script ran. A failure inside the
                // script shows only as a warning in the log.
                removed++;
            }

            if (skippedDetails.Count > 0)
            {
                _log.Info("Behaltene Ports (mit Grund):");
                foreach (var d in skippedDetails) _log.Info("  " + d);
            }

            _log.Info($"Portbereinigung abgeschlossen. Insgesamt: {totalPorts}, entfernt: {removed}, behalten wegen Nutzung: {skippedUsed}, behalten wegen Whitelist/System: {skippedWhitelisted}.");

            // All three counters stay zero only when every row had an empty name: an empty table
            // returns earlier, and every other row lands in one of the counters.
            if (removed == 0 && skippedUsed == 0 && skippedWhitelisted == 0)
                _log.Info("Hinweis: Es wurden keine relevanten Ports gefunden – entweder existieren keine Ports oder alle sind System-/Standardports.");
        }

        // ---------- Diagnosepanels ----------

        private async Task RefreshDiagnosticsAsync(CancellationToken token)
        {
            // This sits outside the try below, so a closing form throws to the caller instead of
            // being swallowed here.
            ThrowIfClosing();

            try
            {
                var spoolerStatus = ServiceHelper.GetServiceStatus("Spooler");
                var spoolFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "spool", "PRINTERS");
                // Counts only the top-level files in PRINTERS. A missing folder shows as 0.
                var spoolFiles = Directory.Exists(spoolFolder) ? Directory.GetFiles(spoolFolder).Length : 0;
                int jobKeys = RegistryHelper.CountJobKeys(_log);

                // The flag is checked before each UI write, because the form may have closed while
                // the data was being gathered.
                if (_isClosingOrDisposed) return;

                txtOverview.Text =
                    $"Spooler-Status: {spoolerStatus}{Environment.NewLine}" +
                    $"Spool-Ordner: {spoolFolder}{Environment.NewLine}" +
                    $"Spool-Dateien: {spoolFiles}{Environment.NewLine}" +
                    $"Registry-Jobschlüssel: {jobKeys}{Environment.NewLine}";

                // When the spooler is not running, the PowerShell-based grids are emptied instead
                // of queried. The method returns after showing the registry lists and a note.
                if (!string.Equals(spoolerStatus, "Running", StringComparison.OrdinalIgnoreCase))
                {
                    if (_isClosingOrDisposed) return;
                    gridPrinters.DataSource = null;
                    gridDrivers.DataSource = null;
                    gridPackages.DataSource = null;
                    gridPorts.DataSource = null;

                    // Registry-Inventar auch ohne Spooler anzeigen
                    gridMonitors.DataSource = RegistryHelper.ListMonitors();
                    gridProcessors.DataSource = RegistryHelper.ListProcessors();
                    gridProviders.DataSource = RegistryHelper.ListProviders();

                    txtOverview.AppendText("Hinweis: Spooler ist gestoppt – tabellarische Drucker-/Treiber-/Port-Diagnose ist deaktiviert.\r\n");
                    return;
                }

                var psPrinters = PSUtf8(@"Get-Printer | Select-Object Name,DriverName,PortName,Shared,WorkOffline | ConvertTo-Json -Compress");
                // The queries run one after another: printers, drivers, packages, ports. An
                // exception in any of them skips all later grids and goes to the warning below.
                var jsonPrinters = await PowerShellHelper.RunAndCaptureAsync(psPrinters, _log, false);
                // The token is checked after each await, so cancellation stops at the next step
                // without updating further grids.
                token.ThrowIfCancellationRequested();
                if (_isClosingOrDisposed) return;
                gridPrinters.DataSource = PowerShellHelper.JsonToDataTable(jsonPrinters);

                var psDrivers = PSUtf8(@"Get-PrinterDriver | Select-Object Name,Manufacturer,InfPath | ConvertTo-Json -Compress");
                var jsonDrivers = await PowerShellHelper.RunAndCaptureAsync(psDrivers, _log, false);
                token.ThrowIfCancellationRequested();
                if (_isClosingOrDisposed) return;
                gridDrivers.DataSource = PowerShellHelper.JsonToDataTable(jsonDrivers);

                // Treiberpakete: pnputil via Helper
                var pkgRows = await PnpUtilHelper.EnumPrinterDriverPackagesAsync(_log);
                token.ThrowIfCancellationRequested();
                if (_isClosingOrDisposed) return;
                gridPackages.DataSource = PnpUtilHelper.ToDataTable(pkgRows);

                var psPorts = PSUtf8(@"Get-PrinterPort | Select-Object Name,PrinterHostAddress,PortMonitor | ConvertTo-Json -Compress");
                var jsonPorts = await PowerShellHelper.RunAndCaptureAsync(psPorts, _log, false);
                token.ThrowIfCancellationRequested();
                if (_isClosingOrDisposed) return;
                gridPorts.DataSource = PowerShellHelper.JsonToDataTable(jsonPorts);

                // The registry lists do not depend on the spooler and are filled last.
                gridMonitors.DataSource = RegistryHelper.ListMonitors();
                gridProcessors.DataSource = RegistryHelper.ListProcessors();
                gridProviders.DataSource = RegistryHelper.ListProviders();
            }
            catch (OperationCanceledException)
            {
                // stiller Abbruch
            }
            catch (Exception ex)
            {
                // Any error other than cancellation becomes one log warning. The grids already
                // filled keep their new data.
                _log.Warn("Diagnosefehler: " + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // base.Dispose raises the Disposed event, which sets the closing flag.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout at 96 DPI with AutoScaleMode.Dpi. The leftMain row heights equal the
        /// base array in ApplyDpiAwareRowHeights. Button click handlers are wired here, while the
        /// form lifecycle events are wired in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            splitVertical = new SplitContainer();
            splitMain = new SplitContainer();
            leftMain = new TableLayoutPanel();
            grpHeader = new GroupBox();
            tlpHeader = new TableLayoutPanel();
            lblTitle = new Label();
            btnRefresh = new Button();
            grpOptions = new GroupBox();
            chkKeepWindowsDefaults = new CheckBox();
            chkForce = new CheckBox();
            grpServiceQueue = new GroupBox();
            tlpServiceQueue = new TableLayoutPanel();
            btnStopSpooler = new Button();
            btnClearQueue = new Button();
            btnStartSpooler = new Button();
            grpCleanupObjects = new GroupBox();
            tlpCleanupObjects = new TableLayoutPanel();
            btnRemovePrinters = new Button();
            btnRemoveDrivers = new Button();
            btnRemovePorts = new Button();
            grpSystemComponents = new GroupBox();
            tlpSystemComponents = new TableLayoutPanel();
            btnCleanMonitorsProcessorsProviders = new Button();
            btnQueuesSetDefaults = new Button();
            grpRepairNetwork = new GroupBox();
            tlpRepairNetwork = new TableLayoutPanel();
            btnRepairSpoolerService = new Button();
            btnRepairSpoolerPermissions = new Button();
            btnResetUserCaches = new Button();
            btnResetWinsock = new Button();
            tabs = new TabControl();
            tabOverview = new TabPage();
            txtOverview = new TextBox();
            tabPrinters = new TabPage();
            gridPrinters = new DataGridView();
            tabDrivers = new TabPage();
            gridDrivers = new DataGridView();
            tabPackages = new TabPage();
            gridPackages = new DataGridView();
            tabPorts = new TabPage();
            gridPorts = new DataGridView();
            tabMonitors = new TabPage();
            gridMonitors = new DataGridView();
            tabProcessors = new TabPage();
            gridProcessors = new DataGridView();
            tabProviders = new TabPage();
            gridProviders = new DataGridView();
            grpLog = new GroupBox();
            txtLog = new TextBox();
            statusStrip = new StatusStrip();
            statusCopyright = new ToolStripStatusLabel();
            statusSpacer = new ToolStripStatusLabel();
            statusLink = new ToolStripStatusLabel();
            ((System.ComponentModel.ISupportInitialize)splitVertical).BeginInit();
            splitVertical.Panel1.SuspendLayout();
            splitVertical.Panel2.SuspendLayout();
            splitVertical.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitMain).BeginInit();
            splitMain.Panel1.SuspendLayout();
            splitMain.Panel2.SuspendLayout();
            splitMain.SuspendLayout();
            leftMain.SuspendLayout();
            grpHeader.SuspendLayout();
            tlpHeader.SuspendLayout();
            grpOptions.SuspendLayout();
            grpServiceQueue.SuspendLayout();
            tlpServiceQueue.SuspendLayout();
            grpCleanupObjects.SuspendLayout();
            tlpCleanupObjects.SuspendLayout();
            grpSystemComponents.SuspendLayout();
            tlpSystemComponents.SuspendLayout();
            grpRepairNetwork.SuspendLayout();
            tlpRepairNetwork.SuspendLayout();
            tabs.SuspendLayout();
            tabOverview.SuspendLayout();
            tabPrinters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridPrinters).BeginInit();
            tabDrivers.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridDrivers).BeginInit();
            tabPackages.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridPackages).BeginInit();
            tabPorts.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridPorts).BeginInit();
            tabMonitors.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridMonitors).BeginInit();
            tabProcessors.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridProcessors).BeginInit();
            tabProviders.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridProviders).BeginInit();
            grpLog.SuspendLayout();
            statusStrip.SuspendLayout();
            SuspendLayout();
            // 
            // splitVertical
            // 
            splitVertical.Dock = DockStyle.Fill;
            splitVertical.Location = new Point(0, 0);
            splitVertical.Name = "splitVertical";
            splitVertical.Orientation = Orientation.Horizontal;
            // 
            // splitVertical.Panel1
            // 
            splitVertical.Panel1.Controls.Add(splitMain);
            // 
            // splitVertical.Panel2
            // 
            splitVertical.Panel2.Controls.Add(grpLog);
            splitVertical.Size = new Size(1300, 838);
            splitVertical.SplitterDistance = 419;
            splitVertical.SplitterWidth = 6;
            splitVertical.TabIndex = 0;
            // 
            // splitMain
            // 
            splitMain.Dock = DockStyle.Fill;
            splitMain.Location = new Point(0, 0);
            splitMain.Name = "splitMain";
            // 
            // splitMain.Panel1
            // 
            splitMain.Panel1.Controls.Add(leftMain);
            // 
            // splitMain.Panel2
            // 
            splitMain.Panel2.Controls.Add(tabs);
            splitMain.Size = new Size(1300, 419);
            splitMain.SplitterDistance = 433;
            splitMain.SplitterWidth = 6;
            splitMain.TabIndex = 0;
            // 
            // leftMain
            // 
            leftMain.ColumnCount = 1;
            leftMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            leftMain.Controls.Add(grpHeader, 0, 0);
            leftMain.Controls.Add(grpOptions, 0, 1);
            leftMain.Controls.Add(grpServiceQueue, 0, 2);
            leftMain.Controls.Add(grpCleanupObjects, 0, 3);
            leftMain.Controls.Add(grpSystemComponents, 0, 4);
            leftMain.Controls.Add(grpRepairNetwork, 0, 5);
            leftMain.Dock = DockStyle.Fill;
            leftMain.Location = new Point(0, 0);
            leftMain.Name = "leftMain";
            leftMain.RowCount = 6;
            leftMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
            leftMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
            leftMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
            leftMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
            leftMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            leftMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
            leftMain.Size = new Size(433, 419);
            leftMain.TabIndex = 0;
            // 
            // grpHeader
            // 
            grpHeader.Controls.Add(tlpHeader);
            grpHeader.Dock = DockStyle.Fill;
            grpHeader.Location = new Point(3, 3);
            grpHeader.Name = "grpHeader";
            grpHeader.Padding = new Padding(8, 10, 8, 10);
            grpHeader.Size = new Size(427, 82);
            grpHeader.TabIndex = 0;
            grpHeader.TabStop = false;
            // 
            // tlpHeader
            // 
            tlpHeader.ColumnCount = 2;
            tlpHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            tlpHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            tlpHeader.Controls.Add(lblTitle, 0, 0);
            tlpHeader.Controls.Add(btnRefresh, 1, 0);
            tlpHeader.Dock = DockStyle.Fill;
            tlpHeader.Location = new Point(8, 26);
            tlpHeader.Name = "tlpHeader";
            tlpHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tlpHeader.Size = new Size(411, 46);
            tlpHeader.TabIndex = 0;
            // 
            // lblTitle
            // 
            lblTitle.Anchor = AnchorStyles.Left;
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("Segoe UI", 13F);
            lblTitle.Location = new Point(3, 10);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(190, 25);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "Printer-Reset-Assistant";
            // 
            // btnRefresh
            // 
            btnRefresh.Dock = DockStyle.Right;
            btnRefresh.Location = new Point(252, 0);
            btnRefresh.Margin = new Padding(6, 0, 0, 0);
            btnRefresh.MaximumSize = new Size(10000, 34);
            btnRefresh.MinimumSize = new Size(220, 34);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(220, 34);
            btnRefresh.TabIndex = 1;
            btnRefresh.Text = "Diagnose aktualisieren";
            btnRefresh.Click += btnRefresh_Click;
            // 
            // grpOptions
            // 
            grpOptions.Controls.Add(chkKeepWindowsDefaults);
            grpOptions.Controls.Add(chkForce);
            grpOptions.Dock = DockStyle.Fill;
            grpOptions.Location = new Point(3, 91);
            grpOptions.Name = "grpOptions";
            grpOptions.Padding = new Padding(8);
            grpOptions.Size = new Size(427, 74);
            grpOptions.TabIndex = 1;
            grpOptions.TabStop = false;
            grpOptions.Text = "Optionen";
            // 
            // chkKeepWindowsDefaults
            // 
            chkKeepWindowsDefaults.AutoSize = true;
            chkKeepWindowsDefaults.Checked = true;
            chkKeepWindowsDefaults.CheckState = CheckState.Checked;
            chkKeepWindowsDefaults.Location = new Point(12, 28);
            chkKeepWindowsDefaults.Name = "chkKeepWindowsDefaults";
            chkKeepWindowsDefaults.Size = new Size(232, 19);
            chkKeepWindowsDefaults.TabIndex = 0;
            chkKeepWindowsDefaults.Text = "Windows-Standarddrucker beibehalten";
            // 
            // chkForce
            // 
            chkForce.AutoSize = true;
            chkForce.Location = new Point(12, 50);
            chkForce.Name = "chkForce";
            chkForce.Size = new Size(212, 19);
            chkForce.TabIndex = 1;
            chkForce.Text = "Erzwingen (Force) für Treiberpakete";
            // 
            // grpServiceQueue
            // 
            grpServiceQueue.Controls.Add(tlpServiceQueue);
            grpServiceQueue.Dock = DockStyle.Fill;
            grpServiceQueue.Location = new Point(3, 171);
            grpServiceQueue.Name = "grpServiceQueue";
            grpServiceQueue.Padding = new Padding(8);
            grpServiceQueue.Size = new Size(427, 94);
            grpServiceQueue.TabIndex = 2;
            grpServiceQueue.TabStop = false;
            grpServiceQueue.Text = "Dienst + Warteschlange";
            // 
            // tlpServiceQueue
            // 
            tlpServiceQueue.ColumnCount = 3;
            tlpServiceQueue.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
            tlpServiceQueue.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
            tlpServiceQueue.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
            tlpServiceQueue.Controls.Add(btnStopSpooler, 0, 0);
            tlpServiceQueue.Controls.Add(btnClearQueue, 1, 0);
            tlpServiceQueue.Controls.Add(btnStartSpooler, 2, 0);
            tlpServiceQueue.Dock = DockStyle.Fill;
            tlpServiceQueue.Location = new Point(8, 24);
            tlpServiceQueue.Name = "tlpServiceQueue";
            tlpServiceQueue.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tlpServiceQueue.Size = new Size(411, 62);
            tlpServiceQueue.TabIndex = 0;
            // 
            // btnStopSpooler
            // 
            btnStopSpooler.Dock = DockStyle.Fill;
            btnStopSpooler.Location = new Point(3, 3);
            btnStopSpooler.Name = "btnStopSpooler";
            btnStopSpooler.Size = new Size(129, 56);
            btnStopSpooler.TabIndex = 0;
            btnStopSpooler.Text = "Spooler stoppen";
            btnStopSpooler.Click += btnStopSpooler_Click;
            // 
            // btnClearQueue
            // 
            btnClearQueue.Dock = DockStyle.Fill;
            btnClearQueue.Location = new Point(138, 3);
            btnClearQueue.Name = "btnClearQueue";
            btnClearQueue.Size = new Size(133, 56);
            btnClearQueue.TabIndex = 1;
            btnClearQueue.Text = "Warteschlangen leeren";
            btnClearQueue.Click += btnClearQueue_Click;
            // 
            // btnStartSpooler
            // 
            btnStartSpooler.Dock = DockStyle.Fill;
            btnStartSpooler.Location = new Point(277, 3);
            btnStartSpooler.Name = "btnStartSpooler";
            btnStartSpooler.Size = new Size(131, 56);
            btnStartSpooler.TabIndex = 2;
            btnStartSpooler.Text = "Spooler starten";
            btnStartSpooler.Click += btnStartSpooler_Click;
            // 
            // grpCleanupObjects
            // 
            grpCleanupObjects.Controls.Add(tlpCleanupObjects);
            grpCleanupObjects.Dock = DockStyle.Fill;
            grpCleanupObjects.Location = new Point(3, 271);
            grpCleanupObjects.Name = "grpCleanupObjects";
            grpCleanupObjects.Padding = new Padding(8);
            grpCleanupObjects.Size = new Size(427, 94);
            grpCleanupObjects.TabIndex = 3;
            grpCleanupObjects.TabStop = false;
            grpCleanupObjects.Text = "Bereinigung – Objekte";
            // 
            // tlpCleanupObjects
            // 
            tlpCleanupObjects.ColumnCount = 3;
            tlpCleanupObjects.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
            tlpCleanupObjects.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
            tlpCleanupObjects.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
            tlpCleanupObjects.Controls.Add(btnRemovePrinters, 0, 0);
            tlpCleanupObjects.Controls.Add(btnRemoveDrivers, 1, 0);
            tlpCleanupObjects.Controls.Add(btnRemovePorts, 2, 0);
            tlpCleanupObjects.Dock = DockStyle.Fill;
            tlpCleanupObjects.Location = new Point(8, 24);
            tlpCleanupObjects.Name = "tlpCleanupObjects";
            tlpCleanupObjects.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tlpCleanupObjects.Size = new Size(411, 62);
            tlpCleanupObjects.TabIndex = 0;
            // 
            // btnRemovePrinters
            // 
            btnRemovePrinters.Dock = DockStyle.Fill;
            btnRemovePrinters.Location = new Point(3, 3);
            btnRemovePrinters.Name = "btnRemovePrinters";
            btnRemovePrinters.Size = new Size(133, 56);
            btnRemovePrinters.TabIndex = 0;
            btnRemovePrinters.Text = "Drucker entfernen";
            btnRemovePrinters.Click += btnRemovePrinters_Click;
            // 
            // btnRemoveDrivers
            // 
            btnRemoveDrivers.Dock = DockStyle.Fill;
            btnRemoveDrivers.Location = new Point(142, 3);
            btnRemoveDrivers.Name = "btnRemoveDrivers";
            btnRemoveDrivers.Size = new Size(129, 56);
            btnRemoveDrivers.TabIndex = 1;
            btnRemoveDrivers.Text = "Treiber + Pakete entfernen";
            btnRemoveDrivers.Click += btnRemoveDrivers_Click;
            // 
            // btnRemovePorts
            // 
            btnRemovePorts.Dock = DockStyle.Fill;
            btnRemovePorts.Location = new Point(277, 3);
            btnRemovePorts.Name = "btnRemovePorts";
            btnRemovePorts.Size = new Size(131, 56);
            btnRemovePorts.TabIndex = 2;
            btnRemovePorts.Text = "Ungenutzte Ports entfernen";
            btnRemovePorts.Click += btnRemovePorts_Click;
            // 
            // grpSystemComponents
            // 
            grpSystemComponents.Controls.Add(tlpSystemComponents);
            grpSystemComponents.Dock = DockStyle.Fill;
            grpSystemComponents.Location = new Point(3, 371);
            grpSystemComponents.Name = "grpSystemComponents";
            grpSystemComponents.Padding = new Padding(8);
            grpSystemComponents.Size = new Size(427, 84);
            grpSystemComponents.TabIndex = 4;
            grpSystemComponents.TabStop = false;
            grpSystemComponents.Text = "Bereinigung – Systemkomponenten";
            // 
            // tlpSystemComponents
            // 
            tlpSystemComponents.ColumnCount = 2;
            tlpSystemComponents.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpSystemComponents.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpSystemComponents.Controls.Add(btnCleanMonitorsProcessorsProviders, 0, 0);
            tlpSystemComponents.Controls.Add(btnQueuesSetDefaults, 1, 0);
            tlpSystemComponents.Dock = DockStyle.Fill;
            tlpSystemComponents.Location = new Point(8, 24);
            tlpSystemComponents.Name = "tlpSystemComponents";
            tlpSystemComponents.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tlpSystemComponents.Size = new Size(411, 52);
            tlpSystemComponents.TabIndex = 0;
            // 
            // btnCleanMonitorsProcessorsProviders
            // 
            btnCleanMonitorsProcessorsProviders.Dock = DockStyle.Fill;
            btnCleanMonitorsProcessorsProviders.Location = new Point(3, 3);
            btnCleanMonitorsProcessorsProviders.Name = "btnCleanMonitorsProcessorsProviders";
            btnCleanMonitorsProcessorsProviders.Size = new Size(199, 46);
            btnCleanMonitorsProcessorsProviders.TabIndex = 0;
            btnCleanMonitorsProcessorsProviders.Text = "Monitore/Prozessoren/Provider bereinigen";
            btnCleanMonitorsProcessorsProviders.Click += btnCleanMonitorsProcessorsProviders_Click;
            // 
            // btnQueuesSetDefaults
            // 
            btnQueuesSetDefaults.Dock = DockStyle.Fill;
            btnQueuesSetDefaults.Location = new Point(208, 3);
            btnQueuesSetDefaults.Name = "btnQueuesSetDefaults";
            btnQueuesSetDefaults.Size = new Size(200, 46);
            btnQueuesSetDefaults.TabIndex = 1;
            btnQueuesSetDefaults.Text = "Queues: Standard setzen";
            btnQueuesSetDefaults.Click += btnQueuesSetDefaults_Click;
            // 
            // grpRepairNetwork
            // 
            grpRepairNetwork.Controls.Add(tlpRepairNetwork);
            grpRepairNetwork.Dock = DockStyle.Fill;
            grpRepairNetwork.Location = new Point(3, 461);
            grpRepairNetwork.Name = "grpRepairNetwork";
            grpRepairNetwork.Padding = new Padding(8);
            grpRepairNetwork.Size = new Size(427, 134);
            grpRepairNetwork.TabIndex = 5;
            grpRepairNetwork.TabStop = false;
            grpRepairNetwork.Text = "Weitere Reparaturen";
            // 
            // tlpRepairNetwork
            // 
            tlpRepairNetwork.ColumnCount = 2;
            tlpRepairNetwork.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpRepairNetwork.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpRepairNetwork.Controls.Add(btnRepairSpoolerService, 0, 0);
            tlpRepairNetwork.Controls.Add(btnRepairSpoolerPermissions, 1, 0);
            tlpRepairNetwork.Controls.Add(btnResetUserCaches, 0, 1);
            tlpRepairNetwork.Controls.Add(btnResetWinsock, 1, 1);
            tlpRepairNetwork.Dock = DockStyle.Fill;
            tlpRepairNetwork.Location = new Point(8, 24);
            tlpRepairNetwork.Name = "tlpRepairNetwork";
            tlpRepairNetwork.RowCount = 2;
            tlpRepairNetwork.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            tlpRepairNetwork.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            tlpRepairNetwork.Size = new Size(411, 102);
            tlpRepairNetwork.TabIndex = 0;
            // 
            // btnRepairSpoolerService
            // 
            btnRepairSpoolerService.Dock = DockStyle.Fill;
            btnRepairSpoolerService.Location = new Point(3, 6);
            btnRepairSpoolerService.Margin = new Padding(3, 6, 3, 6);
            btnRepairSpoolerService.MaximumSize = new Size(10000, 36);
            btnRepairSpoolerService.MinimumSize = new Size(0, 36);
            btnRepairSpoolerService.Name = "btnRepairSpoolerService";
            btnRepairSpoolerService.Size = new Size(199, 36);
            btnRepairSpoolerService.TabIndex = 0;
            btnRepairSpoolerService.Text = "Spooler-Dienst reparieren";
            btnRepairSpoolerService.Click += btnRepairSpoolerService_Click;
            // 
            // btnRepairSpoolerPermissions
            // 
            btnRepairSpoolerPermissions.Dock = DockStyle.Fill;
            btnRepairSpoolerPermissions.Location = new Point(208, 6);
            btnRepairSpoolerPermissions.Margin = new Padding(3, 6, 3, 6);
            btnRepairSpoolerPermissions.MaximumSize = new Size(10000, 36);
            btnRepairSpoolerPermissions.MinimumSize = new Size(0, 36);
            btnRepairSpoolerPermissions.Name = "btnRepairSpoolerPermissions";
            btnRepairSpoolerPermissions.Size = new Size(200, 36);
            btnRepairSpoolerPermissions.TabIndex = 1;
            btnRepairSpoolerPermissions.Text = "Spooler-Berechtigungen reparieren";
            btnRepairSpoolerPermissions.Click += btnRepairSpoolerPermissions_Click;
            // 
            // btnResetUserCaches
            // 
            btnResetUserCaches.Dock = DockStyle.Fill;
            btnResetUserCaches.Location = new Point(3, 54);
            btnResetUserCaches.Margin = new Padding(3, 6, 3, 6);
            btnResetUserCaches.MaximumSize = new Size(10000, 36);
            btnResetUserCaches.MinimumSize = new Size(0, 36);
            btnResetUserCaches.Name = "btnResetUserCaches";
            btnResetUserCaches.Size = new Size(199, 36);
            btnResetUserCaches.TabIndex = 2;
            btnResetUserCaches.Text = "Benutzer-Cache (HKCU) zurücksetzen";
            btnResetUserCaches.Click += btnResetUserCaches_Click;
            // 
            // btnResetWinsock
            // 
            btnResetWinsock.Dock = DockStyle.Fill;
            btnResetWinsock.Location = new Point(208, 54);
            btnResetWinsock.Margin = new Padding(3, 6, 3, 6);
            btnResetWinsock.MaximumSize = new Size(10000, 36);
            btnResetWinsock.MinimumSize = new Size(0, 36);
            btnResetWinsock.Name = "btnResetWinsock";
            btnResetWinsock.Size = new Size(200, 36);
            btnResetWinsock.TabIndex = 3;
            btnResetWinsock.Text = "Netzwerk-Stack (Winsock/IP) zurücksetzen";
            btnResetWinsock.Click += btnResetWinsock_Click;
            // 
            // tabs
            // 
            tabs.Controls.Add(tabOverview);
            tabs.Controls.Add(tabPrinters);
            tabs.Controls.Add(tabDrivers);
            tabs.Controls.Add(tabPackages);
            tabs.Controls.Add(tabPorts);
            tabs.Controls.Add(tabMonitors);
            tabs.Controls.Add(tabProcessors);
            tabs.Controls.Add(tabProviders);
            tabs.Dock = DockStyle.Fill;
            tabs.Location = new Point(0, 0);
            tabs.Name = "tabs";
            tabs.SelectedIndex = 0;
            tabs.Size = new Size(861, 419);
            tabs.TabIndex = 0;
            // 
            // tabOverview
            // 
            tabOverview.Controls.Add(txtOverview);
            tabOverview.Location = new Point(4, 24);
            tabOverview.Name = "tabOverview";
            tabOverview.Size = new Size(853, 391);
            tabOverview.TabIndex = 0;
            tabOverview.Text = "Übersicht";
            // 
            // txtOverview
            // 
            txtOverview.Dock = DockStyle.Fill;
            txtOverview.Font = new Font("Consolas", 10F);
            txtOverview.Location = new Point(0, 0);
            txtOverview.Multiline = true;
            txtOverview.Name = "txtOverview";
            txtOverview.ReadOnly = true;
            txtOverview.ScrollBars = ScrollBars.Vertical;
            txtOverview.Size = new Size(853, 391);
            txtOverview.TabIndex = 0;
            // 
            // tabPrinters
            // 
            tabPrinters.Controls.Add(gridPrinters);
            tabPrinters.Location = new Point(4, 24);
            tabPrinters.Name = "tabPrinters";
            tabPrinters.Size = new Size(853, 391);
            tabPrinters.TabIndex = 1;
            tabPrinters.Text = "Drucker";
            // 
            // gridPrinters
            // 
            gridPrinters.Dock = DockStyle.Fill;
            gridPrinters.Location = new Point(0, 0);
            gridPrinters.Name = "gridPrinters";
            gridPrinters.Size = new Size(853, 391);
            gridPrinters.TabIndex = 0;
            // 
            // tabDrivers
            // 
            tabDrivers.Controls.Add(gridDrivers);
            tabDrivers.Location = new Point(4, 24);
            tabDrivers.Name = "tabDrivers";
            tabDrivers.Size = new Size(853, 391);
            tabDrivers.TabIndex = 2;
            tabDrivers.Text = "Treiber";
            // 
            // gridDrivers
            // 
            gridDrivers.Dock = DockStyle.Fill;
            gridDrivers.Location = new Point(0, 0);
            gridDrivers.Name = "gridDrivers";
            gridDrivers.Size = new Size(853, 391);
            gridDrivers.TabIndex = 0;
            // 
            // tabPackages
            // 
            tabPackages.Controls.Add(gridPackages);
            tabPackages.Location = new Point(4, 24);
            tabPackages.Name = "tabPackages";
            tabPackages.Size = new Size(853, 391);
            tabPackages.TabIndex = 3;
            tabPackages.Text = "Treiberpakete";
            // 
            // gridPackages
            // 
            gridPackages.Dock = DockStyle.Fill;
            gridPackages.Location = new Point(0, 0);
            gridPackages.Name = "gridPackages";
            gridPackages.Size = new Size(853, 391);
            gridPackages.TabIndex = 0;
            // 
            // tabPorts
            // 
            tabPorts.Controls.Add(gridPorts);
            tabPorts.Location = new Point(4, 24);
            tabPorts.Name = "tabPorts";
            tabPorts.Size = new Size(853, 391);
            tabPorts.TabIndex = 4;
            tabPorts.Text = "Ports";
            // 
            // gridPorts
            // 
            gridPorts.Dock = DockStyle.Fill;
            gridPorts.Location = new Point(0, 0);
            gridPorts.Name = "gridPorts";
            gridPorts.Size = new Size(853, 391);
            gridPorts.TabIndex = 0;
            // 
            // tabMonitors
            // 
            tabMonitors.Controls.Add(gridMonitors);
            tabMonitors.Location = new Point(4, 24);
            tabMonitors.Name = "tabMonitors";
            tabMonitors.Size = new Size(853, 391);
            tabMonitors.TabIndex = 5;
            tabMonitors.Text = "Monitore";
            // 
            // gridMonitors
            // 
            gridMonitors.Dock = DockStyle.Fill;
            gridMonitors.Location = new Point(0, 0);
            gridMonitors.Name = "gridMonitors";
            gridMonitors.Size = new Size(853, 391);
            gridMonitors.TabIndex = 0;
            // 
            // tabProcessors
            // 
            tabProcessors.Controls.Add(gridProcessors);
            tabProcessors.Location = new Point(4, 24);
            tabProcessors.Name = "tabProcessors";
            tabProcessors.Size = new Size(853, 391);
            tabProcessors.TabIndex = 6;
            tabProcessors.Text = "Prozessoren";
            // 
            // gridProcessors
            // 
            gridProcessors.Dock = DockStyle.Fill;
            gridProcessors.Location = new Point(0, 0);
            gridProcessors.Name = "gridProcessors";
            gridProcessors.Size = new Size(853, 391);
            gridProcessors.TabIndex = 0;
            // 
            // tabProviders
            // 
            tabProviders.Controls.Add(gridProviders);
            tabProviders.Location = new Point(4, 24);
            tabProviders.Name = "tabProviders";
            tabProviders.Size = new Size(853, 391);
            tabProviders.TabIndex = 7;
            tabProviders.Text = "Provider";
            // 
            // gridProviders
            // 
            gridProviders.Dock = DockStyle.Fill;
            gridProviders.Location = new Point(0, 0);
            gridProviders.Name = "gridProviders";
            gridProviders.Size = new Size(853, 391);
            gridProviders.TabIndex = 0;
            // 
            // grpLog
            // 
            grpLog.Controls.Add(txtLog);
            grpLog.Dock = DockStyle.Fill;
            grpLog.Location = new Point(0, 0);
            grpLog.Name = "grpLog";
            grpLog.Padding = new Padding(8);
            grpLog.Size = new Size(1300, 413);
            grpLog.TabIndex = 0;
            grpLog.TabStop = false;
            grpLog.Text = "Protokoll";
            // 
            // txtLog
            // 
            txtLog.Dock = DockStyle.Fill;
            txtLog.Font = new Font("Consolas", 10F);
            txtLog.Location = new Point(8, 24);
            txtLog.Multiline = true;
            txtLog.Name = "txtLog";
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.Size = new Size(1284, 381);
            txtLog.TabIndex = 0;
            txtLog.WordWrap = false;
            // 
            // statusStrip
            // 
            statusStrip.Items.AddRange(new ToolStripItem[] { statusCopyright, statusSpacer, statusLink });
            statusStrip.Location = new Point(0, 838);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(1300, 22);
            statusStrip.SizingGrip = false;
            statusStrip.TabIndex = 1;
            // 
            // statusCopyright
            // 
            statusCopyright.Name = "statusCopyright";
            statusCopyright.Size = new Size(157, 17);
            statusCopyright.Text = "© Ixrirel IT-Service – v1.2.0";
            // 
            // statusSpacer
            // 
            statusSpacer.Name = "statusSpacer";
            statusSpacer.Size = new Size(1043, 17);
            statusSpacer.Spring = true;
            // 
            // statusLink
            // 
            statusLink.IsLink = true;
            statusLink.Name = "statusLink";
            statusLink.Size = new Size(85, 17);
            statusLink.Text = "www.fennelio.de";
            statusLink.Click += statusLink_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1300, 860);
            Controls.Add(splitVertical);
            Controls.Add(statusStrip);
            Icon = (Icon)resources.GetObject("$this.Icon");
            this.MinimumSize = new Size(980, 650);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Printer-Reset-Assistant (PRA) v.1.2.0 | Ixrirel IT-Service";
            splitVertical.Panel1.ResumeLayout(false);
            splitVertical.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitVertical).EndInit();
            splitVertical.ResumeLayout(false);
            splitMain.Panel1.ResumeLayout(false);
            splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitMain).EndInit();
            splitMain.ResumeLayout(false);
            leftMain.ResumeLayout(false);
            grpHeader.ResumeLayout(false);
            tlpHeader.ResumeLayout(false);
            tlpHeader.PerformLayout();
            grpOptions.ResumeLayout(false);
            grpOptions.PerformLayout();
            grpServiceQueue.ResumeLayout(false);
            tlpServiceQueue.ResumeLayout(false);
            grpCleanupObjects.ResumeLayout(false);
            tlpCleanupObjects.ResumeLayout(false);
            grpSystemComponents.ResumeLayout(false);
            tlpSystemComponents.ResumeLayout(false);
            grpRepairNetwork.ResumeLayout(false);
            tlpRepairNetwork.ResumeLayout(false);
            tabs.ResumeLayout(false);
            tabOverview.ResumeLayout(false);
            tabOverview.PerformLayout();
            tabPrinters.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridPrinters).EndInit();
            tabDrivers.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridDrivers).EndInit();
            tabPackages.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridPackages).EndInit();
            tabPorts.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridPorts).EndInit();
            tabMonitors.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridMonitors).EndInit();
            tabProcessors.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridProcessors).EndInit();
            tabProviders.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridProviders).EndInit();
            grpLog.ResumeLayout(false);
            grpLog.PerformLayout();
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }

        /// <summary>
        /// Used on the six spool subfolders with the spooler stopped. Ownership is taken first so
        /// that the ACL rewrite works even where the current ACL would refuse it.
        /// </summary>
        private async Task ResetAclsAggressivelyAsync(string path)
        {
            // Missing folders are skipped; the caller creates them beforehand.
            if (!Directory.Exists(path))
                return;

            // /A gives ownership to the Administrators group, /R recurses, and /D Y answers yes
            // where a folder cannot be listed. The path is quoted for spaces.
            await ProcessHelper.RunAsync("cmd.exe", "/c takeown /F \"" + path + "\" /A /R /D Y", _log, false, true);
            // /reset replaces explicit ACLs with inherited ones. /T recurses, and /C continues
            // past errors instead of stopping at the first.
            await ProcessHelper.RunAsync("icacls", "\"" + path + "\" /inheritance:e /reset /T /C", _log, false, true);
            // Grants full control to LocalSystem and Administrators with inheritance, recursively,
            // continuing past errors.
            await ProcessHelper.RunAsync("icacls", "\"" + path + "\" /grant *S-1-5-18:(OI)(CI)(F) *S-1-5-32-544:(OI)(CI)(F) /T /C", _log, false, true);
        }
    }
}
