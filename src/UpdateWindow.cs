/*
 * Checks an update manifest and, on request, downloads the named installer, verifies it and points
 * the user to it without running it. Check runs Fetch on a worker thread and stores the result in
 * the update field only when its version is newer than the running assembly. Download takes that
 * stored result and validates it again. It streams the file to a uniquely named partial file,
 * checks its length and SHA-256, then moves it into place. Both handlers disable the buttons while
 * they run and skip UI changes once the form is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;

internal sealed class UpdateInfo
{
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
    public string[] notes { get; set; }

    /// <summary>
    /// Throws InvalidDataException unless all of these hold: version is exactly three numeric
    /// parts; url is an absolute HTTPS address on one fixed host, with the default port, no user
    /// info, no fragment, and a path naming this version's installer; sha256 is 64 hex digits; and
    /// bytes is between 1024 and 67108864 (64 MiB). For example, version 3.4.0 requires the path
    /// /LorneZa-3.4.0-Setup.exe.
    /// </summary>
    internal void Validate()
    {
        Version parsedVersion;
        Uri uri;
        if (!Version.TryParse(version, out parsedVersion)
            || !Regex.IsMatch(version ?? "", "^\\d+\\.\\d+\\.\\d+$")
            || !Uri.TryCreate(url, UriKind.Absolute, out uri)
            || uri.Scheme != "https"
            || uri.Host != "descargas.ixsatra.com"
            || !uri.IsDefaultPort
            || uri.UserInfo != ""
            || uri.AbsolutePath != "/LorneZa-" + version + "-Setup.exe"
            || uri.Fragment != ""
            || !Regex.IsMatch(sha256 ?? "", "^[a-fA-F0-9]{64}$")
            || bytes < 1024 || bytes > 67108864)
            throw new InvalidDataException("El manifiesto oficial no es válido.");
    }
}

internal sealed class UpdateWindow : Form
{
    readonly Label status = new Label();
    readonly Button check = new Button();
    readonly Button download = new Button();
    /// <summary>
    /// Check sets this only for a manifest newer than the running build. While it is null, Download
    /// does nothing and its button stays disabled.
    /// </summary>
    UpdateInfo update;

    public UpdateWindow()
    {
        Text = "LorneZa · Actualizaciones";
        Size = new Size(610, 330);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(20, 12, 34);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        Label title = new Label();
        title.Text = "Ajustes · Actualizaciones";
        title.AutoSize = true;
        title.Location = new Point(24, 22);
        title.Font = new Font("Segoe UI", 18, FontStyle.Bold);
        Controls.Add(title);
        status.SetBounds(24, 70, 540, 130);
        status.Text = "Versión instalada: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "\nBusca una versión nueva para descargar su instalador. No se instala automáticamente.";
        Controls.Add(status);
        check.Text = "Buscar actualizaciones";
        check.SetBounds(24, 215, 245, 42);
        download.Text = "Descargar actualización";
        download.SetBounds(285, 215, 275, 42);
        download.Enabled = false;
        foreach (Button b in new Button[] { check, download }) { b.FlatStyle = FlatStyle.Flat; b.BackColor = Color.FromArgb(110, 44, 190); b.ForeColor = Color.White; Controls.Add(b); }
        check.Click += Check;
        download.Click += Download;
    }
    /// <summary>
    /// Uses 20-second timeouts and turns redirects off, so the response must come from the given
    /// address itself. TLS 1.2 is added to the allowed protocols rather than replacing them.
    /// </summary>
    static HttpWebRequest Request(string url) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.AllowAutoRedirect = false; request.UserAgent = "LorneZa-Update/3.3.0"; return request; }
    /// <summary>
    /// Clears any earlier result first, so a failed check leaves Download disabled. The comparison
    /// uses Version ordering, so 3.10.0 counts as newer than 3.9.0. An equal or older version only
    /// reports the installed one.
    /// </summary>
    async void Check(object sender, EventArgs args) { check.Enabled = download.Enabled = false; update = null; status.Text = "Consultando la versión oficial…"; try { UpdateInfo info = await Task.Run(Fetch); if (IsDisposed) return; if (new Version(info.version) <= Assembly.GetExecutingAssembly().GetName().Version) status.Text = "Ya tienes la versión actual: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "."; else { update = info; download.Enabled = true; status.Text = "Disponible: v" + info.version + "\n" + string.Join("\n", info.notes ?? new string[0]); } } catch (Exception ex) { if (!IsDisposed) status.Text = "No se pudo buscar la actualización. Puedes reintentar.\n" + ex.Message; } finally { if (!IsDisposed) check.Enabled = true; } }
    /// <summary>
    /// Copies update into selected so the background work keeps using the manifest it started with.
    /// </summary>
    async void Download(object sender, EventArgs args) { Func<string> install = null; if (update == null) return; UpdateInfo selected = update; check.Enabled = download.Enabled = false; status.Text = "Descargando y verificando integridad…"; try { install = delegate {
            selected.Validate();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneZa", "Updates");
            Directory.CreateDirectory(folder);
            string final = Path.Combine(folder, "LorneZa-" + selected.version + "-Setup.exe");
            // A random suffix keeps leftover or overlapping partial files from colliding with each
            // other or with the final installer.
            string part = final + "." + Guid.NewGuid().ToString("N") + ".partial";
            try {
                using (WebResponse response = Request(selected.url).GetResponse()) using (Stream stream = response.GetResponseStream()) using (FileStream output = File.Create(part)) {
                    byte[] buffer = new byte[65536]; long total = 0; int read;
                    // Throws as soon as the running total passes the declared size, so an
                    // oversized body is never written beyond it. A shorter stream fails on the
                    // check after the loop.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { total += read; if (total > selected.bytes) throw new InvalidDataException("Tamaño incorrecto."); output.Write(buffer, 0, read); }
                    if (total != selected.bytes) throw new InvalidDataException("Descarga incompleta.");
                }
                using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(part)) {
                    // BitConverter gives uppercase pairs such as 0A-FF. Removing the dashes leaves
                    // 64 hex characters, which are compared case-insensitively with the manifest.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!actual.Equals(selected.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La verificación SHA-256 falló. No ejecutes el archivo.");
                }
                // Only a file that passed both checks gets the final name. File.Replace overwrites
                // an earlier download of the same version.
                if (File.Exists(final)) File.Replace(part, final, null); else File.Move(part, final);
                // The finally below deletes the partial file after any failure. After a successful
                // move it no longer exists.
                return final;
            } finally { if (File.Exists(part)) File.Delete(part); } }; string path = await Task.Run(install); if (!IsDisposed) { status.Text = "Descarga verificada. Cierra LorneZa antes de ejecutar el instalador.\n" + path; if (MessageBox.Show(this, "¿Abrir la carpeta de la actualización verificada?", "Descarga terminada", MessageBoxButtons.YesNo) == DialogResult.Yes) Process.Start("explorer.exe", "/select,\"" + path + "\""); } } catch (Exception ex) { if (!IsDisposed) status.Text = "No se pudo completar la descarga.\n" + ex.Message; } finally { if (!IsDisposed) { check.Enabled = true; download.Enabled = update != null; } } }
    /// <summary>
    /// Reads at most 65537 characters, so a body over 65536 is caught without buffering all of it.
    /// It then deserializes by property name, rejects a null result and validates the manifest
    /// before returning it.
    /// </summary>
    static UpdateInfo Fetch() { using (WebResponse response = Request("https://ixsatra.com/lanritra-d-update.json").GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) { char[] buffer = new char[65537]; int count = 0, now; while (count < buffer.Length && (now = reader.Read(buffer, count, buffer.Length - count)) > 0) count += now; if (count > 65536) throw new InvalidDataException("Respuesta demasiado grande."); UpdateInfo info = new JavaScriptSerializer().Deserialize<UpdateInfo>(new string(buffer, 0, count)); if (info == null) throw new InvalidDataException("Respuesta vacía."); info.Validate(); return info; } }
}
