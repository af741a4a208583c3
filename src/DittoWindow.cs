/*
 * Builds the window that drives a batch of song uploads to Ditto, hosting either an embedded
 * WebView2 or a notice that the work happens in an external Edge window, next to a side panel with
 * per-song states and a read-only log. The browser is started only once the form is shown. Before
 * a run, the batch is validated. Progress is saved through the BatchRecovery object: MarkSong
 * writes it and redraws the song list, so a restored batch can restart at the song it stopped on.
 * A manual review pauses the run on a TaskCompletionSource that the continue and skip buttons
 * complete and that closing the form cancels. CurrentStageAlreadyPassed checks the live page
 * against the expected values for the current zone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Ventana principal de automatización.
/// </summary>
internal sealed partial class DittoWindow : Form
{
    /// <summary>
    /// Batch in upload order; indexes into it match the song list rows and recovery.States.
    /// </summary>
    private readonly List<ReleaseData> releases;
    /// <summary>
    /// Chosen at construction and never changed: true sends every script to the external Edge
    /// connection, false to the embedded WebView2.
    /// </summary>
    private readonly bool useExternalEdge;
    /// <summary>
    /// Stays null until the external connection is made; BrowserMatches treats null as "no match".
    /// </summary>
    private EdgeCdp edge;
    private readonly WebView2 web = new WebView2();
    private readonly Label status = new Label();
    private readonly ModernActionButton start = new ModernActionButton();
    private readonly ModernActionButton pause = new ModernActionButton();
    private readonly ModernActionButton resume = new ModernActionButton();
    private readonly ModernActionButton skip = new ModernActionButton();
    private readonly TextBox history = new TextBox();
    private readonly Label zoneLabel = new Label();
    private readonly Label stateBadge = new Label();
    private readonly Label eventCount = new Label();
    private readonly ListBox songStates = new ListBox();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly string logFile;
    /// <summary>
    /// Saved batch state; when null, MarkSong and RefreshSongStates do nothing and the song list
    /// keeps its initial "Pendiente" text.
    /// </summary>
    private BatchRecovery recovery;
    /// <summary>
    /// True whenever a saved batch was passed in, even if its active song was still pending; it
    /// keeps the navigation hook forcing language and zoom during a run.
    /// </summary>
    private readonly bool restartingBatch;
    /// <summary>
    /// Song to restart at, or -1 to start from the first song.
    /// </summary>
    private readonly int resumeIndex;
    /// <summary>
    /// Index of the song being worked on; used by MarkSong, RefreshSongStates and
    /// CurrentStageAlreadyPassed.
    /// </summary>
    private int activeReleaseIndex;
    /// <summary>
    /// Name of the step in progress; it picks the check in CurrentStageAlreadyPassed and is saved
    /// as recovery.ActiveZone.
    /// </summary>
    private string currentZone = "Inicio";
    private string portalLanguage = "es";
    /// <summary>
    /// Only flipped here by TogglePause; the pause takes effect when the current action finishes,
    /// as the status text says.
    /// </summary>
    private bool pauseRequested;
    private bool isRunning;
    /// <summary>
    /// True only while WaitForManualReview is waiting; it blocks pausing and lets continue and skip
    /// act.
    /// </summary>
    private bool awaitingReview;
    /// <summary>
    /// When true, WaitForManualReview skips saving the page address again and relabels skip as
    /// "Continuar misma canción".
    /// </summary>
    private bool reviewedCurrentSong;
    /// <summary>
    /// Non-null only while a review is waiting; completed with true to retry the same song, false
    /// to skip it, or canceled when the form closes.
    /// </summary>
    private TaskCompletionSource<bool> reviewContinuation;
    private string activeReleaseTitle = "";
    private int eventTotal;

    public DittoWindow(List<ReleaseData> releaseQueue, bool externalEdge, string historyFolder = null, BatchRecovery savedBatch = null)
    {
        releases = releaseQueue;
        recovery = savedBatch;
        restartingBatch = savedBatch != null;
        // A saved batch resumes at its active song only if that song got past "Pendiente".
        // Example: ActiveIndex 2 with States[2] "Pausada" gives 2; with States[2] "Pendiente" it
        // gives -1 and the run starts at song 0.
        resumeIndex = savedBatch != null && savedBatch.States[savedBatch.ActiveIndex] != "Pendiente"
            ? savedBatch.ActiveIndex
            : -1;
        useExternalEdge = externalEdge;
        Text = "LorneZa · Carga en Ditto";
        // If the icon can't be read, the form keeps its default icon instead of failing to open.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1500, 900);
        MinimumSize = new Size(1080, 720);
        FormBorderStyle = FormBorderStyle.Sizable;
        ControlBox = true;
        MinimizeBox = true;
        Font = new Font("Segoe UI", 9.5f);

        string logs = historyFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorneZa", "Historial");
        Directory.CreateDirectory(logs);
        // The name carries local time to the second, so each window opened in a different second
        // gets its own log file.
        logFile = Path.Combine(logs, "Ditto-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

        BackColor = Color.FromArgb(9, 7, 15);

        Panel header = new Panel { Dock = DockStyle.Top, Height = 146, BackColor = Color.FromArgb(18, 12, 29) };
        header.Paint += (sender, e) =>
        {
            using (System.Drawing.Pen border = new System.Drawing.Pen(Color.FromArgb(82, 58, 112)))
            {
                // Drawn at Height - 1 so the one-pixel border stays inside the panel's client
                // area.
                e.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
            }
        };
        PictureBox logo = new PictureBox
        {
            Location = new Point(22, 18), Size = new Size(53, 53),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        try
        {
            string logoPath = Path.Combine(Application.StartupPath, "lorneza-logo.png");
            if (File.Exists(logoPath))
            {
                // The image is copied into a new Bitmap because Image.FromStream needs its stream
                // open for the image's lifetime; the copy lets the file be closed and unlocked at
                // once.
                using (FileStream logoStream = File.OpenRead(logoPath))
                using (Image source = Image.FromStream(logoStream))
                    logo.Image = new Bitmap(source);
            }
        }
        catch { }
        header.Controls.Add(logo);
        header.Controls.Add(new Label
        {
            Text = "LORNEZA", Location = new Point(88, 18), Size = new Size(280, 31),
            Font = new Font("Segoe UI", 19f, FontStyle.Bold),
            ForeColor = Color.FromArgb(247, 244, 255), BackColor = Color.Transparent
        });
        header.Controls.Add(new Label
        {
            Text = "CENTRO DE CARGA  /  DITTO MUSIC",
            Location = new Point(90, 51), Size = new Size(360, 20),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(176, 144, 229), BackColor = Color.Transparent
        });
        Label headerBadge = new Label
        {
            Text = "IXSATRA  •  AUTOMATIZACIÓN", Size = new Size(236, 31),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(214, 189, 255),
            BackColor = Color.FromArgb(53, 34, 82),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        header.Controls.Add(headerBadge);
        // The badge is kept 24 pixels from the right edge on each resize; the same placement runs
        // once right after, because Resize fires only when the size changes.
        header.Resize += (sender, e) =>
        {
            headerBadge.Location = new Point(header.ClientSize.Width - headerBadge.Width - 24, 25);
        };
        headerBadge.Location = new Point(header.ClientSize.Width - headerBadge.Width - 24, 25);

        // Docked to the bottom of the 146-pixel header, so the buttons sit under the logo and
        // title.
        FlowLayoutPanel actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 62,
            Padding = new Padding(18, 7, 18, 7),
            WrapContents = false,
            BackColor = Color.Transparent
        };
        StyleButton(start, "Subir y completar automáticamente", 288,
            Color.FromArgb(139, 78, 247), Color.FromArgb(139, 78, 247));
        StyleButton(pause, "Pausar", 116,
            Color.FromArgb(41, 31, 57), Color.FromArgb(76, 57, 104));
        StyleButton(resume, "Continuar canción", 155,
            Color.FromArgb(66, 37, 108), Color.FromArgb(102, 62, 161));
        StyleButton(skip, "Saltar canción", 137,
            Color.FromArgb(70, 43, 32), Color.FromArgb(119, 77, 54));
        ModernActionButton home = new ModernActionButton();
        StyleButton(home, "Ir a Mi música", 147,
            Color.FromArgb(35, 27, 48), Color.FromArgb(76, 60, 95));

        // Pause, resume and skip start disabled; the run and the review flow enable them in turn.
        start.Click += OnStartClick;
        pause.Enabled = false;
        pause.Click += TogglePause;
        resume.Enabled = false;
        resume.Click += ContinueAfterReview;
        skip.Enabled = false;
        skip.Click += SkipAfterReview;
        home.Click += GoHome;
        actions.Controls.Add(start); actions.Controls.Add(pause);
        actions.Controls.Add(resume); actions.Controls.Add(skip);
        actions.Controls.Add(home);
        header.Controls.Add(actions);

        Panel statusPanel = new Panel
        {
            Dock = DockStyle.Top, Height = 70,
            BackColor = Color.FromArgb(17, 12, 26),
            Padding = new Padding(22, 10, 22, 8)
        };
        statusPanel.Paint += (sender, e) =>
        {
            using (System.Drawing.Pen border = new System.Drawing.Pen(Color.FromArgb(57, 42, 77)))
            {
                e.Graphics.DrawLine(border, 0, statusPanel.Height - 1, statusPanel.Width, statusPanel.Height - 1);
            }
        };
        statusPanel.Controls.Add(new Label
        {
            Text = "ESTADO DEL LANZAMIENTO", Location = new Point(23, 10),
            Size = new Size(260, 17), Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(168, 125, 235)
        });
        status.Text = "Inicia sesión en Ditto y después pulsa «Subir y completar automáticamente».";
        status.ForeColor = Color.FromArgb(232, 225, 244);
        status.Font = new Font("Segoe UI", 10f);
        status.AutoEllipsis = true;
        status.Location = new Point(23, 31);
        status.Size = new Size(900, 27);
        status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        statusPanel.Controls.Add(status);

        stateBadge.Text = "●  LISTO";
        stateBadge.Size = new Size(155, 31);
        stateBadge.TextAlign = ContentAlignment.MiddleCenter;
        stateBadge.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        stateBadge.ForeColor = Color.FromArgb(124, 241, 181);
        stateBadge.BackColor = Color.FromArgb(28, 62, 48);
        stateBadge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        statusPanel.Controls.Add(stateBadge);
        statusPanel.Resize += (sender, e) =>
        {
            stateBadge.Location = new Point(statusPanel.ClientSize.Width - stateBadge.Width - 22, 20);
        };
        // Placed at once as well as on resize, since Resize has not fired yet.
        stateBadge.Location = new Point(statusPanel.ClientSize.Width - stateBadge.Width - 22, 20);

        Panel content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(9, 7, 15),
            Padding = new Padding(18)
        };
        Panel side = new Panel
        {
            Dock = DockStyle.Right, Width = 360,
            Padding = new Padding(14, 0, 0, 0),
            BackColor = Color.Transparent
        };
        Panel panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(23, 17, 32),
            Padding = new Padding(17)
        };
        RoundCorners(panel, 15);
        Panel sideHead = new Panel
        {
            Dock = DockStyle.Top, Height = 100,
            BackColor = Color.FromArgb(23, 17, 32)
        };
        sideHead.Controls.Add(new Label
        {
            Text = "ACTIVIDAD EN DIRECTO", Location = new Point(0, 2),
            Size = new Size(255, 22), Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(177, 136, 240)
        });
        sideHead.Controls.Add(new Label
        {
            Text = "Estado por canción", Location = new Point(0, 25), Size = new Size(295, 31),
            Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = Color.FromArgb(247, 244, 255)
        });
        eventCount.Text = "0 eventos registrados";
        eventCount.Location = new Point(1, 65);
        eventCount.Size = new Size(280, 20);
        eventCount.ForeColor = Color.FromArgb(170, 160, 185);
        sideHead.Controls.Add(eventCount);
        songStates.Dock = DockStyle.Top;
        songStates.Height = 150;
        songStates.BackColor = Color.FromArgb(19, 14, 28);
        songStates.ForeColor = Color.FromArgb(225, 214, 241);
        songStates.Font = new Font("Segoe UI", 8.5f);
        songStates.BorderStyle = BorderStyle.None;
        songStates.SelectionMode = SelectionMode.One;
        // Rows are "number. state · title"; RefreshSongStates rebuilds them in the same form from
        // saved states.
        for (int i = 0; i < releases.Count; i++)
            songStates.Items.Add((i + 1) + ". Pendiente · " + releases[i].Title);
        Label historyNote = new Label
        {
            Dock = DockStyle.Bottom, Height = 45,
            Text = "Los detalles también se guardan en el historial de LorneZa.",
            Font = new Font("Segoe UI", 8f),
            ForeColor = Color.FromArgb(152, 142, 166),
            BackColor = Color.FromArgb(23, 17, 32)
        };
        // With Padding 11 and the same background as the text box, this panel is an inset around
        // the log.
        Panel logShell = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(16, 12, 25),
            Padding = new Padding(11)
        };
        RoundCorners(logShell, 10);
        history.Multiline = true; history.ReadOnly = true;
        history.ScrollBars = ScrollBars.Vertical; history.WordWrap = true;
        history.Dock = DockStyle.Fill;
        history.BackColor = Color.FromArgb(16, 12, 25);
        history.ForeColor = Color.FromArgb(215, 206, 227);
        history.BorderStyle = BorderStyle.None;
        history.Font = new Font("Consolas", 8.5f);
        logShell.Controls.Add(history);
        // WinForms docks the last added control first, so sideHead takes the top, historyNote the
        // bottom, songStates sits under sideHead and the log fills the rest.
        panel.Controls.Add(logShell);
        panel.Controls.Add(songStates);
        panel.Controls.Add(historyNote);
        panel.Controls.Add(sideHead);
        side.Controls.Add(panel);

        // The one-pixel padding lets this panel's lighter color show as a thin border around
        // browserFrame.
        Panel browserShell = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(44, 33, 58),
            Padding = new Padding(1)
        };
        RoundCorners(browserShell, 15);
        Panel browserFrame = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 13, 27)
        };
        Panel browserHead = new Panel
        {
            Dock = DockStyle.Top, Height = 54,
            BackColor = Color.FromArgb(23, 17, 32)
        };
        browserHead.Controls.Add(new Label
        {
            Text = useExternalEdge ? "◉  MICROSOFT EDGE" : "◉  NAVEGADOR DE DITTO", Location = new Point(17, 17),
            Size = new Size(270, 22), Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(231, 219, 248)
        });
        zoneLabel.Text = "Inicio"; zoneLabel.Size = new Size(280, 22);
        zoneLabel.TextAlign = ContentAlignment.MiddleRight;
        zoneLabel.ForeColor = Color.FromArgb(168, 125, 235);
        zoneLabel.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        zoneLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        browserHead.Controls.Add(zoneLabel);
        browserHead.Resize += (sender, e) =>
        {
            zoneLabel.Location = new Point(browserHead.ClientSize.Width - zoneLabel.Width - 19, 17);
        };
        zoneLabel.Location = new Point(browserHead.ClientSize.Width - zoneLabel.Width - 19, 17);
        web.Dock = DockStyle.Fill;
        // With external Edge, the WebView2 is never added to the form, so it is never initialized.
        if (useExternalEdge)
        {
            browserFrame.Controls.Add(new Label
            {
                Text = "La carga se ejecutará en la ventana de Microsoft Edge que selecciones.\n\nEl progreso y los controles seguirán disponibles aquí.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 14f),
                ForeColor = Color.FromArgb(211, 197, 229),
                Padding = new Padding(50)
            });
        }
        else browserFrame.Controls.Add(web);
        browserShell.Controls.Add(browserFrame);
        browserShell.Controls.Add(browserHead);
        // Docking again runs in reverse: the side panel takes the right edge and the browser fills
        // what remains.
        content.Controls.Add(browserShell);
        content.Controls.Add(side);
        Controls.Add(content);
        Controls.Add(statusPanel);
        // Added last so it docks first and stays above the status panel, with the content filling
        // the space below.
        Controls.Add(header);
        Log("Inicio", "Historial creado", logFile);
        // A restored batch replaces the "Pendiente" rows with its saved states.
        if (recovery != null) RefreshSongStates();

        // The browser starts only once the window is visible, so its messages and errors appear
        // over a shown form.
        Shown += InitializeBrowser;
        FormClosed += delegate
        {
            // Canceling wakes a WaitForManualReview still waiting, so its awaiter gets a
            // cancellation rather than staying suspended after the window is gone.
            if (reviewContinuation != null) reviewContinuation.TrySetCanceled();
        };
    }

    /// <summary>
    /// Sets a button's colors, size and rounded shape. The hover color raises red, green and blue
    /// by 20, 17 and 22, each capped at 255: the start color (139, 78, 247) becomes (159, 95, 255).
    /// </summary>
    private static void StyleButton(ModernActionButton button, string text, int width, Color background, Color border)
    {
        button.Text = text;
        button.Size = new Size(width, 43);
        button.Margin = new Padding(4, 2, 7, 2);
        button.BackColor = background;
        button.FillColor = background;
        button.StrokeColor = border;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = border;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(
            Math.Min(255, background.R + 20),
            Math.Min(255, background.G + 17),
            Math.Min(255, background.B + 22));
        button.Cursor = Cursors.Hand;
        RoundCorners(button, 10);
    }

    /// <summary>
    /// Stores the control and radius in a RoundedCorners object, applies the shape now, and
    /// subscribes its OnResize so the shape is redone when the size changes.
    /// </summary>
    private static void RoundCorners(Control control, int radius)
    {
        RoundedCorners corners = new RoundedCorners { control = control, radius = radius };
        corners.apply = corners.Apply;
        control.Resize += corners.OnResize;
        corners.apply();
    }

    /// <summary>
    /// An async void event handler, so all of its errors are caught here; nothing else could
    /// observe them.
    /// </summary>
    private async void InitializeBrowser(object sender, EventArgs e)
    {
        try
        {
            if (useExternalEdge)
            {
                status.Text = "Conectando con Microsoft Edge...";
                // The external path connects and prepares the portal only once and adds no
                // navigation hook.
                await ConnectExternalEdgeAsync();
                await EnglishPortal();
                status.Text = "Conectado con Microsoft Edge. Inicia sesión y pulsa «Acceder e iniciar».";
                Log("Inicio", "Navegador Edge conectado", "");
                return;
            }
            status.Text = "Iniciando motor de navegación integrado...";
            // CoreWebView2 is null until this await completes, so the settings below must come
            // after it.
            await web.EnsureCoreWebView2Async();
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.NavigationCompleted += async (s, a) =>
            {
                // Language and 90% zoom are reapplied after each navigation while idle, and during
                // a run only for a restored batch; in a fresh batch the running automation's pages
                // are left as they are.
                if (!isRunning || restartingBatch)
                {
                    await ForceEnglish();
                    await ApplyZoom(90);
                }
            };
            await EnglishPortal();
            status.Text = "Conectado. Inicia sesión y pulsa «Acceder e iniciar».";
            Log("Inicio", "Navegador conectado", "");
        }
        catch (Exception ex)
        {
            Log("Error", "No se pudo iniciar WebView2", ex.ToString());
            if (useExternalEdge)
            {
                status.Text = "Microsoft Edge no está listo. Ciérralo y vuelve a iniciar; se reabrirá automáticamente.";
                // Edge failures only update the status line; the dialog below is only for the
                // embedded engine.
                return;
            }
            status.Text = "No se pudo abrir el navegador. Instala o actualiza Microsoft Edge WebView2.";
            MessageBox.Show(this, "No se pudo iniciar Microsoft Edge WebView2.\n\n" + ex.Message, "Error de WebView2",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Ignored while a run is active. An invalid batch is reported and never started; otherwise the
    /// buttons are set for a run, RunBatch runs to completion, and the idle button state is
    /// restored.
    /// </summary>
    private async void StartAutomation(object sender, EventArgs e)
    {
        if (isRunning) return;
        string validationError = ValidateReleases(releases);
        if (validationError != null)
        {
            MessageBox.Show(this, validationError, "Revisa el lote antes de empezar", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        isRunning = true;
        pauseRequested = false;
        start.Enabled = false;
        pause.Enabled = true;
        pause.Text = "Pausar";
        awaitingReview = false;
        reviewedCurrentSong = false;
        resume.Enabled = false;
        skip.Enabled = false;
        // Example: with a saved batch whose resumeIndex is 3 the run starts at song 3 and the
        // status names that song and the saved zone; without one, it starts at 0.
        int firstReleaseIndex = recovery == null || resumeIndex < 0 ? 0 : resumeIndex;
        SetStatus(recovery == null || resumeIndex < 0
            ? "Empezando el lote automático..."
            : "Retomando «" + releases[resumeIndex].Title + "» en " + recovery.ActiveZone + "...");
        await RunBatch(firstReleaseIndex);
        isRunning = false;
        start.Enabled = true;
        pause.Enabled = false;
        pause.Text = "Pausar";
        awaitingReview = false;
        reviewedCurrentSong = false;
        resume.Enabled = false;
        skip.Enabled = false;
    }

    /// <summary>
    /// Returns the first problem found as a message, or null when every item passes. Checks run per
    /// item in order: audio file, duplicate audio, duplicate title, cover, required texts, release
    /// date, so one item can fail on one rule before a later rule is reached.
    /// </summary>
    internal static string ValidateReleases(List<ReleaseData> items)
    {
        if (items == null || items.Count == 0) return "No hay canciones en el lote.";
        HashSet<string> audioPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ReleaseData item in items)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.AudioPath) || !File.Exists(item.AudioPath))
                return "Falta un archivo de audio. Comprueba que no se haya movido o borrado.";
            // Paths are compared as full paths, ignoring case, so "songs\a.wav" and "SONGS\A.WAV"
            // from the same folder count as the same file.
            if (!audioPaths.Add(Path.GetFullPath(item.AudioPath)))
                return "La misma canción aparece dos veces en el lote: " + Path.GetFileName(item.AudioPath);
            // Titles are trimmed and compared ignoring case, so "Luna " and "luna" collide; a null
            // title counts as "", so two untitled items get the duplicate message rather than the
            // missing-title one.
            if (!titles.Add(item.Title == null ? "" : item.Title.Trim()))
                return "Dos archivos producen el mismo título (“" + item.Title + "”). Revisa sus nombres para evitar duplicados.";
            if (string.IsNullOrWhiteSpace(item.CoverPath) || !File.Exists(item.CoverPath))
                return "Falta la portada de “" + item.Title + "”.";
            if (string.IsNullOrWhiteSpace(item.Title) || string.IsNullOrWhiteSpace(item.Artist) ||
                string.IsNullOrWhiteSpace(item.Composer) || string.IsNullOrWhiteSpace(item.Producer) ||
                string.IsNullOrWhiteSpace(item.Performer))
                return "Faltan título, artista o créditos en “" + item.Title + "”.";
            // Only the date part of ReleaseDate is compared against ReleaseDatePolicy.Current.
            if (item.ReleaseDate.Date < ReleaseDatePolicy.Current)
                return "La fecha de “" + item.Title + "” debe respetar al menos 10 días desde hoy.";
        }
        return null;
    }

    /// <summary>
    /// Needs recovery.States to have at least one entry per release. BeginUpdate and EndUpdate stop
    /// the list from redrawing for each item, and the active song is selected so it stands out.
    /// </summary>
    private void RefreshSongStates()
    {
        if (recovery == null) return;
        songStates.BeginUpdate();
        songStates.Items.Clear();
        for (int i = 0; i < releases.Count; i++)
            songStates.Items.Add((i + 1) + ". " + recovery.States[i] + " · " + releases[i].Title);
        if (activeReleaseIndex >= 0 && activeReleaseIndex < songStates.Items.Count)
            songStates.SelectedIndex = activeReleaseIndex;
        songStates.EndUpdate();
    }

    /// <summary>
    /// Records the active song, zone, error and state, then saves and redraws the list. The page
    /// address is cleared when the active song changes, so an address saved for an earlier song is
    /// not reused for a new one.
    /// </summary>
    private void MarkSong(string state, string error = null)
    {
        if (recovery == null) return;
        if (recovery.ActiveIndex != activeReleaseIndex) recovery.ActiveUrl = null;
        recovery.ActiveIndex = activeReleaseIndex;
        recovery.ActiveZone = currentZone;
        recovery.LastError = error;
        recovery.States[activeReleaseIndex] = state;
        recovery.Save();
        RefreshSongStates();
    }

    private async Task<bool> WaitForManualReview(Exception ex)
    {
        // The address is saved only on the first review of a song; a failure to save is ignored so
        // the review can still go ahead.
        if (recovery != null && !reviewedCurrentSong)
            try { await SaveRecoveryUrl(); } catch { }
        // Only "DROP CREDITS" gets the format-and-save wording; every other zone gets the
        // verification wording.
        string nextStep = currentZone == "DROP CREDITS"
            ? "seleccionar formato y guardar"
            : "resolver la verificación y completar la canción";
        SetStatus((nextStep == "resolver la verificación y completar la canción"
            ? "Revisión pendiente: resuelve la verificación de “" + activeReleaseTitle + "” y completa la canción."
            : "Revisión pendiente: complete manualmente " + nextStep + " en " + currentZone + "."));
        Log(currentZone, "Revisión necesaria", ex.Message);
        awaitingReview = true;
        pause.Enabled = false;
        resume.Enabled = true;
        // Skipping is allowed unless the active title starts with "canción ".
        bool canSkip = string.IsNullOrWhiteSpace(activeReleaseTitle) || !activeReleaseTitle.StartsWith("canción ");
        skip.Enabled = canSkip;
        skip.Text = reviewedCurrentSong ? "Continuar misma canción" : "Saltar canción";
        // The dialog is modal, so the continuation source is created only after it is closed;
        // until then continue and skip have nothing to complete.
        MessageBox.Show(this,
            "Revisión necesaria antes de guardar borrador.\n\n" + ex.Message + "\n\n1. Revisa en la ventana derecha qué aparece.\n2. Corrige el campo indicado en Ditto.\n3. Pulsa «Guardar y continuar borrador».\n\nNo se ha guardado nada hasta que hayas revisado.",
            "Revisión necesaria antes del borrador",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        reviewContinuation = new TaskCompletionSource<bool>();
        // Completes true to retry the same song or false to skip it, from ResolveManualReview; a
        // closed form cancels it instead.
        return await reviewContinuation.Task;
    }

    private void ContinueAfterReview(object sender, EventArgs e)
    {
        if (!isRunning || !awaitingReview || reviewContinuation == null) return;
        ResolveManualReview(true);
    }

    /// <summary>
    /// Also reachable from outside the form; outside a run or a review it does nothing.
    /// </summary>
    internal void ResolveManualReview(bool continueSameSong)
    {
        if (!isRunning || !awaitingReview || reviewContinuation == null) return;
        // The source is taken and the review state cleared before completing, so code that resumes
        // inline from TrySetResult sees a clean state and can start a new review without it being
        // overwritten.
        TaskCompletionSource<bool> source = reviewContinuation;
        reviewContinuation = null;
        awaitingReview = false;
        resume.Enabled = false;
        skip.Enabled = false;
        pause.Enabled = true;
        if (continueSameSong)
        {
            SetStatus("Reintentando el paso de “" + activeReleaseTitle + "” en " + currentZone + "...");
            Log("Lote", "Continuar misma canción", activeReleaseTitle + " | " + currentZone);
        }
        else
        {
            Log("Lote", "Saltar canción", activeReleaseTitle);
            SetStatus("Saltando “" + activeReleaseTitle + "” y preparando la siguiente canción...");
        }
        source.TrySetResult(continueSameSong);
    }

    /// <summary>
    /// Asks for confirmation first; answering No leaves the review waiting.
    /// </summary>
    private void SkipAfterReview(object sender, EventArgs e)
    {
        if (!isRunning || !awaitingReview || reviewContinuation == null) return;
        DialogResult answer = MessageBox.Show(this,
            "¿Saltar “" + activeReleaseTitle + "” y continuar con la siguiente canción?\n\nSi Ditto ya creó un borrador, no se borrará automáticamente.",
            "Confirmar salto de canción", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes) return;
        ResolveManualReview(false);
    }

    /// <summary>
    /// Ignored outside a run and during a review. Each press flips the request, relabels the button
    /// and, when a saved batch exists, stores the song as "Pausada" or "En curso".
    /// </summary>
    private void TogglePause(object sender, EventArgs e)
    {
        if (!isRunning || awaitingReview) return;
        pauseRequested = !pauseRequested;
        pause.Text = pauseRequested ? "Reanudar" : "Pausar";
        SetStatus(pauseRequested
            ? "Pausa solicitada. El bot se detendrá al terminar la acción actual."
            : "Automatización reanudada desde: " + currentZone + ".");
        Log(currentZone, pauseRequested ? "Pausada" : "Reanudada", "Control manual");
        MarkSong(pauseRequested ? "Pausada" : "En curso", null);
    }

    private async Task<bool> BrowserMatches(string expression)
    {
        if (useExternalEdge)
        {
            if (edge == null) return false;
            object ok = await edge.EvaluateAsync(expression);
            return ok is bool && (bool)ok;
        }
        else
        {
            string ok = await web.CoreWebView2.ExecuteScriptAsync(expression);
            // ExecuteScriptAsync returns its result as JSON, so a boolean arrives as true, while a
            // returned string arrives quoted as "true". Both forms are accepted. The external Edge
            // path receives parsed values, so only a real true counts there.
            return ok == "true" || ok == "\"true\"";
        }
    }

    /// <summary>
    /// Checks whether the page already shows the current zone's step as done for the active song;
    /// an unlisted zone always returns false.
    /// </summary>
    private async Task<bool> CurrentStageAlreadyPassed()
    {
        ReleaseData data = releases[activeReleaseIndex];
        if (currentZone == "Inicio")
            return await BrowserMatches("location.pathname.indexOf('/new_album') !== -1 && document.querySelectorAll('input[name=\"track_title\"]').length > 0");
        if (currentZone == "Detalles" || currentZone == "Créditos")
        {
            // Each credit goes through Js before being placed inside the quoted strings of the
            // script below.
            string artist = Js(data.Artist);
            string composer = Js(data.Composer);
            string producer = Js(data.Producer);
            string performer = Js(data.Performer);
            // The values of all select and input elements are joined with line breaks and each
            // credit is looked up as a substring, so a credit inside a longer field still matches.
            return await BrowserMatches(
                "(function(){var v='';var s=document.querySelectorAll('select,input');for(var i=0;i<s.length;i++){v+='\\n'+s[i].value;}" +
                "return v.indexOf('" + artist + "')>=0 && v.indexOf('" + composer + "')>=0 && v.indexOf('" + producer +
                "')>=0 && v.indexOf('" + performer + "')>=0;})();");
        }
        if (currentZone == "Portada")
            return await BrowserMatches(
                "(function(){var g=location.pathname.indexOf('/ditto_v2/new_album/')!==-1;" +
                "var m1=document.querySelector('#track_title') ? document.querySelector('#track_title').value : '';" +
                "var r1=document.querySelector('#artist_names') ? document.querySelector('#artist_names').value : '';" +
                "var a=document.querySelectorAll('label .validity-text');var p=false;for(var i=0;i<a.length;i++){if(a[i].textContent.trim()===''){p=true;}}" +
                "return g && m1==='" + Js(data.Title) + "' && r1==='" + Js(data.Artist) + "' && p;})();");
        if (currentZone == "Título de la canción" || currentZone == "Artistas")
        {
            string fieldName = currentZone == "Artistas" ? "artist_names" : "track_title";
            string expectedValue = Js(currentZone == "Artistas" ? data.Artist : data.Title);
            // Every input and textarea on the page is searched, so the expected value matches in
            // any field, not only in the named one.
            return await BrowserMatches(
                "(function(){var v='';var s=document.querySelectorAll('input,textarea');for(var i=0;i<s.length;i++){v+='\\n'+s[i].value;}" +
                "return (location.pathname.indexOf('/ditto_v2/new_album/')!==-1) && v.indexOf('" + expectedValue + "')>=0;})();");
        }
        if (currentZone == "LANZAMIENTOS USA")
        {
            // The date check runs only once the page is confirmed to be on the new-album path.
            if (!await BrowserMatches("location.pathname.indexOf('/ditto_v2/new_album/')!==-1 ? true : false"))
                return false;
            // UTC dates are converted to local time so the chosen day matches the local calendar:
            // 02:00 UTC becomes 21:00 of the day before in a zone five hours behind UTC, and that
            // earlier day is checked.
            DateTime usaTarget = data.ReleaseDate.Kind == DateTimeKind.Utc
                ? data.ReleaseDate.ToLocalTime() : data.ReleaseDate;
            // The stage counts as passed when the date is set, the consent box (if shown) is
            // checked and at least one checkbox is checked.
            return await BrowserMatches(LaunchPicker.DateScript(24, usaTarget.Year, usaTarget.Month, usaTarget.Day)
                + "(function(){var consent=document.querySelector('#album-consent-checkbox');var pick=pickDate(new Date(args.year,args.month-1,args.day),args.category,function(){return document.querySelectorAll('input[type=checkbox]:checked').length>0;});return pick.ok&&(consent?consent.checked:true)&&(pick.checkedCount>0||!!document.querySelector('input[type=checkbox]:checked'));})();");
        }
        if (currentZone == "Lanzamiento digital")
        {
            DateTime digitalTarget = data.ReleaseDate.Kind == DateTimeKind.Utc
                ? data.ReleaseDate.ToLocalTime() : data.ReleaseDate;
            // Unlike the USA step, this check has no path test and needs only the picker's ok
            // flag.
            return await BrowserMatches(LaunchPicker.DateScript(25, digitalTarget.Year, digitalTarget.Month, digitalTarget.Day)
                + "(function(){var pick=pickDate(new Date(args.year,args.month-1,args.day),args.category);return pick.ok;})();");
        }
        if (currentZone == "DROP CREDITS")
            return await BrowserMatches(
                "(function(){var u=location.pathname.indexOf('/new_album')!==-1;" +
                "var p=document.querySelector('#oc-gold-credits-product');return u && p && p.getAttribute('data-value')==='1';})();");
        return false;
    }
}
