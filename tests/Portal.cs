/*
 * Gives each test its own portal process, working folder and port. The constructor reserves a free
 * port and exports the browser path and port through environment variables for the program to
 * read. It then starts the server with its ledger and draft-state files in Folder and waits until
 * the server accepts connections. Tests read orders from the ledger and drafts from the state
 * file, and send API calls with Post. Dispose stops the processes and clears the shared
 * checkpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Starts the dashboard stand-in (stubs/ditto-portal) on a free loopback port, points EdgeCdp at
/// stubs/msedge, and on disposal stops both and removes the batch checkpoint.
/// </summary>
internal sealed class Portal : IDisposable
{
    /// <summary>
    /// Computed once per test run by walking up from the test assembly's folder.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "lorneza-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds one JSON order per line, which Orders reads back.
    /// </summary>
    public string Ledger { get { return Path.Combine(Folder, "ledger.jsonl"); } }
    readonly Process server;

    public Portal()
    {
        Directory.CreateDirectory(Folder);
        // Port 0 makes the system pick a free port; the listener is stopped right away so the
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("LORNEZA_EDGE", Path.Combine(Root, "stubs", "msedge"));
        Environment.SetEnvironmentVariable("LORNEZA_PORTAL_PORT", port.ToString());
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "ditto-portal") + "\" --port " + port +
            " --ledger \"" + Ledger + "\" --state \"" + Path.Combine(Folder, "drafts.json") + "\"") { UseShellExecute = false });
        // Tries up to 50 times, 200 ms apart, so it waits about 10 s for the server to accept a
        // connection.
        for (int i = 0; i < 50; i++)
        {
            try { using (var client = new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(200); }
        }
        // Removes any checkpoint left behind so that the main window does not offer an old batch.
        if (File.Exists(BatchRecovery.FilePath)) File.Delete(BatchRecovery.FilePath);
    }

    /// <summary>An audio file per name, with the digits and dashes a real file name may carry.</summary>
    public List<string> Songs(params string[] names)
    {
        var paths = new List<string>();
        for (int i = 0; i < names.Length; i++)
        {
            // Positions are one-based and two digits: the first name "Primera Luz" becomes
            // "01-Primera_Luz.wav".
            string path = Path.Combine(Folder, (i + 1).ToString("D2") + "-" + names[i].Replace(' ', '_') + ".wav");
            // Each file carries its own name, so different songs have different bytes.
            File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes("RIFF....WAVEfmt " + names[i]));
            paths.Add(path);
        }
        return paths;
    }

    public List<Dictionary<string, object>> Orders()
    {
        // Returns an empty list when no order has been written yet; blank lines in the ledger are
        // skipped.
        if (!File.Exists(Ledger)) return new List<Dictionary<string, object>>();
        var json = new JavaScriptSerializer();
        return File.ReadAllLines(Ledger).Where(l => l.Trim().Length > 0).Select(l => json.Deserialize<Dictionary<string, object>>(l)).ToList();
    }

    /// <summary>Sends what the portal's own pages send, straight to its API.</summary>
    public Dictionary<string, object> Post(string path, object body)
    {
        ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        using (var client = new WebClient())
        {
            // A byte array is sent as it is; anything else must be a string and is sent as UTF-8.
            byte[] sent = body as byte[] ?? System.Text.Encoding.UTF8.GetBytes((string)body);
            byte[] answer = client.UploadData("https://127.0.0.1:" + Environment.GetEnvironmentVariable("LORNEZA_PORTAL_PORT") + path, sent);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(answer));
        }
    }

    public Dictionary<string, object> Drafts()
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Folder, "drafts.json")));
    }

    public void Dispose()
    {
        // Errors are ignored, for example when the server has already exited.
        try { server.Kill(); } catch { }
        // Stops the browser started for the test by matching its debugging-port argument on the
        // command line.
        try { Process.Start("pkill", "-f remote-debugging-port=9223").WaitForExit(); } catch { }
        if (File.Exists(BatchRecovery.FilePath)) File.Delete(BatchRecovery.FilePath);
        Environment.SetEnvironmentVariable("LORNEZA_EDGE", null);
    }

    static string FindRoot()
    {
        string folder = Path.GetDirectoryName(typeof(Portal).Assembly.Location);
        while (!File.Exists(Path.Combine(folder, "stubs", "ditto-portal"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }
}
