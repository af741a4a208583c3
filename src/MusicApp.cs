/*
 * Builds the main window of a release-preparation tool and drives it from two views at once: a set
 * of WinForms controls that hold every value, and a WebView2 page that mirrors them through JSON
 * messages. Page actions arrive in MainViewMessage and are routed to the same handlers the
 * WinForms buttons use. Field changes regenerate a 1600×1600 cover, which is pushed back to the
 * page. The selected audio files feed three outputs: a text sheet export, a batch of per-song
 * covers handed to DittoWindow, and the resumption of an unfinished batch found at startup. Main
 * must pass the license check before the form exists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Reflection;

/// <summary>
/// Window that owns all release fields, the cover bitmap and the audio list, and serves both the
/// HTML view and the fallback WinForms layout.
/// </summary>
internal sealed class MusicApp : Form
{
    /// <summary>
    /// Shown in the window title, the header badge, the state message posted to the page and every
    /// saved form file.
    /// </summary>
    private const string AppVersion = "3.3.0";
    // Nueva interfaz HTML/CSS renderizada con Microsoft Edge WebView2.
    private readonly WebView2 mainView = new WebView2();
    /// <summary>
    /// One serializer instance is shared by MainViewMessage, SyncModernInterface and
    /// UpdateModernCover; its length limit is raised in the constructor.
    /// </summary>
    private readonly JavaScriptSerializer interfaceJson = new JavaScriptSerializer();
    /// <summary>
    /// Base button color; Action uses it for every button and also for the header icon square.
    /// </summary>
    private readonly Color Purple = Color.FromArgb(119, 72, 245);
    /// <summary>
    /// The starting texts of these boxes are real Text values, not placeholders;
    /// OpenDittoAutomation compares artist, composer, producer and performer against them to detect
    /// fields left unchanged.
    /// </summary>
    private readonly TextBox title = Box("Título de la canción");
    private readonly TextBox artist = Box("Nombre artístico");
    private readonly TextBox composer = Box("Compositor / letrista");
    private readonly TextBox producer = Box("Productor / ingeniero");
    private readonly TextBox performer = Box("Intérprete y función");
    private readonly TextBox label = Box("Independiente");
    private readonly TextBox stores = Box("Spotify, Apple Music, YouTube Music — Mundial");
    /// <summary>
    /// Drop lists are DropDownList style with index 0 preselected, so Text is always one of the
    /// listed items; SelectCombo and the "Sí" comparisons rely on that.
    /// </summary>
    private readonly ComboBox genre = Drop("Hip-Hop/Rap", "Pop", "Rock", "Electrónica", "Reggaetón", "R&B/Soul", "Latino", "Otro");
    private readonly ComboBox language = Drop("Español", "Inglés", "Instrumental", "Otro");
    private readonly ComboBox explicitLyrics = Drop("No", "Sí");
    private readonly ComboBox published = Drop("No", "Sí");
    private readonly ComboBox style = Drop("Nocturna", "Solar", "Neón", "Minimalista", "Vintage");
    /// <summary>
    /// Index 1 selects the external Edge mode; OpenDittoAutomation passes that as a boolean to
    /// DittoWindow.
    /// </summary>
    private readonly ComboBox browserMode = Drop("Navegador integrado", "Microsoft Edge (ventana seleccionable)");
    /// <summary>
    /// Never edited by the user: RefreshReleaseDate overwrites its value, raises its minimum and
    /// disables it, and its ValueChanged drives the date card labels.
    /// </summary>
    private readonly DateTimePicker releaseDate = new DateTimePicker();
    private readonly PictureBox cover = new PictureBox();
    private readonly Label audioName = new Label();
    // Canciones elegidas, en el orden de selección.
    private readonly List<string> audioPaths = new List<string>();
    /// <summary>
    /// Holds the last cover drawn by GenerateCover; SaveCover, UpdateModernCover and the batch loop
    /// all read this instance, and it is disposed only when a newer cover replaces it.
    /// </summary>
    private Bitmap currentCover;
    /// <summary>
    /// User-controlled variation, XORed with the title hash in GenerateCover; the variant action
    /// replaces it with the current tick count, and the batch loop sets and then restores it.
    /// </summary>
    private int seed = Environment.TickCount;

    // Punto de entrada único: primero la activación y después la ventana principal.
    [STAThread]
    private static void Main()
    {
        // Visual styles and text rendering must be configured before any window, including the
        // license dialog, is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Si la clave guardada no es válida se pide la activación antes de continuar.
        string savedKey = LicenseService.LoadKey();
        // Required by the out parameter of Check; the status text is not used here.
        string ignoredStatus;
        // A blank saved key skips Check entirely and goes straight to the activation dialog.
        bool initialValidation = !string.IsNullOrWhiteSpace(savedKey) && LicenseService.Check(savedKey, false, out ignoredStatus);
        if (!initialValidation)
        {
            // Any result other than OK ends Main without creating the main form, so the
            // application exits.
            using (LicenseWindow activation = new LicenseWindow(savedKey))
            {
                if (activation.ShowDialog() != DialogResult.OK) return;
            }
        }

        Application.Run(new MusicApp());
    }

    // Crea el formulario, la información principal y recibe los archivos del lote.
    private MusicApp()
    {
        // The application icon comes from the executable itself; if extraction fails the default
        // form icon stays.
        Text = "LorneZa · v" + AppVersion;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1120, 760);
        Size = new Size(1280, 860);
        BackColor = Color.FromArgb(13, 16, 27);
        ForeColor = Color.FromArgb(245, 241, 250);
        Font = new Font("Segoe UI", 10F);

        // Header paint draws a one-pixel bottom separator on every repaint, so it follows resizes.
        Panel header = new Panel { Dock = DockStyle.Top, Height = 126, BackColor = Color.FromArgb(18, 22, 36) };
        header.Paint += delegate (object sender, PaintEventArgs e)
        {
            using (Pen line = new Pen(Color.FromArgb(48, 56, 76)))
                e.Graphics.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        header.Controls.Add(new Label { Text = "♪", ForeColor = Color.White, BackColor = Purple, Font = new Font("Segoe UI Symbol", 28F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Size = new Size(68, 68), Location = new Point(32, 29) });
        header.Controls.Add(new Label { Text = "LORNEZA", ForeColor = Color.White, Font = new Font("Segoe UI", 23F, FontStyle.Bold), AutoSize = true, Location = new Point(120, 24) });
        header.Controls.Add(new Label { Text = "Prepara lanzamientos, portadas y distribución en un solo lugar.", ForeColor = Color.FromArgb(165, 174, 195), Font = new Font("Segoe UI", 10F), AutoSize = true, Location = new Point(123, 73) });
        Label versionBadge = new Label { Text = "IXSATRA  ·  v" + AppVersion, ForeColor = Color.FromArgb(202, 185, 255), BackColor = Color.FromArgb(42, 36, 72), Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Size = new Size(190, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(1040, 46) };
        header.Controls.Add(versionBadge);
        // Keeps the version badge 30 pixels from the header's right edge whenever the header is
        // resized.
        header.Resize += delegate { versionBadge.Left = header.ClientSize.Width - versionBadge.Width - 30; };

        Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(13, 16, 27) };
        // The grid height is fixed at 1120 pixels and docked to the top inside an auto-scrolling
        // panel, so a shorter window scrolls instead of squeezing the two columns.
        TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 1120, Padding = new Padding(30, 25, 30, 25), ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(13, 16, 27) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        // BuildForm runs here, before RefreshReleaseDate below, so the date card's ValueChanged
        // handler is already attached when the date is first set and its labels pick up that
        // value.
        grid.Controls.Add(BuildForm(), 0, 0);
        grid.Controls.Add(BuildCoverPanel(), 1, 0);
        scroll.Controls.Add(grid);
        Controls.Add(scroll);
        Controls.Add(header);

        // La vista web se inicializa de forma asíncrona con un perfil propio
        // dentro de la carpeta local del usuario.
        mainView.Dock = DockStyle.Fill;
        // The cover travels as a base64 data URL inside one JSON message, so the serializer's
        // length limit is raised to the maximum to keep it from rejecting that message.
        interfaceJson.MaxJsonLength = Int32.MaxValue;
        Controls.Add(mainView);
        // The web view fills the client area above the WinForms layout, which stays underneath as
        // the fallback shown if initialization fails.
        mainView.BringToFront();
        // Both run when the form is first shown, in this order; InitializeModernInterface is
        // async, so OfferPendingBatch runs as soon as the first await yields, before the page has
        // loaded.
        Shown += InitializeModernInterface;
        Shown += OfferPendingBatch;

        // Title, artist and style changes redraw the cover immediately; this also fires when code,
        // such as the batch loop or SetModernField, assigns these values.
        title.TextChanged += delegate { GenerateCover(); };
        artist.TextChanged += delegate { GenerateCover(); };
        style.SelectedIndexChanged += delegate { GenerateCover(); };
        // Today is the floor before the policy date is applied; RefreshReleaseDate then replaces
        // both the value and the minimum.
        releaseDate.MinDate = DateTime.Today;
        RefreshReleaseDate();

        // Revisión periódica: si cambió el día, se recalcula la fecha de lanzamiento
        // y se actualiza la interfaz.
        Timer dateTimer = new Timer { Interval = 30000 };
        // Every 30 seconds the shown date is compared with the policy date; only a difference
        // triggers a refresh and a full state push to the page.
        dateTimer.Tick += delegate
        {
            if (releaseDate.Value.Date != ReleaseDatePolicy.Current)
            {
                RefreshReleaseDate();
                SyncModernInterface();
            }
        };
        // Returning to the window, for example after a file dialog closes, reapplies the policy
        // date and resends all state to the page.
        Activated += delegate { RefreshReleaseDate(); SyncModernInterface(); };
        // The timer is a local, so closing the form is the only place it is released.
        FormClosed += delegate { dateTimer.Dispose(); };
        dateTimer.Start();

        // The first cover is drawn from the default field texts so the picture box and later page
        // are never empty.
        GenerateCover();
    }

    // Abre WebView2 con un perfil propio y carga el HTML/CSS incluido en el .exe.
    private async void InitializeModernInterface(object sender, EventArgs e)
    {
        try
        {
            // A private user-data folder under the local application data path keeps this page's
            // browser profile separate from other WebView2 hosts.
            string profileFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LorneZa",
                "InterfaceProfile");
            // A null browser folder and null options use the installed WebView2 runtime with
            // default settings.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profileFolder, null);
            await mainView.EnsureCoreWebView2Async(environment);
            // Developer tools and the default context menu are turned off so the page behaves as
            // an application surface.
            mainView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            mainView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The message handler is attached before navigation so the page's first "ready"
            // message is not lost.
            mainView.CoreWebView2.WebMessageReceived += MainViewMessage;

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LorneZaInterface.html"))
            {
                // A missing embedded page is turned into an exception so it takes the same
                // fallback path as a runtime failure.
                if (stream == null) throw new InvalidOperationException("Falta la interfaz del programa.");
                // The embedded HTML is read as UTF-8 and loaded as a string, so there is no URL or
                // file behind the page.
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    mainView.NavigateToString(reader.ReadToEnd());
            }
        }
        catch (Exception ex)
        {
            // Removing the web view uncovers the WinForms layout built in the constructor;
            // SyncModernInterface and UpdateModernCover return early when no core is present, so
            // the rest of the form keeps working.
            Controls.Remove(mainView);
            mainView.Dispose();
            MessageBox.Show("No se pudo cargar la nueva interfaz. Se abrió la vista de respaldo.\n\n" + ex.Message, "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Las acciones llegan desde el código HTML/CSS y solo acceden a funciones ya probadas.
    private void MainViewMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Every message is expected to be a JSON object with an "action" key; a missing key or
            // malformed JSON throws and is reported by the catch below.
            Dictionary<string, object> message = interfaceJson.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            string action = Convert.ToString(message["action"]);
            // "ready" is sent by the page once loaded and answered with the full state plus the
            // cover.
            if (action == "ready") { SyncModernInterface(); return; }
            if (action == "set")
            {
                // "set" carries one field name and its new value as strings; SetModernField
                // applies it to the matching control.
                string field = Convert.ToString(message["field"]);
                string value = Convert.ToString(message["value"]);
                SetModernField(field, value);
                return;
            }
            // The remaining actions call the same handlers as the WinForms buttons, passing this
            // form as sender; an unknown action name falls through and does nothing.
            if (action == "chooseAudio") ChooseAudio(this, EventArgs.Empty);
            else if (action == "variant") { seed = Environment.TickCount; GenerateCover(); }
            else if (action == "saveCover") SaveCover(this, EventArgs.Empty);
            else if (action == "saveForm") SaveForm(this, EventArgs.Empty);
            else if (action == "importForm") ImportForm(this, EventArgs.Empty);
            else if (action == "export") ExportRelease(this, EventArgs.Empty);
            else if (action == "openDitto") OpenDittoAutomation(this, EventArgs.Empty);
            else if (action == "updates") using (UpdateWindow window = new UpdateWindow()) window.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // Any exception from a routed handler, including file errors in SaveCover or
            // ExportRelease, ends here as a warning dialog rather than escaping the WebView2
            // event.
            MessageBox.Show("No se pudo completar la acción de la interfaz.\n\n" + ex.Message, "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Actualiza los mismos controles que usa el motor, manteniendo una sola fuente de verdad.
    private void SetModernField(string field, string value)
    {
        // Values are written into the WinForms controls, which remain the only store; assigning
        // title, artist or style raises their change events and so redraws and posts the cover.
        switch (field)
        {
            case "title": title.Text = value; break;
            case "artist": artist.Text = value; break;
            case "composer": composer.Text = value; break;
            case "producer": producer.Text = value; break;
            case "performer": performer.Text = value; break;
            case "label": label.Text = value; break;
            case "stores": stores.Text = value; break;
            // Combo values go through SelectCombo, so a value not present in the list leaves the
            // current selection unchanged.
            case "genre": SelectCombo(genre, value); break;
            case "language": SelectCombo(language, value); break;
            case "explicitLyrics": SelectCombo(explicitLyrics, value); break;
            case "published": SelectCombo(published, value); break;
            case "style": SelectCombo(style, value); break;
            case "browserMode": SelectCombo(browserMode, value); break;
            // The page's date value is ignored: the field only triggers a reapplication of the
            // policy date.
            case "releaseDate": RefreshReleaseDate(); break;
        }
    }

    // La fecha de lanzamiento la fija siempre la política de publicación; no se edita a mano.
    private void RefreshReleaseDate()
    {
        // Value is assigned before MinDate; afterwards the picker cannot hold any date earlier
        // than the policy date, and being disabled it cannot be changed by hand.
        releaseDate.Value = ReleaseDatePolicy.Current;
        releaseDate.MinDate = ReleaseDatePolicy.Current;
        releaseDate.Enabled = false;
    }

    // Envía toda la información a HTML/CSS sin duplicar reglas de carga, cálculo o control.
    private void SyncModernInterface()
    {
        // The policy date is reapplied first so the posted releaseDate is current even between
        // timer ticks.
        RefreshReleaseDate();
        // Before WebView2 is ready, or after the fallback, there is no page to receive messages,
        // so the date refresh above is all that happens.
        if (mainView.CoreWebView2 == null) return;
        // An anonymous object serialized with action "state"; combos send their displayed Text,
        // and only the count and first file name of the audio list are exposed.
        object data = new
        {
            action = "state",
            version = AppVersion,
            title = title.Text,
            artist = artist.Text,
            composer = composer.Text,
            producer = producer.Text,
            performer = performer.Text,
            label = label.Text,
            stores = stores.Text,
            genre = genre.Text,
            language = language.Text,
            explicitLyrics = explicitLyrics.Text,
            published = published.Text,
            style = style.Text,
            browserMode = browserMode.Text,
            releaseDate = releaseDate.Value.ToString("yyyy-MM-dd"),
            audioCount = audioPaths.Count,
            audioName = audioPaths.Count == 0 ? "" : Path.GetFileName(audioPaths[0])
        };
        mainView.CoreWebView2.PostWebMessageAsJson(interfaceJson.Serialize(data));
        // The cover follows as a separate "cover" message after the state message.
        UpdateModernCover();
    }

    // La portada visible usa la misma imagen preparada para generador y Ditto.
    private void UpdateModernCover()
    {
        // Called from GenerateCover as well, which runs during construction before WebView2
        // exists, so both checks are needed.
        if (mainView.CoreWebView2 == null || currentCover == null) return;
        // The 1600×1600 cover is scaled to 480×480 for the page; the full-size bitmap itself is
        // not modified.
        using (Bitmap preview = new Bitmap(currentCover, new Size(480, 480)))
        using (MemoryStream stream = new MemoryStream())
        {
            preview.Save(stream, ImageFormat.Jpeg);
            // The JPEG bytes are embedded as a base64 data URL, which is why interfaceJson has its
            // length limit raised.
            mainView.CoreWebView2.PostWebMessageAsJson(interfaceJson.Serialize(new { action = "cover", data = "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray()) }));
        }
    }

    // Formulario izquierdo: campos principales, generador y exportación.
    private Control BuildForm()
    {
        // Top-down flow without wrapping, so every section and field stacks in insertion order in
        // a single column.
        FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(22, 18, 16, 18), BackColor = Color.FromArgb(24, 29, 45) };

        panel.Controls.Add(Section("01  AUDIO"));
        Button audio = Action("♫  Elegir una o muchas canciones");
        audio.Click += ChooseAudio;
        panel.Controls.Add(audio);
        // Replaced by ChooseAudio with a count and the first file name once songs are chosen.
        audioName.Text = "Ningún archivo seleccionado";
        audioName.ForeColor = Color.FromArgb(170, 162, 186);
        audioName.AutoSize = true;
        audioName.Margin = new Padding(3, 4, 3, 18);
        panel.Controls.Add(audioName);

        panel.Controls.Add(Section("02  DETALLES DEL LANZAMIENTO"));
        // The title box only drives the preview cover; the batch takes each song's title from its
        // file name through CleanSongTitle.
        AddField(panel, "Título de vista previa (en el lote se toma del nombre de cada archivo)", title);
        AddField(panel, "Artista principal *", artist);
        AddField(panel, "Sello discográfico", label);
        AddField(panel, "Género principal", genre);
        AddField(panel, "Idioma", language);
        AddField(panel, "¿Contiene letra explícita?", explicitLyrics);
        AddField(panel, "¿Se publicó anteriormente?", published);

        panel.Controls.Add(Section("03  CRÉDITOS"));
        AddField(panel, "Compositor / letrista *", composer);
        AddField(panel, "Producción / ingeniería *", producer);
        AddField(panel, "Intérprete y función *", performer);

        panel.Controls.Add(Section("04  PROGRAMACIÓN"));
        // The date card replaces a normal field so the policy date is shown read-only.
        panel.Controls.Add(BuildReleaseDatePanel());
        AddField(panel, "Tiendas y territorios", stores);

        return panel;
    }

    // Panel derecho: portada de 1600×1600 y automatización al navegador elegido/Ditto.
    private Control BuildCoverPanel()
    {
        // Right column: cover preview, its style controls, and every action button.
        FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22, 18, 10, 18), BackColor = Color.FromArgb(24, 29, 45) };
        panel.Controls.Add(Section("GENERADOR DE PORTADA"));
        // The 1600-pixel cover is shown zoomed into 385 pixels; the bitmap remains full size for
        // saving.
        cover.Size = new Size(385, 385);
        cover.SizeMode = PictureBoxSizeMode.Zoom;
        cover.BackColor = Color.FromArgb(14, 18, 31);
        cover.Margin = new Padding(3, 4, 3, 15);
        panel.Controls.Add(cover);
        AddField(panel, "Estilo visual", style);
        AddField(panel, "Ventana para Ditto", browserMode);

        Button variant = Action("✦  Crear otra variante");
        // A new seed gives a different layout and possibly a different palette for the same title
        // and style, since GenerateCover mixes it with the title hash.
        variant.Click += delegate { seed = Environment.TickCount; GenerateCover(); };
        panel.Controls.Add(variant);

        Button save = Action("↓  Guardar portada JPG");
        save.BackColor = Color.FromArgb(35, 24, 55);
        save.Click += SaveCover;
        panel.Controls.Add(save);

        panel.Controls.Add(new Label { Text = "1600 × 1600 px · lista para distribución", ForeColor = Color.FromArgb(161, 151, 181), MaximumSize = new Size(385, 0), AutoSize = true, Margin = new Padding(3, 8, 3, 25) });

        Button saveForm = Action("▣  Guardar información del formulario");
        saveForm.BackColor = Color.FromArgb(35, 24, 55);
        saveForm.Click += SaveForm;
        panel.Controls.Add(saveForm);

        Button importForm = Action("↥  Importar información del formulario");
        importForm.BackColor = Color.FromArgb(48, 32, 74);
        importForm.Click += ImportForm;
        panel.Controls.Add(importForm);

        Button updates = Action("Buscar actualizaciones / Descargar");
        // The update window is modal and disposed when closed.
        updates.Click += delegate { using (UpdateWindow window = new UpdateWindow()) window.ShowDialog(this); };
        panel.Controls.Add(updates);

        Button export = Action("↗  Exportar ficha del lanzamiento");
        // Export and Ditto buttons are made taller than the default 44 pixels to stand out.
        export.Height = 48;
        export.Click += ExportRelease;
        panel.Controls.Add(export);

        Button ditto = Action("▶  ABRIR DITTO Y CARGAR");
        ditto.Height = 52;
        ditto.BackColor = Color.FromArgb(128, 48, 255);
        ditto.Click += OpenDittoAutomation;
        panel.Controls.Add(ditto);

        return panel;
    }

    // Tarjeta de solo lectura con la fecha de lanzamiento calculada automáticamente.
    private Control BuildReleaseDatePanel()
    {
        // Fixed-size card with a purple border painted on every repaint.
        Panel card = new Panel { Width = 510, Height = 118, BackColor = Color.FromArgb(31, 19, 50), Margin = new Padding(3, 2, 3, 14) };
        card.Paint += delegate(object sender, PaintEventArgs e)
        {
            using (Pen border = new Pen(Color.FromArgb(136, 72, 255), 1))
                e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
        };
        card.Controls.Add(new Label { Text = "PUBLICACIÓN PROGRAMADA", AutoSize = true, Location = new Point(16, 13), ForeColor = Color.FromArgb(187, 125, 255), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) });
        card.Controls.Add(new Label { Text = "Fecha de lanzamiento", AutoSize = true, Location = new Point(16, 37), ForeColor = Color.FromArgb(242, 238, 248), Font = new Font("Segoe UI", 10F, FontStyle.Bold) });

        Label chosenDate = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(16, 61), Size = new Size(300, 39), BackColor = Color.FromArgb(16, 9, 29), ForeColor = Color.White, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Padding = new Padding(13, 0, 0, 0) };
        Button calendarButton = new Button { Text = "▾", Location = new Point(275, 61), Size = new Size(41, 39), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(89, 35, 190), ForeColor = Color.White, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Cursor = Cursors.Hand };
        calendarButton.FlatAppearance.BorderSize = 0;
        // The long date uses Spanish culture explicitly, for example "viernes, 05 de junio",
        // regardless of system culture.
        chosenDate.Text = releaseDate.Value.ToString("dddd, dd 'de' MMMM", new System.Globalization.CultureInfo("es-ES"));

        ContextMenuStrip calendarMenu = new ContextMenuStrip { BackColor = Color.FromArgb(28, 18, 46), ShowImageMargin = false, ShowCheckMargin = false, AutoSize = false, Size = new Size(280, 250) };
        // The calendar takes its range from releaseDate at build time, before RefreshReleaseDate
        // has applied the policy date.
        MonthCalendar calendar = new MonthCalendar
        {
            MaxSelectionCount = 1,
            MinDate = DateTime.Today,
            MaxDate = releaseDate.MaxDate,
            TodayDate = releaseDate.Value,
            Location = new Point(9, 7)
        };
        calendarMenu.Items.Add(new ToolStripControlHost(calendar) { AutoSize = false, Size = new Size(260, 225), Margin = Padding.Empty, Padding = Padding.Empty });
        // Date selection stays locked: the button is disabled and shows a check mark, and the
        // label keeps the default cursor.
        calendarButton.Enabled = false;
        calendarButton.Text = "✓";
        chosenDate.Cursor = Cursors.Default;
        card.Controls.Add(chosenDate);
        card.Controls.Add(calendarButton);

        // Initial text only; the first ValueChanged replaces it with a dot and the short date.
        Label indicator = new Label { Text = "AUTO · +10 días", AutoSize = true, Location = new Point(335, 73), ForeColor = Color.FromArgb(103, 230, 178), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        card.Controls.Add(indicator);

        // Keeps both card labels in step with releaseDate; the short date uses the current culture
        // and is upper-cased, for example "● 05 JUN".
        releaseDate.ValueChanged += delegate
        {
            chosenDate.Text = releaseDate.Value.ToString("dddd, dd 'de' MMMM", new System.Globalization.CultureInfo("es-ES"));
            indicator.Text = "●  " + releaseDate.Value.ToString("dd MMM").ToUpperInvariant();
        };
        return card;
    }

    // Controles de entrada y botones principales.
    private static TextBox Box(string text)
    {
        // Text boxes start with their descriptive text as real content, 510 pixels wide to line up
        // with the combos.
        return new TextBox { Text = text, Width = 510, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(16, 21, 36), ForeColor = Color.White, Font = new Font("Segoe UI", 10F) };
    }

    private static ComboBox Drop(params string[] items)
    {
        // DropDownList blocks free typing, and selecting index 0 means Text is never empty.
        ComboBox box = new ComboBox { Width = 510, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(16, 21, 36), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F) };
        box.Items.AddRange(items);
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Section headers in the left and right columns, with extra top margin to separate groups.
    /// </summary>
    private Label Section(string text)
    {
        return new Label { Text = text, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(184, 160, 255), AutoSize = true, Margin = new Padding(3, 16, 3, 14) };
    }

    /// <summary>
    /// Adds a caption label followed by the field, giving every field the same margin and height.
    /// </summary>
    private static void AddField(FlowLayoutPanel panel, string caption, Control field)
    {
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = Color.FromArgb(204, 211, 228), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(3, 4, 3, 6) });
        field.Margin = new Padding(3, 0, 3, 14);
        field.Height = 34;
        panel.Controls.Add(field);
    }

    /// <summary>
    /// Flat purple button with lighter hover and darker pressed colors; callers override color and
    /// height where needed.
    /// </summary>
    private Button Action(string text)
    {
        Button button = new Button { Text = text, Width = 385, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = Purple, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(3, 4, 3, 9), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(141, 96, 255);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(98, 56, 220);
        return button;
    }

    // Selector de uno o varios archivos de audio; conserva el orden elegido en el lote.
    private void ChooseAudio(object sender, EventArgs e)
    {
        // Cancelling keeps the previous list; confirming replaces it entirely rather than adding
        // to it.
        using (OpenFileDialog open = new OpenFileDialog())
        {
            open.Title = "Selecciona una o muchas canciones";
            open.Filter = "Audio compatible|*.wav;*.flac;*.mp3|Todos los archivos|*.*";
            open.Multiselect = true;
            if (open.ShowDialog(this) == DialogResult.OK)
            {
                audioPaths.Clear();
                audioPaths.AddRange(open.FileNames);
                // The first file's name without extension becomes the preview title, which also
                // redraws the cover through TextChanged.
                title.Text = Path.GetFileNameWithoutExtension(audioPaths[0]);
                // Singular and plural wording both name the first file, for example "✓ 3 canciones
                // seleccionadas. Primera: a.wav".
                audioName.Text = "✓ " + audioPaths.Count + (audioPaths.Count == 1 ? " canción seleccionada: " : " canciones seleccionadas. Primera: ") + Path.GetFileName(audioPaths[0]);
                audioName.ForeColor = Color.FromArgb(8, 124, 74);
                // The page gets the new count and first name; the cover was already posted when
                // the title changed.
                SyncModernInterface();
            }
        }
    }

    // Dibuja una portada 1600×1600 con paletas, geometría y tipografía distintas por estilo.
    private void GenerateCover()
    {
        // A new bitmap is drawn each time; the previous one is swapped out and disposed only after
        // drawing finishes.
        Bitmap bitmap = new Bitmap(1600, 1600);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Cada título, mezclado con la variación manual, escoge uno de los
            // diferentes estilos internos conservando la selección del usuario.
            int generatedSeed = seed ^ StableSeed(Safe(title.Text, "TU CANCIÓN"));
            Random random = new Random(generatedSeed);
            // The C# remainder keeps the sign of the seed, so it ranges from -15 to 15 and the
            // absolute value gives a design from 0 to 15.
            int design = Math.Abs(generatedSeed % 16);

            // Cada estilo visual tiene automáticamente dos paletas. Cambiar de
            // canción o presionar “Crear otra variante” alterna entre ellas.
            Color[] palette = Palette(style.SelectedIndex, design);
            // The gradient angle steps 19 degrees per design, from 20 degrees for design 0 to 305
            // for design 15.
            float angle = 20F + design * 19F;
            using (LinearGradientBrush background = new LinearGradientBrush(new Rectangle(0, 0, 1600, 1600), palette[0], palette[1], angle))
                g.FillRectangle(background, 0, 0, 1600, 1600);

            // The pattern consumes numbers from the seeded Random in a fixed order, so changing
            // that order changes every cover produced for a given seed.
            DrawAutomaticPattern(g, random, palette, design);
            using (Pen border = new Pen(Color.FromArgb(220, Color.White), 7))
                g.DrawRectangle(border, 120, 120, 1360, 1360);

            // Artist line centered at y 375, title in the middle band, and the current calendar
            // year at the bottom; the year comes from the clock, not from the release date.
            DrawCentered(g, Safe(artist.Text, "ARTISTA").ToUpperInvariant(), new Font("Segoe UI", 70F, FontStyle.Bold), 250);
            DrawFittedTitle(g, Safe(title.Text, "TU CANCIÓN").ToUpperInvariant());
            DrawCentered(g, "SINGLE · " + DateTime.Now.Year, new Font("Segoe UI", 40F, FontStyle.Bold), 1370);
        }
        // The old cover is released before the new one is assigned, so the field always points at
        // the latest bitmap.
        if (currentCover != null) currentCover.Dispose();
        currentCover = bitmap;
        cover.Image = currentCover;
        UpdateModernCover();
    }

    // Cada estilo tiene dos paletas base; la variación alterna entre ellas.
    private static Color[] Palette(int styleIndex, int variation)
    {
        // Ten palettes, two per style, each as dark or base color, second gradient color and
        // accent color; index 2 is the color used by every pattern.
        Color[][] palettes = new Color[10][];
        palettes[0] = new[] { Color.FromArgb(7, 9, 30), Color.FromArgb(91, 33, 182), Color.FromArgb(239, 85, 201) };
        palettes[1] = new[] { Color.FromArgb(9, 24, 51), Color.FromArgb(0, 104, 139), Color.FromArgb(67, 233, 188) };
        palettes[2] = new[] { Color.FromArgb(255, 138, 0), Color.FromArgb(229, 46, 113), Color.FromArgb(255, 240, 168) };
        palettes[3] = new[] { Color.FromArgb(255, 75, 31), Color.FromArgb(255, 190, 11), Color.FromArgb(255, 245, 201) };
        palettes[4] = new[] { Color.FromArgb(0, 21, 46), Color.FromArgb(0, 180, 170), Color.FromArgb(251, 55, 255) };
        palettes[5] = new[] { Color.FromArgb(27, 5, 75), Color.FromArgb(255, 0, 128), Color.FromArgb(0, 240, 255) };
        palettes[6] = new[] { Color.FromArgb(238, 233, 223), Color.FromArgb(212, 163, 115), Color.FromArgb(33, 53, 71) };
        palettes[7] = new[] { Color.FromArgb(226, 232, 240), Color.FromArgb(100, 116, 139), Color.FromArgb(15, 23, 42) };
        palettes[8] = new[] { Color.FromArgb(38, 26, 22), Color.FromArgb(180, 92, 53), Color.FromArgb(228, 199, 141) };
        palettes[9] = new[] { Color.FromArgb(45, 27, 14), Color.FromArgb(125, 78, 36), Color.FromArgb(244, 211, 148) };
        // The style index is clamped to 0–4, doubled and offset by the variation's parity: style 2
        // (Neón) with design 7 picks palette 5.
        return palettes[Math.Max(0, Math.Min(styleIndex, 4)) * 2 + (variation % 2)];
    }

    private static int StableSeed(string value)
    {
        // Overflow wraps instead of throwing, so long titles still hash; for "A" the result is 23
        // × 31 + 65 = 778.
        unchecked
        {
            int result = 23;
            // The text is upper-cased first, so titles differing only in letter case give the same
            // seed.
            foreach (char ch in value.ToUpperInvariant()) result = (result * 31) + ch;
            return result;
        }
    }

    // Composiciones visuales: cada canción usa una distinta. El texto se dibuja
    // después, encima del patrón.
    private static void DrawAutomaticPattern(Graphics g, Random random, Color[] palette, int design)
    {
        // Sixteen design numbers map to fifteen drawings, since 0 and 1 share the circles pattern;
        // all shapes use the accent color with partial alpha.
        if (design == 0 || design == 1)
        {
            // Tipos 1-2. Círculos translúcidos de distintos tamaños.
            for (int i = 0; i < 22; i++)
            {
                // Circle positions start up to 180 pixels outside the canvas so shapes bleed off
                // the edges.
                int size = random.Next(100, 620);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(random.Next(18, 72), palette[2])))
                    g.FillEllipse(brush, random.Next(-180, 1480), random.Next(-180, 1480), size, size);
            }
        }
        else if (design == 2)
        {
            // Tipo 3. Líneas diagonales paralelas.
            using (Pen pen = new Pen(Color.FromArgb(75, palette[2]), 34))
                for (int x = -1200; x < 1900; x += 190) g.DrawLine(pen, x, 0, x + 1200, 1600);
        }
        else if (design == 3)
        {
            // Tipo 4. Mosaico de rectángulos translúcidos.
            for (int i = 0; i < 16; i++)
            {
                int w = random.Next(180, 700), h = random.Next(80, 330);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(random.Next(22, 70), palette[2])))
                    g.FillRectangle(brush, random.Next(-100, 1450), random.Next(-100, 1500), w, h);
            }
        }
        else if (design == 4)
        {
            // Tipo 5. Anillos concéntricos.
            PointF center = new PointF(random.Next(520, 1080), random.Next(520, 1080));
            using (Pen pen = new Pen(Color.FromArgb(90, palette[2]), 22))
                for (int r = 100; r < 1100; r += 115) g.DrawEllipse(pen, center.X - r, center.Y - r, r * 2, r * 2);
        }
        else if (design == 5)
        {
            // Tipo 6. Prisma: triángulos de baja opacidad.
            for (int i = 0; i < 14; i++)
            {
                // Each triangle's corners are drawn from ranges shifted toward different sides, so
                // triangles tend to span the canvas.
                PointF[] triangle = new[] { new PointF(random.Next(-100, 1500), random.Next(-100, 1500)), new PointF(random.Next(100, 1600), random.Next(-100, 1500)), new PointF(random.Next(-100, 1500), random.Next(100, 1600)) };
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(random.Next(18, 58), palette[2]))) g.FillPolygon(brush, triangle);
            }
        }
        else if (design == 6)
        {
            // Tipo 7. Ondas suaves distribuidas por toda la portada.
            using (Pen pen = new Pen(Color.FromArgb(85, palette[2]), 16))
            for (int y = 80; y < 1600; y += 115)
            {
                PointF[] curve = new PointF[17];
                // Seventeen points every 100 pixels cover x from 0 to 1600; the sine phase depends
                // on the row, so neighboring waves are offset rather than identical.
                for (int i = 0; i < curve.Length; i++) curve[i] = new PointF(i * 100, y + (float)Math.Sin((i + y / 115.0) * .9) * 55);
                g.DrawCurve(pen, curve);
            }
        }
        else if (design == 7)
        {
            // Tipo 8. Cruces dispersas.
            using (Pen pen = new Pen(Color.FromArgb(78, palette[2]), 10))
            for (int i = 0; i < 38; i++)
            {
                int x = random.Next(0, 1600), y = random.Next(0, 1600), len = random.Next(80, 330);
                // Each cross is two lines of equal half-length around a random point.
                g.DrawLine(pen, x - len, y, x + len, y); g.DrawLine(pen, x, y - len, x, y + len);
            }
        }
        else if (design == 8)
        {
            // Tipo 9. Partículas dispersas.
            for (int i = 0; i < 145; i++)
            {
                int size = random.Next(4, 28);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(random.Next(32, 150), palette[2]))) g.FillEllipse(brush, random.Next(0, 1600), random.Next(0, 1600), size, size);
            }
        }
        else if (design == 9)
        {
            // Tipo 10. Rejilla fina.
            using (Pen pen = new Pen(Color.FromArgb(58, palette[2]), 8))
            {
                // Grid spacing is random between 112 and 169 pixels, with lines starting 100
                // pixels before the edge so none starts exactly at zero.
                int grid = random.Next(112, 170);
                for (int x = -100; x < 1700; x += grid) g.DrawLine(pen, x, 0, x, 1600);
                for (int y = -100; y < 1700; y += grid) g.DrawLine(pen, 0, y, 1600, y);
            }
        }
        else if (design == 10)
        {
            // Tipo 11. Espiral discreta.
            Point center = new Point(random.Next(540, 1060), random.Next(540, 1060));
            // Arcs grow by 135 pixels per ring, each with its own random start angle and sweep,
            // giving a broken spiral look.
            using (Pen pen = new Pen(Color.FromArgb(76, palette[2]), 18))
                for (int r = 220; r < 1600; r += 135)
                    g.DrawArc(pen, center.X - r, center.Y - r, r * 2, r * 2, random.Next(0, 80), random.Next(100, 230));
        }
        else if (design == 11)
        {
            // Tipo 12. Trazos en forma de papel/plumón.
            for (int i = 0; i < 19; i++)
            {
                PointF origin = new PointF(random.Next(-120, 1720), random.Next(-120, 1720));
                int w = random.Next(180, 600);
                int h = random.Next(50, 180);
                // Each stroke is a thin triangle: a random origin, a point offset right and down,
                // and a point far below the origin.
                PointF[] stroke = new[] { origin, new PointF(origin.X + w, origin.Y + h), new PointF(origin.X + random.Next(-70, 100), origin.Y + random.Next(260, 780)) };
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(random.Next(24, 82), palette[2]))) g.FillPolygon(brush, stroke);
            }
        }
        else if (design == 12)
        {
            // Tipo 13. Brisa / estrella.
            Point center = new Point(random.Next(560, 1040), random.Next(560, 1040));
            for (int i = 0; i < 25; i++)
            {
                // 25 evenly spaced rays with a small random jitter, each 1300 pixels long, so
                // every ray reaches beyond the canvas.
                double angle = Math.PI * 2 * i / 25 + random.NextDouble() * .12;
                Point p = new Point(center.X + (int)(Math.Cos(angle) * 1300), center.Y + (int)(Math.Sin(angle) * 1300));
                using (Pen pen = new Pen(Color.FromArgb(random.Next(20, 65), palette[2]), random.Next(16, 45))) g.DrawLine(pen, center, p);
            }
        }
        else if (design == 13)
        {
            // Tipo 14. Red de malla.
            for (int y = 60; y < 1700; y += 180)
            for (int x = 30; x < 1700; x += 210)
            {
                int size = random.Next(55, 120);
                PointF[] hex = new PointF[6];
                // Hexagon corners every 60 degrees around the grid point, with a random radius per
                // cell.
                for (int p = 0; p < 6; p++) { double a = Math.PI / 3 * p; hex[p] = new PointF(x + (float)Math.Cos(a) * size, y + (float)Math.Sin(a) * size); }
                using (Pen pen = new Pen(Color.FromArgb(random.Next(25, 70), palette[2]), 9)) g.DrawPolygon(pen, hex);
            }
        }
        else if (design == 14)
        {
            // Tipo 15. Explosión radial.
            Point center = new Point(800, 800);
            using (Pen pen = new Pen(Color.FromArgb(62, palette[2]), 13))
                for (int i = 0; i < 70; i++)
                {
                    double a = Math.PI * 2 * i / 70;
                    // Seventy rays from the center, each starting between 230 and 469 pixels out
                    // and ending between 800 and 1349.
                    int r1 = random.Next(230, 470), r2 = random.Next(800, 1350);
                    g.DrawLine(pen, center.X + (float)Math.Cos(a) * r1, center.Y + (float)Math.Sin(a) * r1, center.X + (float)Math.Cos(a) * r2, center.Y + (float)Math.Sin(a) * r2);
                }
        }
        else
        {
            // Tipo 16. Red orgánica: todos los nodos y líneas quedan dentro de la portada.
            PointF[] nodes = new PointF[28];
            // Node coordinates stay between 80 and 1519, so nodes and their 11-pixel dots remain
            // inside the cover.
            for (int i = 0; i < nodes.Length; i++) nodes[i] = new PointF(random.Next(80, 1520), random.Next(80, 1520));
            using (Pen pen = new Pen(Color.FromArgb(68, palette[2]), 7))
                for (int i = 0; i < nodes.Length - 1; i += 2) g.DrawLine(pen, nodes[i], nodes[i + 1]);
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(165, palette[2])))
                foreach (PointF p in nodes) g.FillEllipse(brush, p.X - 11, p.Y - 11, 22, 22);
        }
    }

    private static void DrawCentered(Graphics g, string text, Font font, float y)
    {
        // The caller's font is disposed here, so callers must pass a new Font that they do not
        // reuse.
        using (font)
        using (SolidBrush brush = new SolidBrush(Color.White))
        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(text, font, brush, new RectangleF(140, y, 1320, 250), format);
    }

    // El título se calcula con un ancho seguro y se dibuja píxel por píxel.
    // Canciones cortas o extensas siempre quedan alineadas al centro exacto.
    private static void DrawFittedTitle(Graphics g, string text)
    {
        // The title band runs from x 190 to 1410 and y 500 to 1140.
        RectangleF safeArea = new RectangleF(190F, 500F, 1220F, 640F);
        float size = 164F;
        Font font = null;
        List<string> lines = null;
        // Sizes are tried from 164 pixels down in steps of 6, so the smallest tried is 62; the
        // first size whose wrap gives at most four lines within 640 pixels of height wins.
        while (size >= 58F)
        {
            Font candidate = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
            List<string> candidateLines = WrapTitleLines(g, text, candidate, safeArea.Width);
            // Lines are packed at 80% of the font height, for example 150 pixels per line when
            // GetHeight returns 187.5.
            float lineHeight = candidate.GetHeight(g) * .8F;
            bool fits = candidateLines.Count <= 4 && candidateLines.Count * lineHeight <= safeArea.Height;
            if (fits)
            {
                font = candidate;
                lines = candidateLines;
                break;
            }
            // Rejected sizes are disposed immediately; only the accepted font survives the loop.
            candidate.Dispose();
            size -= 6F;
        }
        // When no size fits, 58 pixels is used anyway, even if the lines then exceed the band.
        if (font == null)
        {
            font = new Font("Segoe UI", 58F, FontStyle.Bold, GraphicsUnit.Pixel);
            lines = WrapTitleLines(g, text, font, safeArea.Width);
        }

        using (font)
        using (SolidBrush brush = new SolidBrush(Color.White))
        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.None })
        {
            float lineHeight = font.GetHeight(g) * .8F;
            float totalHeight = lines.Count * lineHeight;
            // The block is centered vertically: two lines of 150 pixels give 300 total and a start
            // at 500 + (640 − 300) / 2 = 670.
            float y = safeArea.Top + (safeArea.Height - totalHeight) / 2F;
            for (int i = 0; i < lines.Count; i++)
                g.DrawString(lines[i], font, brush, new RectangleF(safeArea.Left, y + i * lineHeight, safeArea.Width, lineHeight * 1.15F), format);
        }
    }

    private static List<string> WrapTitleLines(Graphics g, string text, Font font, float maxWidth)
    {
        // Splitting on spaces with empty entries removed means repeated spaces collapse into
        // single separators.
        string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        List<string> lines = new List<string>();
        string current = "";
        foreach (string word in words)
        {
            string candidate = current.Length == 0 ? word : current + " " + word;
            // Greedy wrap: a word moves to a new line only if the current line already has text,
            // so a single word wider than the band keeps its own line unsplit.
            if (current.Length > 0 && g.MeasureString(candidate, font).Width > maxWidth)
            {
                lines.Add(current);
                current = word;
            }
            else current = candidate;
        }
        if (current.Length > 0) lines.Add(current);
        // Only reached for text with no words; callers pass trimmed text or the fallback, so this
        // keeps the list from being empty.
        if (lines.Count == 0) lines.Add("TU CANCIÓN");
        return lines;
    }

    // Guarda en JPG la imagen con el nombre tomado del título.
    private void SaveCover(object sender, EventArgs e)
    {
        using (SaveFileDialog save = new SaveFileDialog())
        {
            save.Title = "Guardar portada";
            save.Filter = "Imagen JPG|*.jpg";
            // The suggested name is the trimmed title with invalid file name characters replaced,
            // or "portada" when the title is blank.
            save.FileName = CleanName(Safe(title.Text, "portada")) + ".jpg";
            if (save.ShowDialog(this) == DialogResult.OK)
            {
                // Saves the full 1600×1600 cover, not the reduced page preview.
                currentCover.Save(save.FileName, ImageFormat.Jpeg);
                MessageBox.Show("Portada guardada correctamente.", "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    // Guarda todos los datos actuales del formulario. No incluye rutas de canciones;
    // así se puede volver a elegir el audio sin mezclar una configuración con otra.
    private void SaveForm(object sender, EventArgs e)
    {
        // The policy date is reapplied so the stored date is current at save time.
        RefreshReleaseDate();
        // The title and audio paths are not stored, so a saved form describes shared release data
        // for any batch.
        SavedFormData data = new SavedFormData
        {
            Version = AppVersion,
            Artist = artist.Text,
            Composer = composer.Text,
            Producer = producer.Text,
            Performer = performer.Text,
            Label = label.Text,
            Stores = stores.Text,
            Genre = genre.Text,
            Language = language.Text,
            ExplicitLyrics = explicitLyrics.Text,
            Published = published.Text,
            Style = style.Text,
            BrowserMode = browserMode.Text,
            ReleaseDate = releaseDate.Value.Date
        };
        using (SaveFileDialog save = new SaveFileDialog())
        {
            save.Title = "Guardar información del formulario";
            save.Filter = "Formulario de LorneZa|*.lorneza.json|Archivo JSON|*.json";
            save.FileName = "configuracion-lorneza.lorneza.json";
            if (save.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Written with a UTF-8 encoding without byte order mark.
                File.WriteAllText(save.FileName, new JavaScriptSerializer().Serialize(data), new UTF8Encoding(false));
                MessageBox.Show("La información del formulario se guardó correctamente.", "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo guardar el formulario.\n\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    // Importa el formulario guardado y actualiza la portada. No cambia canciones ya elegidas.
    private void ImportForm(object sender, EventArgs e)
    {
        using (OpenFileDialog open = new OpenFileDialog())
        {
            open.Title = "Importar información del formulario";
            // The filter also accepts an ".stmform.json" extension and any JSON file; content is
            // checked only by deserialization.
            open.Filter = "Formulario de LorneZa|*.lorneza.json;*.stmform.json;*.json|Todos los archivos|*.*";
            if (open.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                SavedFormData data = new JavaScriptSerializer().Deserialize<SavedFormData>(File.ReadAllText(open.FileName, System.Text.Encoding.UTF8));
                // Empty or "null" JSON deserializes to null and is turned into an error shown by
                // the catch below.
                if (data == null) throw new InvalidDataException("El archivo no contiene un formulario válido.");
                // Missing text fields clear the boxes to empty, which later fails the batch checks
                // until they are filled.
                artist.Text = data.Artist ?? "";
                composer.Text = data.Composer ?? "";
                producer.Text = data.Producer ?? "";
                performer.Text = data.Performer ?? "";
                label.Text = data.Label ?? "";
                stores.Text = data.Stores ?? "";
                // Combo values that are blank or not in the list leave the current choice in
                // place.
                SelectCombo(genre, data.Genre);
                SelectCombo(language, data.Language);
                SelectCombo(explicitLyrics, data.ExplicitLyrics);
                SelectCombo(published, data.Published);
                SelectCombo(style, data.Style);
                SelectCombo(browserMode, data.BrowserMode);
                // The stored date is not applied; the policy date always wins over the file.
                RefreshReleaseDate();
                // The cover is regenerated because style or artist may have changed; the title and
                // song list are left as they were.
                GenerateCover();
                SyncModernInterface();
                MessageBox.Show("La configuración del formulario se importó correctamente. Las canciones seleccionadas no fueron modificadas.", "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo importar el formulario. Revisa que sea un archivo guardado por este programa.\n\n" + ex.Message, "Archivo no válido", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Whitespace or an unknown value is ignored; only an exact match against a whole item changes
    /// the selection.
    /// </summary>
    private static void SelectCombo(ComboBox combo, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        int index = combo.FindStringExact(value);
        if (index >= 0) combo.SelectedIndex = index;
    }

    // Genera una ficha de texto con los datos del lote y la lista de canciones.
    private void ExportRelease(object sender, EventArgs e)
    {
        RefreshReleaseDate();
        // Both the audio check and the title and artist check run before anything is built; the
        // unchanged default texts count as filled.
        if (audioPaths.Count == 0) { MessageBox.Show("Selecciona primero una o muchas canciones.", "Falta el audio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(artist.Text))
        { MessageBox.Show("Completa el título y el artista.", "Faltan datos", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        StringBuilder ficha = new StringBuilder();
        ficha.AppendLine("LOTE DE LANZAMIENTOS")
             .AppendLine()
             .AppendLine("Cantidad: " + audioPaths.Count)
             .AppendLine("Artista: " + artist.Text)
             .AppendLine("Sello: " + label.Text)
             .AppendLine("Género: " + genre.Text)
             .AppendLine("Idioma: " + language.Text)
             .AppendLine("Letra explícita: " + explicitLyrics.Text)
             .AppendLine("Publicado anteriormente: " + published.Text)
             .AppendLine("Compositor / letrista: " + composer.Text)
             .AppendLine("Producción / ingeniería: " + producer.Text)
             .AppendLine("Intérprete: " + performer.Text)
             .AppendLine("Fecha de lanzamiento: " + releaseDate.Value.ToString("yyyy-MM-dd"))
             .AppendLine("Tiendas y territorios: " + stores.Text)
             .AppendLine()
             .AppendLine("CANCIONES:");
        // Each song line shows the file name without extension, then the full path, for example "-
        // track | C:\music\track.wav".
        foreach (string audioPath in audioPaths) ficha.AppendLine("- " + Path.GetFileNameWithoutExtension(audioPath) + " | " + audioPath);
        using (SaveFileDialog save = new SaveFileDialog())
        {
            save.Title = "Guardar ficha del lanzamiento";
            save.Filter = "Documento de texto|*.txt";
            // The title was checked non-blank above, so the suggested name always has text before
            // " - ficha.txt".
            save.FileName = CleanName(title.Text) + " - ficha.txt";
            if (save.ShowDialog(this) == DialogResult.OK)
            {
                // Encoding.UTF8 writes a byte order mark at the start of the sheet, unlike the
                // form file.
                File.WriteAllText(save.FileName, ficha.ToString(), Encoding.UTF8);
                MessageBox.Show("Ficha guardada correctamente.", "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    // Prepara todos los JPG en orden y abre la ventana de carga en Ditto.
    private void OpenDittoAutomation(object sender, EventArgs e)
    {
        if (audioPaths.Count == 0)
        {
            MessageBox.Show("Selecciona primero una o muchas canciones.", "Falta el audio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The artist and all three credits must be non-blank and differ from the starting texts of
        // their boxes; the title is not checked here.
        if (string.IsNullOrWhiteSpace(artist.Text) || artist.Text == "Nombre artístico"
            || string.IsNullOrWhiteSpace(composer.Text) || string.IsNullOrWhiteSpace(producer.Text) || string.IsNullOrWhiteSpace(performer.Text)
            || composer.Text == "Compositor / letrista" || producer.Text == "Productor / ingeniero" || performer.Text == "Intérprete y función")
        {
            MessageBox.Show("Completa el título, artista y todos los créditos antes de abrir la carga automática.", "Faltan datos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The batch loop temporarily overwrites title and seed to draw each song's cover, so both
        // are captured first and restored after the loop.
        List<ReleaseData> releases = new List<ReleaseData>();
        string originalTitle = title.Text;
        int originalSeed = seed;
        int variation = 0;
        // One design number per song, in shuffled cycles of 16, produced before the loop so
        // skipped songs do not consume entries.
        List<int> randomCoverStyles = BuildRandomCoverStyles(audioPaths.Count);
        foreach (string audioPath in audioPaths)
        {
            // Files that no longer exist are dropped silently; only files whose names lack letters
            // produce a warning.
            if (!File.Exists(audioPath)) continue;
            string songTitle = CleanSongTitle(Path.GetFileNameWithoutExtension(audioPath));
            if (songTitle.Length == 0)
            {
                MessageBox.Show("El archivo “" + Path.GetFileName(audioPath) + "” no tiene letras para formar un título. Se omitirá del lote.", "Título no válido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }

            // Cada canción mezcla su título con un estilo aleatorio reservado para el lote.
            seed = StableSeed(songTitle) ^ randomCoverStyles[variation];
            // The title is set after the seed, so the cover redraw triggered by TextChanged
            // already uses the new seed; the explicit call follows.
            title.Text = songTitle;
            GenerateCover();
            // Each cover goes to a uniquely named JPEG in the temp folder; the path is carried in
            // the release data.
            string coverPath = Path.Combine(Path.GetTempPath(), "LorneZa-" + Guid.NewGuid().ToString("N") + ".jpg");
            currentCover.Save(coverPath, ImageFormat.Jpeg);
            // Text fields are trimmed, a blank label becomes "Independent", the two yes/no combos
            // become booleans, and the date is taken straight from the policy.
            releases.Add(new ReleaseData { AudioPath = audioPath, CoverPath = coverPath, Title = songTitle, Artist = Safe(artist.Text, ""), Label = Safe(label.Text, "Independent"), Genre = genre.Text, Language = language.Text, ExplicitLyrics = explicitLyrics.Text == "Sí", PublishedBefore = published.Text == "Sí", Composer = composer.Text.Trim(), Producer = producer.Text.Trim(), Performer = performer.Text.Trim(), ReleaseDate = ReleaseDatePolicy.Current });
            // Advances only for songs that were kept, so reserved designs are used in order
            // without gaps.
            variation++;
        }
        title.Text = originalTitle;
        seed = originalSeed;
        // Redrawing with the restored title and seed returns the preview to what it showed before
        // the batch.
        GenerateCover();

        // Every song may have been skipped for a missing file or a title without letters; then no
        // window opens.
        if (releases.Count == 0)
        {
            MessageBox.Show("No se encontró ninguna canción válida.", "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Abre la ventana de carga con el navegador elegido.
        new DittoWindow(releases, browserMode.SelectedIndex == 1, null, null).Show(this);
    }

    // Ofrece continuar un lote que quedó incompleto en una sesión anterior.
    private void OfferPendingBatch(object sender, EventArgs e)
    {
        // No recovery file means nothing to offer; the check runs before Load is attempted.
        if (!File.Exists(BatchRecovery.FilePath)) return;
        BatchRecovery recovery = BatchRecovery.Load();
        // A null load is treated as a damaged file; archiving renames it with a timestamp suffix
        // so a new batch can start while the data remains on disk.
        if (recovery == null)
        {
            DialogResult archive = MessageBox.Show("El archivo de recuperación del lote está dañado. ¿Quieres archivarlo para poder iniciar otro lote? Se conservará una copia para revisión.", "Recuperación del lote", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (archive == DialogResult.Yes)
            {
                try { File.Move(BatchRecovery.FilePath, BatchRecovery.FilePath + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "No se pudo archivar", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
            return;
        }
        while (recovery.ActiveIndex < recovery.States.Length && (recovery.States[recovery.ActiveIndex] == "Completada" || recovery.States[recovery.ActiveIndex] == "Omitida")) recovery.ActiveIndex++;
        // If every song was completed or omitted, the record is closed with Complete and the user
        // is told no work remains.
        if (recovery.ActiveIndex >= recovery.Releases.Count)
        {
            recovery.Complete();
            MessageBox.Show("El lote anterior ya estaba terminado. Su punto de recuperación se cerró correctamente.", "Lote completado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A song still pending has its stored URL cleared, so resuming does not reopen a page from
        // before that song started.
        if (recovery.States[recovery.ActiveIndex] == "Pendiente") recovery.ActiveUrl = null;
        // The advanced index and cleared URL are saved before the question, so they persist
        // whatever the user answers.
        recovery.Save();
        DialogResult result = MessageBox.Show(this, "Hay un lote pendiente de " + recovery.Releases.Count + " canciones. La canción activa era “" + recovery.Releases[recovery.ActiveIndex].Title + "” (" + recovery.ActiveZone + ").\n\n¿Quieres abrirlo para continuar? No se creará un lanzamiento nuevo automáticamente.", "Recuperar lote anterior", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Declining leaves the saved record as it is; accepting reuses the stored releases and
        // browser mode and passes the recovery object into the window.
        if (result == DialogResult.Yes) new DittoWindow(recovery.Releases, recovery.ExternalEdge, null, recovery).Show(this);
    }

    // Devuelve el texto sin espacios sobrantes o el valor por omisión si está vacío.
    private static string Safe(string value, string fallback)
    {
        // Whitespace-only counts as empty; otherwise the value is trimmed, for example "  Luna "
        // becomes "Luna".
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    // Normaliza el nombre local para que Ditto reciba un título válido con
    // separación correcta entre palabras. Dígitos y símbolos se usan como
    // separadores y el número no se conserva en el título publicado.
    internal static string CleanSongTitle(string filename)
    {
        StringBuilder result = new StringBuilder();
        bool pendingSeparator = false;
        // Any run of non-letters becomes at most one space, and only between letters:
        // "01_mi-cancion2" becomes "mi cancion", and a name with no letters gives an empty string.
        foreach (char ch in filename ?? "")
        {
            if (char.IsLetter(ch))
            {
                if (pendingSeparator && result.Length > 0) result.Append(' ');
                result.Append(ch);
                pendingSeparator = false;
            }
            else
            {
                pendingSeparator = true;
            }
        }
        return result.ToString();
    }

    // Reserva las 16 fórmulas en orden aleatorio dentro de cada ciclo de 16
    // canciones. Así un lote grande no dibuja sus portadas con el mismo
    // patrón, pero tampoco se repite un estilo antes de usar los 16 disponibles.
    private static List<int> BuildRandomCoverStyles(int count)
    {
        List<int> styles = new List<int>();
        // The random source mixes the tick count with a GUID hash so batches started in quick
        // succession still get different orders.
        Random random = new Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        // Whole cycles are added, so the list can be longer than requested: 20 songs get 32
        // entries, and a count of zero returns an empty list.
        while (styles.Count < count)
        {
            List<int> cycle = new List<int>();
            for (int i = 0; i < 16; i++) cycle.Add(i);
            // Fisher–Yates shuffle of 0–15, so each cycle contains every design once in random
            // order.
            for (int i = cycle.Count - 1; i > 0; i--)
            {
                int other = random.Next(i + 1);
                int temp = cycle[i]; cycle[i] = cycle[other]; cycle[other] = temp;
            }
            styles.AddRange(cycle);
        }
        return styles;
    }

    private static string CleanName(string value)
    {
        // Each character invalid in file names becomes a dash, for example "Luz: Parte 1?" becomes
        // "Luz- Parte 1-".
        foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
        return value;
    }
}
