/*
 * Persists a batch of music releases to a JSON recovery file under the user's local application
 * data, and draws a rounded, gradient-filled action button. ReleaseData carries each release's
 * file paths and metadata. BatchRecovery.Create copies every cover into its own folder, marks
 * every release "Pendiente" and saves. Later Save calls rewrite the whole file through a temporary
 * file, Load rebuilds the batch only when it passes consistency checks, and Complete removes the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Media;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Public fields let JavaScriptSerializer round-trip each release as part of BatchRecovery.
/// </summary>
internal sealed class ReleaseData
{
    public string AudioPath;
    public string CoverPath;
    public string Title;
    public string Artist;
    public string Label;
    public string Genre;
    public string Language;
    public string Composer;
    public string Producer;
    public string Performer;
    public bool ExplicitLyrics;
    public bool PublishedBefore;
    public DateTime ReleaseDate;
}

internal sealed class SkipReleaseException : Exception
{
}

internal sealed class BatchRecovery
{
    public int Version = 1;
    public List<ReleaseData> Releases;
    /// <summary>
    /// One state string per release, matched by index; Load rejects a file whose count differs from
    /// Releases.
    /// </summary>
    public string[] States;
    public int ActiveIndex;
    public string ActiveUrl;
    public string ActiveZone;
    public string LastError;
    public bool ExternalEdge;
    public DateTime UpdatedUtc;

    public static string Folder
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneZa", "LotePendiente"); }
    }

    public static string FilePath
    {
        get { return Path.Combine(Folder, "lote.json"); }
    }

    /// <summary>
    /// Returns null rather than throwing for a missing file, unparsable JSON, a Version other than
    /// 1, null lists, mismatched counts, or an ActiveIndex outside Releases; with three releases,
    /// ActiveIndex 3 is rejected.
    /// </summary>
    public static BatchRecovery Load()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            BatchRecovery recovery = serializer.Deserialize<BatchRecovery>(File.ReadAllText(FilePath));
            if (recovery == null || recovery.Version != 1 || recovery.Releases == null || recovery.States == null || recovery.Releases.Count != recovery.States.Length || recovery.ActiveIndex < 0 || recovery.ActiveIndex >= recovery.Releases.Count)
                return null;
            return recovery;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Mutates the caller's list: each CoverPath is redirected to its copy, named by one-based
    /// four-digit position (index 0 becomes 0001.jpg, overwriting any old file), so the batch no
    /// longer depends on the source images. A failed copy throws before anything is saved.
    /// </summary>
    public static BatchRecovery Create(List<ReleaseData> releases, bool externalEdge)
    {
        Directory.CreateDirectory(Folder);
        string covers = Path.Combine(Folder, "Portadas");
        Directory.CreateDirectory(covers);
        for (int i = 0; i < releases.Count; i++)
        {
            string cover = Path.Combine(covers, (i + 1).ToString("D4") + ".jpg");
            File.Copy(releases[i].CoverPath, cover, true);
            releases[i].CoverPath = cover;
        }
        BatchRecovery recovery = new BatchRecovery { Releases = releases, States = new string[releases.Count], ActiveIndex = 0, ActiveZone = "Inicio", ExternalEdge = externalEdge, UpdatedUtc = DateTime.UtcNow };
        for (int i = 0; i < recovery.States.Length; i++) recovery.States[i] = "Pendiente";
        recovery.Save();
        return recovery;
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        UpdatedUtc = DateTime.UtcNow;
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // Serializing to a side file and then swapping it in keeps a previous lote.json intact if
        // writing fails; File.Replace needs an existing target, so the first save moves instead.
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, serializer.Serialize(this));
        if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
        else File.Move(temp, FilePath);
    }

    /// <summary>
    /// Only the JSON is deleted; copied covers stay in the Portadas folder.
    /// </summary>
    public void Complete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}

internal sealed class ModernActionButton : Button
{
    private bool hovered;
    private Color fillColor = Color.FromArgb(48, 37, 59);
    private Color strokeColor = Color.FromArgb(130, 229, 68, 126);

    public Color FillColor { get { return fillColor; } set { fillColor = value; } }
    public Color StrokeColor { get { return strokeColor; } set { strokeColor = value; } }

    public ModernActionButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        EnabledChanged += delegate { Invalidate(); };
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset by one pixel and shrunk by three so the outline stays inside the control; Math.Max
        // keeps the size positive on tiny buttons.
        Rectangle bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        // Corner diameter is capped at 20 and at the shorter side: a 100x30 button gives 97x27
        // bounds and radius 20, while a 12-pixel-high one gets 9.
        int radius = Math.Min(20, Math.Min(bounds.Width, bounds.Height));
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddArc(bounds.Left, bounds.Top, radius, radius, 180, 90);
            path.AddArc(bounds.Right - radius, bounds.Top, radius, radius, 270, 90);
            path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            Color fill = Enabled ? FillColor : Color.FromArgb(40, 32, 51);
            // Hover lightens only the right end of the horizontal gradient, clamped at 255; the
            // default fill (48,37,59) becomes (70,53,82).
            Color strongFill = Enabled && hovered ? Color.FromArgb(Math.Min(255, fill.R + 22), Math.Min(255, fill.G + 16), Math.Min(255, fill.B + 23)) : fill;
            using (LinearGradientBrush brush = new LinearGradientBrush(bounds, fill, strongFill, 0f))
            {
                e.Graphics.FillPath(brush, path);
            }
            using (Pen pen = new Pen(Enabled ? StrokeColor : Color.FromArgb(69, 56, 83)))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, bounds, Enabled ? Color.White : Color.FromArgb(176, 164, 192), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // Focus cue is drawn five pixels inside the outline so it does not overlap the border.
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(bounds, -5, -5));
    }
}
