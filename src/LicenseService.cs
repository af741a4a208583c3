/*
 * Activates or checks a license key against a remote server, ties it to a hashed device ID, and
 * stores the accepted key encrypted for the current Windows user. The dialog collects a key, calls
 * Check with activate set to true, and only on success calls SaveKey and closes with
 * DialogResult.OK. LoadKey reads back what SaveKey wrote and gives an empty string on any failure;
 * a caller can pass its result to the dialog to prefill the box. Check turns any failure inside it
 * into a false return with a message, and prefers the server's own message when the reply carries
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class LicenseService
{
    /// <summary>
    /// Base address; Check appends the activate or validate path to it.
    /// </summary>
    private const string Endpoint = "https://licencias.ixsatra.com";
    /// <summary>
    /// Sent as the product field in every request payload.
    /// </summary>
    private const string Product = "LorneZa";
    /// <summary>
    /// Per-user path under local application data; SaveKey creates the folder, and LoadKey treats a
    /// missing file as no key.
    /// </summary>
    private static readonly string LicenseFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneZa", "license.dat");

    /// <summary>
    /// Hashes the registry MachineGuid with SHA-256 into 64 lowercase hex characters, so the same
    /// machine always yields the same ID for the server to bind a key to.
    /// </summary>
    public static string DeviceId()
    {
        string raw = "";
        // The registry read is wrapped because it can fail; a failure leaves raw empty, which
        // triggers the fallback below.
        try { raw = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")); }
        catch { }
        // Fallback when the GUID is missing or blank: machine and user name joined by a pipe, so
        // this ID changes if either is renamed.
        if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName + "|" + Environment.UserName;
        // BitConverter gives dash-separated uppercase pairs; removing dashes and lowercasing turns
        // the 32 hash bytes into 64 hex characters.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns an empty string when the file is missing, isn't valid Base64, can't be decrypted by
    /// this user, or any other read error occurs.
    /// </summary>
    public static string LoadKey()
    {
        try
        {
            if (!File.Exists(LicenseFile)) return "";
            byte[] encrypted = Convert.FromBase64String(File.ReadAllText(LicenseFile, Encoding.UTF8));
            // CurrentUser scope means another Windows account can't decrypt the file; its attempt
            // throws and ends in the empty return.
            byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Overwrites any earlier file with the trimmed key, encrypted for this user and stored as
    /// Base64; unlike LoadKey, errors reach the caller.
    /// </summary>
    public static void SaveKey(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
        byte[] plain = Encoding.UTF8.GetBytes(key.Trim());
        byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllText(LicenseFile, Convert.ToBase64String(encrypted), new UTF8Encoding(false));
    }

    /// <summary>
    /// Posts key, device ID, machine name and product as JSON and returns true only when the reply
    /// has ok set to true; message starts generic and is replaced by the server's text or a
    /// connection error.
    /// </summary>
    public static bool Check(string key, bool activate, out string message)
    {
        message = "No fue posible validar la licencia.";
        try
        {
            // SecurityProtocol is process-wide, so this forces TLS 1.2 for every later connection
            // made through ServicePointManager, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var payload = new Dictionary<string, object> {
                { "license_key", key.Trim() }, { "device_id", DeviceId() },
                { "device_name", Environment.MachineName }, { "product", Product }
            };
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            // true selects the activate path, which the dialog uses; false selects the validate
            // path.
            var request = (HttpWebRequest)WebRequest.Create(Endpoint + (activate ? "/api/activate" : "/api/validate"));
            request.Method = "POST"; request.ContentType = "application/json"; request.Accept = "application/json";
            // 15000 ms bounds both the wait for a response and each read or write on the stream.
            request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string body = reader.ReadToEnd();
                var js = new JavaScriptSerializer();
                var result = js.Deserialize<Dictionary<string, object>>(body);
                // A missing ok field counts as failure; Convert.ToBoolean accepts a JSON boolean
                // or the strings true and false.
                bool ok = result.ContainsKey("ok") && Convert.ToBoolean(result["ok"]);
                // A server message always wins; without one, success gets a fixed text and failure
                // keeps the initial generic message.
                message = result.ContainsKey("message") ? Convert.ToString(result["message"]) : (ok ? "Licencia válida." : message);
                return ok;
            }
        }
        catch (WebException ex)
        {
            // Error status codes make GetResponse throw, so the error body is parsed for a
            // message; with no response at all, ex.Response is null, reading its stream throws,
            // and the connection-error text is used.
            try
            {
                using (var response = (HttpWebResponse)ex.Response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var js = new JavaScriptSerializer();
                    var result = js.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    if (result != null && result.ContainsKey("message")) message = Convert.ToString(result["message"]);
                }
            }
            catch { message = "No se pudo conectar con el servidor de licencias. Comprueba tu conexión a Internet."; }
            // Any WebException returns false, even when its error body parsed cleanly.
            return false;
        }
        catch { message = "No se pudo conectar con el servidor de licencias. Comprueba tu conexión a Internet."; return false; }
    }
}

/// <summary>
/// Fixed-size dialog that asks for a license key; its DialogResult becomes OK only after the server
/// accepts the key and it has been saved.
/// </summary>
internal sealed class LicenseWindow : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox key = new System.Windows.Forms.TextBox();

    /// <summary>
    /// savedKey prefills the text box; null becomes empty.
    /// </summary>
    public LicenseWindow(string savedKey)
    {
        Text = "Activar LorneZa";
        Size = new System.Drawing.Size(540, 430);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        // Uses the executable's associated icon; a failure keeps the default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        BackColor = System.Drawing.Color.FromArgb(12, 7, 24); ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 10);

        var badge = new System.Windows.Forms.Label { Text = "↥♪D", AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Location = new System.Drawing.Point(28, 28), Size = new System.Drawing.Size(72, 72), BackColor = System.Drawing.Color.FromArgb(116, 48, 246), ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 23, System.Drawing.FontStyle.Bold) };
        Controls.Add(badge);
        Controls.Add(new System.Windows.Forms.Label { Text = "LORNEZA", AutoSize = true, Location = new System.Drawing.Point(118, 31), Font = new System.Drawing.Font("Segoe UI", 22, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.White });
        Controls.Add(new System.Windows.Forms.Label { Text = "LICENCIA OFICIAL · IXSATRA", AutoSize = true, Location = new System.Drawing.Point(121, 70), Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(179, 120, 255) });

        Controls.Add(new System.Windows.Forms.Label { Text = "Activa este equipo para comenzar", AutoSize = true, Location = new System.Drawing.Point(31, 130), Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold) });
        Controls.Add(new System.Windows.Forms.Label { Text = "Introduce la clave asociada a LorneZa. La licencia quedará vinculada a este dispositivo.", AutoSize = false, Location = new System.Drawing.Point(32, 168), Size = new System.Drawing.Size(460, 48), ForeColor = System.Drawing.Color.FromArgb(190, 183, 205) });

        key.Location = new System.Drawing.Point(32, 228); key.Size = new System.Drawing.Size(458, 34); key.Text = savedKey ?? ""; key.Font = new System.Drawing.Font("Consolas", 12);
        key.BackColor = System.Drawing.Color.FromArgb(29, 19, 48); key.ForeColor = System.Drawing.Color.White; key.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        Controls.Add(key);
        var button = new System.Windows.Forms.Button { Text = "ACTIVAR LICENCIA", Location = new System.Drawing.Point(32, 286), Size = new System.Drawing.Size(458, 48), FlatStyle = System.Windows.Forms.FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(128, 48, 255), ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold), Cursor = System.Windows.Forms.Cursors.Hand };
        button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(179, 120, 255);
        button.Click += Activate;
        Controls.Add(button);
        Controls.Add(new System.Windows.Forms.Label { Text = "¿No tienes una clave? Visita ixsatra.com", AutoSize = true, Location = new System.Drawing.Point(32, 351), ForeColor = System.Drawing.Color.FromArgb(155, 145, 177) });
        // Pressing Enter in the text box runs the same Activate handler as the button.
        AcceptButton = button;
    }

    /// <summary>
    /// A blank key stops with a warning and no network call; otherwise Check runs on the UI thread
    /// and blocks it until it returns, up to the timeouts, under a wait cursor; on failure the
    /// message is shown and the dialog stays open.
    /// </summary>
    private void Activate(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(key.Text))
        {
            System.Windows.Forms.MessageBox.Show("Introduce tu clave de licencia.", "Falta la clave",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            return;
        }
        Cursor = System.Windows.Forms.Cursors.WaitCursor;
        string message;
        bool ok = LicenseService.Check(key.Text, true, out message);
        Cursor = System.Windows.Forms.Cursors.Default;
        if (!ok)
        {
            System.Windows.Forms.MessageBox.Show(message, "Licencia no válida",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            return;
        }
        // Saved only after a successful check; SaveKey trims too, so the stored key matches the
        // one Check sent.
        LicenseService.SaveKey(key.Text);
        // Lets a ShowDialog caller see OK once Close runs.
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }
}
