/*
 * Runs whole upload batches against a local portal server and checks what that server recorded.
 * Each test starts a Portal, opens the main window through Ui.OpenMain and fills it with Fill. It
 * then opens a DittoWindow and waits for its browser connection before clicking through the batch.
 * The order matters because the DittoWindow's releases are built from the main window's fields
 * when it opens. After BatchEnd, the tests read the orders from the portal's ledger, the song
 * states from the songStates list and the checkpoint file at BatchRecovery.FilePath. Ui.Seen,
 * which collects every message box text, is the shared channel for progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The assembly attribute above runs the test classes one at a time. They depend on that: Ui has a
/// single UI thread and Seen list, and Portal sets process-wide environment variables and deletes
/// the one checkpoint file.
/// </summary>
public class BatchTests
{
    /// <summary>
    /// Writes straight into the main window's private fields instead of typing. The songs go into
    /// audioPaths directly, so no file dialog opens. JobTests shows that browserMode index 1 makes
    /// the DittoWindow's useExternalEdge true. Genre and language are left untouched here.
    /// </summary>
    static void Fill(MusicApp app, List<string> songs)
    {
        ((TextBox)Ui.Field(app, "artist")).Text = "Luna Norte";
        ((TextBox)Ui.Field(app, "composer")).Text = "Ana Ruiz";
        ((TextBox)Ui.Field(app, "producer")).Text = "Beto Sanz";
        ((TextBox)Ui.Field(app, "performer")).Text = "Luna Norte, voz";
        ((ComboBox)Ui.Field(app, "browserMode")).SelectedIndex = 1;
        ((List<string>)Ui.Field(app, "audioPaths")).AddRange(songs);
    }

    /// <summary>
    /// Takes the most recently opened DittoWindow, or null when none is open, which lets Ui.Until
    /// poll for one.
    /// </summary>
    static DittoWindow Ditto() { return Application.OpenForms.OfType<DittoWindow>().LastOrDefault(); }

    static async Task<DittoWindow> OpenConnected(Func<DittoWindow> open)
    {
        // The open delegate runs on the UI thread and must return the window whose status label is
        // watched.
        DittoWindow window = open();
        // Allows up to 90 s for the status label to report the browser connection before any batch
        // button is pressed.
        await Ui.Until(() => ((Label)Ui.Field(window, "status")).Text.StartsWith("Conectado con Microsoft Edge"), 90, "Edge connection");
        return window;
    }

    /// <summary>The batch has shown its summary and reset the window.</summary>
    static Task BatchEnd(DittoWindow window)
    {
        // Both conditions must hold: the summary message was shown and the window's isRunning
        // field reads false. Because Ui.OpenMain clears Seen, a summary left over from an earlier
        // test cannot satisfy this.
        return Ui.Until(() => Ui.Seen.Any(m => m.StartsWith("Se procesaron")) && !(bool)Ui.Field(window, "isRunning"), 400, "batch end");
    }

    /// <summary>
    /// Turns any enumerable JSON array value from a ledger order into its items' strings so it can
    /// be compared with a string array.
    /// </summary>
    static string[] Texts(object list) { return ((System.Collections.IEnumerable)list).Cast<object>().Select(x => x.ToString()).ToArray(); }

    static string[] States(DittoWindow window)
    {
        // Each item reads as "position. state · title", for example "1. Completada · Primera Luz".
        return ((ListBox)Ui.Field(window, "songStates")).Items.Cast<object>().Select(x => x.ToString()).ToArray();
    }

    /// <summary>
    /// Two songs go through the full automatic run. Each must produce one order, in input order,
    /// carrying the shared credits and the current release date.
    /// </summary>
    [Fact]
    public void TwoSongBatchProcessesBothOrders()
    {
        // Disposing the portal after Ui.Run returns kills its server and the browser and removes
        // any checkpoint. The body gets 600 s.
        using (var portal = new Portal())
            Ui.Run(async () =>
            {
                MusicApp app = await Ui.OpenMain();
                // Portal.Songs names the files "01-Primera_Luz.wav" and "02-Segunda_Voz.wav",
                // which are the audio names expected below.
                Fill(app, portal.Songs("Primera Luz", "Segunda Voz"));
                DittoWindow window = await OpenConnected(() => { Ui.Click(app, "▶  ABRIR DITTO Y CARGAR"); return Ditto(); });
                Ui.Click(window, "Subir y completar automáticamente");
                await BatchEnd(window);
                var orders = portal.Orders();
                Assert.Equal(new[] { "Primera Luz", "Segunda Voz" }, orders.Select(o => (string)o["title"]).ToArray());
                // The audio keeps its file name, and the cover is named by the song's position, so
                // the second song's cover is "0002.jpg".
                Assert.Equal(new[] { "01-Primera_Luz.wav", "02-Segunda_Voz.wav" }, orders.Select(o => (string)o["audio"]).ToArray());
                Assert.Equal(new[] { "0001.jpg", "0002.jpg" }, orders.Select(o => (string)o["cover"]).ToArray());
                foreach (var order in orders)
                {
                    Assert.Equal(new[] { "Ana Ruiz", "Ana Ruiz", "Beto Sanz", "Luna Norte, voz" }, Texts(order["contributors"]));
                    Assert.Equal(new[] { "Lyricist", "Producer", "Lead Vocal" }, Texts(order["roles"]));
                    // Fill never sets genre or language, so these expected values come from what
                    // the main window already holds.
                    Assert.Equal("Hip-Hop/Rap", order["genre"]);
                    Assert.Equal("Spanish", order["language"]);
                    // The date string uses the same yyyy/MM/dd form that the release-date input
                    // holds.
                    Assert.Equal(ReleaseDatePolicy.Current.ToString("yyyy/MM/dd"), order["releaseDate"]);
                    Assert.Equal(7, Texts(order["stores"]).Length);
                }
                Assert.Equal(new[] { "1. Completada · Primera Luz", "2. Completada · Segunda Voz" }, States(window));
                // A batch that finished every song leaves no checkpoint behind.
                Assert.False(File.Exists(BatchRecovery.FilePath));
                window.Close();
                app.Close();
            }, 600);
    }

    /// <summary>
    /// Pausing during a song must freeze all progress and place no order until Reanudar is clicked.
    /// </summary>
    [Fact]
    public void PauseHoldsTheSongUntilResumed()
    {
        using (var portal = new Portal())
            Ui.Run(async () =>
            {
                MusicApp app = await Ui.OpenMain();
                Fill(app, portal.Songs("Primera Luz"));
                DittoWindow window = await OpenConnected(() => { Ui.Click(app, "▶  ABRIR DITTO Y CARGAR"); return Ditto(); });
                Ui.Click(window, "Subir y completar automáticamente");
                // Pausing before the first song is under way would not show the hold on a song.
                await Ui.Until(() => States(window)[0] == "1. En curso · Primera Luz", 60, "song started");
                Ui.Click(window, "Pausar");
                // The action under way ends at the next safe point; after that nothing moves.
                await Task.Delay(2000);
                // The history text is captured after a 2 s settle and compared again 5 s later;
                // any change would mean work went on while paused.
                string history = ((TextBox)Ui.Field(window, "history")).Text;
                await Task.Delay(5000);
                Assert.Equal(history, ((TextBox)Ui.Field(window, "history")).Text);
                Assert.Equal(new[] { "1. Pausada · Primera Luz" }, States(window));
                Assert.Empty(portal.Orders());
                Ui.Click(window, "Reanudar");
                await BatchEnd(window);
                Assert.Equal(new[] { "Primera Luz" }, portal.Orders().Select(o => (string)o["title"]).ToArray());
                Assert.Equal(new[] { "1. Completada · Primera Luz" }, States(window));
                window.Close();
                app.Close();
            }, 600);
    }

    /// <summary>
    /// Starts from a builder page of a real draft so that the Ir a Mi música button has somewhere
    /// to return from.
    /// </summary>
    [Fact]
    public void GoHomeBringsTheBrowserBackToMyMusic()
    {
        using (var portal = new Portal())
            Ui.Run(async () =>
            {
                MusicApp app = await Ui.OpenMain();
                Fill(app, portal.Songs("Primera Luz"));
                DittoWindow window = await OpenConnected(() => { Ui.Click(app, "▶  ABRIR DITTO Y CARGAR"); return Ditto(); });
                // Reads the window's browser connection so the test can navigate and inspect the
                // page itself.
                var edge = (EdgeCdp)Ui.Field(window, "edge");
                // Creates the draft through the portal API, the way its pages do, to get an id for
                // the builder address.
                string id = portal.Post("/api/drafts", "{\"title\": \"Primera Luz\"}")["id"].ToString();
                await edge.NavigateAsync("https://dashboard.dittomusic.com/releases/v2/" + id + "/builder/1");
                await Shows(edge, "https://dashboard.dittomusic.com/releases/v2/" + id + "/builder/1");
                Ui.Click(window, "Ir a Mi música");
                // The status text only shows that the command was sent; the address check below
                // shows that the page arrived.
                await Ui.Until(() => ((Label)Ui.Field(window, "status")).Text == "Regresando al panel de lanzamientos.", 20, "navigation sent");
                await Shows(edge, "https://dashboard.dittomusic.com/music");
                window.Close();
                app.Close();
            }, 300);
    }

    /// <summary>Waits until the browser's page is at the given address.</summary>
    static async Task Shows(EdgeCdp edge, string url)
    {
        // Polls location.href every 200 ms. Convert.ToString turns a null result into an empty
        // string, which never matches, and the wait gives up once more than 20 s have passed.
        for (int waited = 0; Convert.ToString(await edge.EvaluateAsync("location.href")) != url; waited += 200)
        {
            if (waited > 20000) throw new TimeoutException("The browser is not at " + url);
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// An earlier order with the same title makes the batch stop for a decision. Skipping that song
    /// must still let the next one finish.
    /// </summary>
    [Fact]
    public void SongAlreadyListedStopsForReviewAndIsSkipped()
    {
        using (var portal = new Portal())
        {
            // Seeds the ledger with an earlier order titled Primera Luz before the window opens;
            // the message checked below shows that the program sees it as already listed.
            File.WriteAllText(portal.Ledger, "{\"title\": \"Primera Luz\", \"releaseDate\": \"2026/01/10\"}\n");
            Ui.Run(async () =>
            {
                MusicApp app = await Ui.OpenMain();
                Fill(app, portal.Songs("Primera Luz", "Segunda Voz"));
                DittoWindow window = await OpenConnected(() => { Ui.Click(app, "▶  ABRIR DITTO Y CARGAR"); return Ditto(); });
                Ui.Click(window, "Subir y completar automáticamente");
                // A non-null reviewContinuation means the batch is waiting for the user's choice.
                await Ui.Until(() => Ui.Field(window, "reviewContinuation") != null, 120, "duplicate review");
                Assert.Contains(Ui.Seen, m => m.Contains("Ditto muestra un lanzamiento con el título “Primera Luz”"));
                Ui.Click(window, "Saltar canción");
                await BatchEnd(window);
                // The first order here is the seeded line, not a new upload; only Segunda Voz adds
                // a line.
                Assert.Equal(new[] { "Primera Luz", "Segunda Voz" }, portal.Orders().Select(o => (string)o["title"]).ToArray());
                Assert.Equal(new[] { "1. Omitida · Primera Luz", "2. Completada · Segunda Voz" }, States(window));
                Assert.False(File.Exists(BatchRecovery.FilePath));
                window.Close();
                app.Close();
            }, 600);
        }
    }

    /// <summary>
    /// Rebuilds on the server a draft stopped in builder step 3, together with a checkpoint
    /// pointing at it. Resuming must finish that same draft, keep its saved genre and skip the song
    /// already marked done.
    /// </summary>
    [Fact]
    public void ResumedSongFinishesItsDraftWithoutANewRelease()
    {
        using (var portal = new Portal())
        {
            List<string> songs = portal.Songs("Primera Luz", "Segunda Voz");
            string audio = songs[0];
            string cover = Path.Combine(portal.Folder, "cover.jpg");
            // A 1600×1600 JPEG is used as the cover, the size the generated covers have in
            // JobTests.
            using (var bitmap = new System.Drawing.Bitmap(1600, 1600)) bitmap.Save(cover, System.Drawing.Imaging.ImageFormat.Jpeg);
            // The draft stopped in builder step 3: audio, artwork, details and credits are in.
            string id = portal.Post("/api/drafts", "{\"title\": \"Primera Luz\"}")["id"].ToString();
            portal.Post("/api/drafts/" + id + "/audio?name=01-Primera_Luz.wav", File.ReadAllBytes(audio));
            portal.Post("/api/drafts/" + id + "/artwork?name=0001.jpg", File.ReadAllBytes(cover));
            // Each save call records one builder step with its fields, in the order the portal's
            // pages send them.
            portal.Post("/api/drafts/" + id + "/save", "{\"step\": \"builder/1\", \"trackTitle\": \"Primera Luz\"}");
            portal.Post("/api/drafts/" + id + "/save", "{\"step\": \"upload-artwork\", \"artworkConfirmed\": true}");
            portal.Post("/api/drafts/" + id + "/save", "{\"step\": \"builder/2\", \"genre\": \"Pop\", \"language\": \"Spanish\", \"contributors\": [\"Ana Ruiz\", \"Ana Ruiz\", \"Beto Sanz\", \"Luna Norte\"]}");
            var release = new ReleaseData { AudioPath = audio, CoverPath = cover, Title = "Primera Luz", Artist = "Luna Norte", Composer = "Ana Ruiz", Producer = "Beto Sanz", Performer = "Luna Norte", Genre = "Pop", Language = "Español", Label = "Independiente", ReleaseDate = ReleaseDatePolicy.Current };
            // A later song that the checkpoint marks as done is not uploaded again.
            var done = new ReleaseData { AudioPath = songs[1], CoverPath = cover, Title = "Segunda Voz", Artist = "Luna Norte", ReleaseDate = ReleaseDatePolicy.Current };
            // The true argument sets the checkpoint's ExternalEdge flag, and Create copies the
            // covers into the checkpoint folder, as RuleTests shows.
            BatchRecovery saved = BatchRecovery.Create(new List<ReleaseData> { release, done }, true);
            saved.States[0] = "En curso";
            saved.States[1] = "Completada";
            saved.ActiveZone = "Programación";
            saved.ActiveUrl = "https://dashboard.dittomusic.com/releases/v2/" + id + "/builder/3";
            // Save writes the edited states, zone and address so that the next main window finds a
            // pending batch.
            saved.Save();
            Ui.Run(async () =>
            {
                // The main window offers the pending batch and opens it in the Ditto window.
                MusicApp app = await Ui.OpenMain();
                // No button is clicked: a saved checkpoint makes the main window open a
                // DittoWindow by itself.
                await Ui.Until(() => Ditto() != null, 20, "pending batch");
                DittoWindow window = await OpenConnected(Ditto);
                Ui.Click(window, "Subir y completar automáticamente");
                await BatchEnd(window);
                Assert.Contains(Ui.Seen, m => m.StartsWith("Se retomará el lote anterior desde la canción “Primera Luz”"));
                var orders = portal.Orders();
                Assert.Single(orders);
                // Finishing the draft from the checkpoint's address, instead of creating another
                // one, keeps the order's id equal to the draft id, and the drafts file keeps a
                // single entry.
                Assert.Equal(id, orders[0]["id"]);
                Assert.Equal("Pop", orders[0]["genre"]);
                Assert.Equal(ReleaseDatePolicy.Current.ToString("yyyy/MM/dd"), orders[0]["releaseDate"]);
                Assert.Single(portal.Drafts());
                Assert.Equal(new[] { "1. Completada · Primera Luz", "2. Completada · Segunda Voz" }, States(window));
                window.Close();
                app.Close();
            }, 600);
        }
    }
}
