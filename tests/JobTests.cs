/*
 * Exercises the main window and the licence window through their own handlers, with no portal
 * running. Values are read from and written to private fields with Ui.Field. A file dialog is
 * answered by queuing Ui.File before the click that opens it, because the dialog is modal and Ui's
 * timer answers it. Results are checked through the files written and the message texts gathered
 * in Ui.Seen. Each test instance gets its own temporary folder for those files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>The jobs of the licence window and the main window that need no Ditto portal.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into a fresh folder; the
    /// folder is not deleted afterwards.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "lorneza-jobs-" + Guid.NewGuid().ToString("N"));

    public JobTests() { Directory.CreateDirectory(folder); }

    static T Get<T>(MusicApp app, string name) { return (T)Ui.Field(app, name); }

    /// <summary>
    /// Encodes the image as PNG and hashes the bytes with SHA-256, giving a short string that
    /// changes when the picture changes.
    /// </summary>
    static string Hash(Image image)
    {
        using (var stream = new MemoryStream())
        using (var sha = SHA256.Create())
        {
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(sha.ComputeHash(stream.ToArray()));
        }
    }

    string Song(string name)
    {
        string path = Path.Combine(folder, name);
        // Only the file's existence and name are used, so four bytes of content are enough.
        File.WriteAllText(path, "RIFF");
        return path;
    }

    [Fact]
    public void LicenceKeyIsStoredAndReadBack()
    {
        // The key is stored with its surrounding spaces trimmed, as the read-back shows.
        LicenseService.SaveKey("  ABCD-1234  ");
        Assert.Equal("ABCD-1234", LicenseService.LoadKey());
    }

    [Fact]
    public void LicenceWindowRefusesAnEmptyKey()
    {
        // Reads the private static path of the key file by reflection and deletes it, so the final
        // existence check proves that nothing was written.
        string file = (string)typeof(LicenseService).GetField("LicenseFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        File.Delete(file);
        Ui.Run(async () =>
        {
            // Cleared here because this test does not go through Ui.OpenMain, which would clear
            // it.
            Ui.Seen.Clear();
            var window = new LicenseWindow("");
            window.Show();
            Ui.Click(window, "ACTIVAR LICENCIA");
            await Ui.Until(() => Ui.Seen.Contains("Introduce tu clave de licencia."), 20, "refusal");
            // The window stays open without an OK result, so a caller waiting on the dialog would
            // not go on with an empty key.
            Assert.True(window.Visible);
            Assert.NotEqual(DialogResult.OK, window.DialogResult);
            Assert.False(File.Exists(file));
            window.Close();
        });
    }

    [Fact]
    public void CoverFollowsTitleAndStyleAndSavesAsJpg()
    {
        Ui.Run(async () =>
        {
            MusicApp app = await Ui.OpenMain();
            Bitmap cover = Get<Bitmap>(app, "currentCover");
            Assert.Equal(new Size(1600, 1600), cover.Size);
            string first = Hash(cover);
            Get<TextBox>(app, "title").Text = "Otra Canción";
            string retitled = Hash(Get<Bitmap>(app, "currentCover"));
            Get<ComboBox>(app, "style").SelectedIndex = 3;
            string restyled = Hash(Get<Bitmap>(app, "currentCover"));
            // Three different hashes show that both the title and the style change the picture.
            Assert.Equal(3, new[] { first, retitled, restyled }.Distinct().Count());
            string saved = Path.Combine(folder, "portada.jpg");
            // Queued before the click because the save dialog blocks the handler until Ui's timer
            // answers it.
            Ui.File(saved);
            Ui.Click(app, "↓  Guardar portada JPG");
            await Ui.Until(() => Ui.Seen.Contains("Portada guardada correctamente."), 20, "cover saved");
            using (Image image = Image.FromFile(saved))
            {
                Assert.Equal(new Size(1600, 1600), image.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);
            }
            app.Close();
        });
    }

    [Fact]
    public void SavedFormIsImportedBack()
    {
        Ui.Run(async () =>
        {
            MusicApp app = await Ui.OpenMain();
            Get<TextBox>(app, "artist").Text = "Luna Norte";
            Get<TextBox>(app, "composer").Text = "Ana Ruiz";
            Get<TextBox>(app, "stores").Text = "Solo Spotify";
            Get<ComboBox>(app, "genre").SelectedItem = "Rock";
            Get<ComboBox>(app, "explicitLyrics").SelectedItem = "Sí";
            Get<ComboBox>(app, "browserMode").SelectedIndex = 1;
            string form = Path.Combine(folder, "ficha.lorneza.json");
            Ui.File(form);
            Ui.Click(app, "▣  Guardar información del formulario");
            // The form counts as saved once the file exists and no modal window, such as a
            // confirmation box, is still open.
            await Ui.Until(() => File.Exists(form) && !Application.OpenForms.Cast<Form>().Any(f => f.Modal), 20, "form saved");
            // Every saved field is changed before importing, so each assertion below can only pass
            // if the import restored it.
            Get<TextBox>(app, "artist").Text = "Otra";
            Get<TextBox>(app, "composer").Text = "";
            Get<TextBox>(app, "stores").Text = "";
            Get<ComboBox>(app, "genre").SelectedIndex = 0;
            Get<ComboBox>(app, "explicitLyrics").SelectedIndex = 0;
            Get<ComboBox>(app, "browserMode").SelectedIndex = 0;
            Ui.File(form);
            Ui.Click(app, "↥  Importar información del formulario");
            await Ui.Until(() => Ui.Seen.Any(m => m.StartsWith("La configuración del formulario se importó")), 20, "form imported");
            Assert.Equal("Luna Norte", Get<TextBox>(app, "artist").Text);
            Assert.Equal("Ana Ruiz", Get<TextBox>(app, "composer").Text);
            Assert.Equal("Solo Spotify", Get<TextBox>(app, "stores").Text);
            Assert.Equal("Rock", Get<ComboBox>(app, "genre").Text);
            Assert.Equal("Sí", Get<ComboBox>(app, "explicitLyrics").Text);
            Assert.Equal(1, Get<ComboBox>(app, "browserMode").SelectedIndex);
            app.Close();
        });
    }

    [Fact]
    public void ExportWritesEverySongAndRefusesWithoutOne()
    {
        Ui.Run(async () =>
        {
            MusicApp app = await Ui.OpenMain();
            // With no song chosen, exporting must refuse with a message instead of opening a save
            // dialog.
            Ui.Click(app, "↗  Exportar ficha del lanzamiento");
            await Ui.Until(() => Ui.Seen.Contains("Selecciona primero una o muchas canciones."), 20, "refusal");
            string song = Song("07_Mar-Abierto.wav");
            Ui.File(song);
            Ui.Click(app, "♫  Elegir una o muchas canciones");
            await Ui.Until(() => Get<List<string>>(app, "audioPaths").Count == 1, 20, "song chosen");
            // Choosing a song fills the title from its file name without the extension; here the
            // leading digits and dash stay.
            Assert.Equal("07_Mar-Abierto", Get<TextBox>(app, "title").Text);
            // Added directly to the list, so the title keeps the first song's name.
            Get<List<string>>(app, "audioPaths").Add(Song("08_Cielo.wav"));
            string sheet = Path.Combine(folder, "ficha.txt");
            Ui.File(sheet);
            Ui.Click(app, "↗  Exportar ficha del lanzamiento");
            await Ui.Until(() => Ui.Seen.Contains("Ficha guardada correctamente."), 20, "sheet saved");
            string text = File.ReadAllText(sheet);
            Assert.Contains("Cantidad: 2", text);
            Assert.Contains("- 07_Mar-Abierto | " + song, text);
            Assert.Contains("- 08_Cielo | ", text);
            // The sheet writes the date as yyyy-MM-dd, unlike the yyyy/MM/dd used on the portal.
            Assert.Contains("Fecha de lanzamiento: " + ReleaseDatePolicy.Current.ToString("yyyy-MM-dd"), text);
            app.Close();
        });
    }

    [Fact]
    public void OpenDittoBuildsOneReleasePerSong()
    {
        Ui.Run(async () =>
        {
            MusicApp app = await Ui.OpenMain();
            Get<TextBox>(app, "artist").Text = "Luna Norte";
            Get<TextBox>(app, "composer").Text = "Ana Ruiz";
            Get<TextBox>(app, "producer").Text = "Beto Sanz";
            Get<TextBox>(app, "performer").Text = "Luna Norte";
            Get<ComboBox>(app, "browserMode").SelectedIndex = 1;
            // "2024.wav" has a name with no letters. It is reported and left out, so three files
            // yield two releases.
            Get<List<string>>(app, "audioPaths").AddRange(new[] { Song("01-Primera_Luz.wav"), Song("2024.wav"), Song("03 Segunda Voz.wav") });
            Ui.Click(app, "▶  ABRIR DITTO Y CARGAR");
            Assert.Contains(Ui.Seen, m => m.StartsWith("El archivo “2024.wav” no tiene letras"));
            DittoWindow window = Application.OpenForms.OfType<DittoWindow>().Single();
            var releases = (List<ReleaseData>)Ui.Field(window, "releases");
            // Release titles drop the leading number and its separator and turn underscores into
            // spaces: "01-Primera_Luz" becomes "Primera Luz", and "03 Segunda Voz" becomes
            // "Segunda Voz".
            Assert.Equal(new[] { "Primera Luz", "Segunda Voz" }, releases.Select(r => r.Title).ToArray());
            Assert.True((bool)Ui.Field(window, "useExternalEdge"));
            // Each release gets its own generated cover file, 1600 pixels wide, and different
            // songs get different pictures.
            var covers = releases.Select(r => { using (var image = new Bitmap(r.CoverPath)) { Assert.Equal(1600, image.Width); return Hash(image); } }).ToList();
            Assert.NotEqual(covers[0], covers[1]);
            Assert.Equal(new object[] { "1. Pendiente · Primera Luz", "2. Pendiente · Segunda Voz" }, ((ListBox)Ui.Field(window, "songStates")).Items.Cast<object>().ToArray());
            window.Close();
            app.Close();
        });
    }

    [Fact]
    public void InterfacePageIsEmbeddedWithEveryFieldAndAction()
    {
        string page;
        // The page ships inside the program's assembly as a manifest resource, so the test reads
        // it from there and not from disk.
        using (Stream stream = typeof(MusicApp).Assembly.GetManifestResourceStream("LorneZaInterface.html"))
        using (var reader = new StreamReader(stream)) page = reader.ReadToEnd();
        foreach (string field in new[] { "title", "artist", "composer", "producer", "performer", "label", "stores", "genre", "language", "explicitLyrics", "published", "style", "browserMode" })
            Assert.Contains("data-field=\"" + field + "\"", page);
        foreach (string action in new[] { "chooseAudio", "variant", "saveCover", "saveForm", "importForm", "export", "openDitto", "updates" })
            Assert.Contains("data-action=\"" + action + "\"", page);
        // These script fragments are how the page reports that it is ready and sends each field
        // change back to the program.
        Assert.Contains("postMessage({ action: \"ready\" })", page);
        Assert.Contains("action: \"set\", field: field.dataset.field", page);
    }
}
