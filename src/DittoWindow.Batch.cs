/*
 * Drives a batch upload of songs into the Ditto dashboard, using either the embedded WebView2
 * control or an external Edge tab. Window load prepares whichever browser is used. The start click
 * checks the session, the pending songs and any leftover checkpoint, then creates a recovery
 * checkpoint and hands control to RunBatch. RunBatch walks the songs, tracks each one's state in
 * that checkpoint and restores the buttons when it ends. RunStep wraps a single step: after
 * success it saves the current URL and zone to the checkpoint, and on failure it waits for manual
 * review and retries. Two small helpers keep header labels anchored on resize and clip controls to
 * rounded shapes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

sealed partial class DittoWindow : Form
{
    sealed partial class LayoutDecorations
    {
        public void OnStatusPanelResize(object sender, EventArgs e)
        {
            // The badge stays 22 px from the right edge, and the status text fills the space up to
            // 40 px before it, with a floor of 200 px. For example, a panel 800 wide and a badge
            // 120 wide put the badge at x=658 and make the status 618 wide.
            window.stateBadge.Location = new Point(statusPanel.ClientSize.Width - window.stateBadge.Width - 22, 20);
            window.status.Width = Math.Max(200, window.stateBadge.Left - 40);
        }
        public void OnBrowserHeadResize(object sender, EventArgs e)
        {
            // Keeps the zone label pinned 19 px from the right edge of the browser header whenever
            // the header is resized.
            window.zoneLabel.Location = new Point(browserHead.ClientSize.Width - window.zoneLabel.Width - 19, 17);
        }
    }

    /// <summary>
    /// Clips a control to a rounded rectangle. OnResize invokes whatever delegate is stored in
    /// apply rather than calling Apply itself.
    /// </summary>
    sealed class RoundedCorners
    {
        public Action apply;
        public Control control;
        public int radius;
        public void Apply()
        {
            // Controls smaller than 2 px in either dimension keep their current region.
            if (control.Width < 2 || control.Height < 2) return;
            // The corner diameter is capped by the smaller side so opposite arcs never overlap.
            // For example, radius 12 on a control 20 px tall gives d=20.
            var d = Math.Min(radius * 2, Math.Min(control.Width, control.Height));
            using (var path = new GraphicsPath())
            {
                // The arcs run clockwise from the top-left corner, and CloseFigure joins them with
                // straight edges.
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(control.Width - d, 0, d, d, 270, 90);
                path.AddArc(control.Width - d, control.Height - d, d, d, 0, 90);
                path.AddArc(0, control.Height - d, d, d, 90, 90);
                path.CloseFigure();
                // The old region is disposed only after the new one is assigned, so the control
                // always has a valid region.
                var previous = control.Region;
                control.Region = new Region(path);
                if (previous != null) previous.Dispose();
            }
        }
        public void OnResize(object sender, EventArgs e)
        {
            apply();
        }
    }

    /// <summary>
    /// This is an async void event handler, so every failure is caught here and reported instead of
    /// escaping to the message loop.
    /// </summary>
    async void OnWindowLoad(object sender, EventArgs e)
    {
        try
        {
            // In external-Edge mode the embedded control is never initialised, and later code uses
            // edge instead of web.CoreWebView2.
            if (useExternalEdge)
            {
                SetStatus("Abriendo Edge para que selecciones la pestaña de Ditto...");
                Log("Navegador", "Abriendo Edge", "Esperando selección de pestaña");
                edge = await EdgeCdp.OpenSelectedDittoTab(this);
                SetStatus("Pestaña de Edge seleccionada. Inicia sesión si hace falta y pulsa el botón verde.");
                Log("Navegador", "Pestaña seleccionada", "Correcto");
                return;
            }
            // A fixed profile folder under LocalApplicationData lets the embedded browser keep its
            // data, such as the login session, between runs.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneZa", "DittoProfile");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            web.CoreWebView2.Navigate("https://dashboard.dittomusic.com/music");
            Log("Navegador", "Navegador integrado iniciado", "Correcto");
        }
        catch (Exception ex)
        {
            Log("Navegador", "Error al iniciar", ex.Message);
            MessageBox.Show("No se pudo iniciar el navegador interno de Ditto.\n\n" + ex.Message, "LorneZa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }

    async void OnStartClick(object sender, EventArgs e)
    {
        if (isRunning) return;
        // The start click does nothing until the browser for the chosen mode is ready.
        if (useExternalEdge && edge == null) return;
        if (!useExternalEdge && web.CoreWebView2 == null) return;
        string url = Convert.ToString(await Evaluate("location.href"));
        if (!url.Contains("dashboard.dittomusic.com"))
        {
            MessageBox.Show("Inicia sesión en Ditto dentro de esta ventana antes de continuar.", "Sesión requerida", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }
        var pending = new List<ReleaseData>();
        // When a checkpoint exists, songs already marked Completada or Omitida are left out of the
        // pending list. Every song still pending has its ReleaseDate overwritten with the current
        // policy before validation.
        for (int index = 0; index < releases.Count; index++)
            if (recovery == null || recovery.States[index] != "Completada" && recovery.States[index] != "Omitida")
            {
                releases[index].ReleaseDate = ReleaseDatePolicy.Current;
                pending.Add(releases[index]);
            }
        string problem = ValidateReleases(pending);
        if (problem != null)
        {
            MessageBox.Show(problem, "Revisa el lote", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }
        // A fresh start is refused while a checkpoint file exists, so the same songs cannot be
        // launched twice.
        if (!restartingBatch && File.Exists(BatchRecovery.FilePath))
        {
            MessageBox.Show("Hay un lote anterior pendiente. Reábrelo desde la ventana principal antes de iniciar uno nuevo; así evitarás lanzamientos duplicados.", "Lote pendiente", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }
        string message = restartingBatch ? "Se retomará el lote anterior desde la canción “" + releases[recovery.ActiveIndex].Title + "”. Comprueba en Ditto que estás en el borrador correcto antes de continuar." : "Se crearán " + releases.Count + " lanzamientos, uno por canción.\n\nEl título se tomará del nombre de cada archivo y se generará una portada individual. No se añadirán extras de pago. Antes de procesar cada pedido se mostrará una comprobación final.";
        DialogResult answer = MessageBox.Show(message, "Confirmar carga por lotes", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
        if (answer != DialogResult.OK) return;
        // Only a new batch creates a checkpoint. If it cannot be saved, the batch does not start.
        if (!restartingBatch)
            try
            {
                recovery = BatchRecovery.Create(releases, useExternalEdge);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo guardar el punto de recuperación del lote. No se iniciará la carga.\n\n" + ex.Message, "Recuperación no disponible", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
        Log("Lote", "Inicio", releases.Count + " lanzamiento(s)");
        // A resumed batch starts at the saved active song; RunBatch passes over later songs the
        // checkpoint already marks as done.
        await RunBatch(restartingBatch ? recovery.ActiveIndex : 0);
    }

    async Task SaveRecoveryUrl()
    {
        // Without a checkpoint nothing is recorded. The URL is stored only when it is a dashboard
        // page, while the zone is always stored.
        if (recovery == null) return;
        try
        {
            string url = Convert.ToString(await Evaluate("location.href"));
            if (url.StartsWith("https://dashboard.dittomusic.com/", StringComparison.OrdinalIgnoreCase)) recovery.ActiveUrl = url;
            recovery.ActiveZone = currentZone;
            recovery.Save();
        }
        catch (Exception ex)
        {
            Log("Recuperación", "No se pudo guardar", ex.Message);
        }
    }

    async Task RunBatch(int firstReleaseIndex)
    {
        // While the batch runs, Pausar is the only enabled control, and any earlier pause request
        // is cleared.
        isRunning = true;
        start.Enabled = false;
        resume.Enabled = false;
        skip.Enabled = false;
        pause.Enabled = true;
        pauseRequested = false;
        pause.Text = "Pausar";
        UpdateStateBadge();
        try
        {
            try
            {
                for (int index = firstReleaseIndex; index < releases.Count; index++)
                {
                    // Songs already finished or skipped, in this run or an earlier one, are not
                    // published again.
                    if (recovery.States[index] == "Completada" || recovery.States[index] == "Omitida") continue;
                    activeReleaseIndex = index;
                    activeReleaseTitle = releases[index].Title;
                    MarkSong("En curso", null);
                    try
                    {
                        // Positions are passed 1-based, for example 3 of 10.
                        await PublishBatchItem(releases[index], index + 1, releases.Count);
                        MarkSong("Completada", null);
                    }
                    catch (SkipReleaseException)
                    {
                        MarkSong("Omitida", null);
                        Log("Lote", "Canción omitida", activeReleaseTitle);
                    }
                }
                // The totals count every state in the checkpoint, so songs finished in an earlier
                // run are included.
                int processed = 0;
                int skipped = 0;
                foreach (string state in recovery.States)
                {
                    if (state == "Completada") processed++;
                    if (state == "Omitida") skipped++;
                }
                SetStatus("Lote terminado: " + processed + " procesado(s), " + skipped + " omitido(s).");
                Log("Lote", "Finalizado", processed + " procesado(s), " + skipped + " omitido(s)");
                MessageBox.Show("Se procesaron " + processed + " lanzamientos en Ditto y se omitieron " + skipped + ".", "Lote completado", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // The checkpoint is completed only after the loop reaches the end. A cancellation
                // or error leaves it on disk for a later resume.
                if (recovery != null) recovery.Complete();
            }
            catch (OperationCanceledException ex)
            {
                SetStatus("Envío final detenido por el usuario.");
                Log(currentZone, "Cancelado", ex.Message);
                MessageBox.Show(ex.Message, "Envío cancelado", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                SetStatus("La automatización se detuvo por un error que no se pudo recuperar.");
                // Any other error stops the batch and flags the active song for review.
                MarkSong("Requiere revisión", ex.Message);
                // A URL is logged only for the embedded browser, because web.Source says nothing
                // about the external tab.
                string url = !useExternalEdge && web.Source != null ? web.Source.AbsoluteUri : "";
                Log(currentZone, "ERROR", ex.Message + (string.IsNullOrWhiteSpace(url) ? "" : " | URL: " + url));
                resume.Enabled = false;
                MessageBox.Show("No se pudo continuar “" + activeReleaseTitle + "” desde " + currentZone + ".\n\n" + ex.Message, "Carga detenida", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        finally
        {
            isRunning = false;
            awaitingReview = false;
            reviewContinuation = null;
            start.Enabled = true;
            pause.Enabled = false;
            resume.Enabled = false;
            skip.Enabled = false;
            pauseRequested = false;
            pause.Text = "Pausar";
            UpdateStateBadge();
        }
    }

    /// <summary>
    /// Runs one step until it succeeds, is cancelled, or the user chooses to skip the song. The
    /// optional completedAfterReview check is consulted only after a manual review, so a step the
    /// user already finished by hand is not repeated.
    /// </summary>
    async Task RunStep(Func<Task> action, Func<Task<bool>> completedAfterReview = null)
    {
        bool reviewed = false;
        while (true)
        {
            Exception error;
            try
            {
                // Once the current song has been reviewed, a page already past this step's target
                // zone counts as success, and the step is not run again.
                if (reviewedCurrentSong && await CurrentZoneIsBeyondTarget())
                {
                    await SaveRecoveryUrl();
                    return;
                }
                if (reviewed && completedAfterReview != null && await completedAfterReview())
                {
                    await SaveRecoveryUrl();
                    return;
                }
                await action();
                await SaveRecoveryUrl();
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation and skip requests propagate unchanged, so review is never offered
                // for them.
                throw;
            }
            catch (SkipReleaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // If the reviewer declines, the song is skipped. If they accept, the loop retries, now
            // with reviewed set.
            bool proceed = await WaitForManualReview(error);
            if (!proceed) throw new SkipReleaseException();
            reviewed = true;
        }
    }
}
