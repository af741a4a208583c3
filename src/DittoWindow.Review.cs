/*
 * Walks the Ditto dashboard through three checks on a release: reopening an interrupted draft,
 * spotting a possible duplicate title, and the final review before the order is processed. Each
 * check that can't be confirmed automatically hands control to the user through
 * WaitForManualReview, and a false answer becomes SkipReleaseException. These methods share the
 * recovery state, activeReleaseTitle and reviewedCurrentSong. Navigate sends every page change
 * through WaitUntilResumed, then to the external Edge instance or to the embedded WebView2.
 */
#pragma warning disable 436
using System;
using System.Web.Script.Serialization;
using System.IO;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class DittoWindow : Form
{
    /// <summary>
    /// Only a saved URL on the dashboard host whose path holds "/builder/" or "upload-artwork" is
    /// reopened. For example, ".../builder/2" qualifies, while ".../music" or a null ActiveUrl
    /// (read as "") goes straight to the manual loop.
    /// </summary>
    private async Task RecoverDraft()
    {
        string activeUrl = recovery.ActiveUrl ?? "";
        bool draftFound = activeUrl.StartsWith("https://dashboard.dittomusic.com/", StringComparison.OrdinalIgnoreCase) && (activeUrl.Contains("/builder/") || activeUrl.Contains("upload-artwork"));
        if (draftFound)
        {
            await Navigate(activeUrl);
            try
            {
                await WaitFor("location.href.includes('/builder/') || location.href.includes('upload-artwork')", 20000);
            }
            catch
            {
                // A failure or timeout from WaitFor (20 s) falls into the manual loop rather than
                // aborting the release.
                draftFound = false;
            }
        }
        while (!draftFound)
        {
            bool resume = await WaitForManualReview(new InvalidOperationException("Abre en Ditto el borrador de “" + activeReleaseTitle + "”. No se creará otro lanzamiento automáticamente, para evitar duplicados."));
            if (!resume)
                throw new SkipReleaseException();
            // After the user resumes, only path substrings are checked, not the host, and the loop
            // repeats until one matches.
            string currentUrl = Convert.ToString(await Evaluate("location.href"));
            draftFound = currentUrl.Contains("/builder/") || currentUrl.Contains("upload-artwork");
        }
        // The song is marked reviewed and the located URL is saved only once a draft page is
        // confirmed.
        reviewedCurrentSong = true;
        await SaveRecoveryUrl();
        Log("Recuperación", "Borrador localizado", activeReleaseTitle);
    }

    private async Task CheckForDuplicateRelease(ReleaseData data)
    {
        // Serializing the trimmed title yields a quoted JavaScript string literal, so quotes in
        // the title can't break the script. It is compared case-insensitively with each element's
        // trimmed innerText.
        string titleLiteral = json.Serialize(data.Title.Trim());
        bool titleShown = await BrowserMatches("Array.from(document.querySelectorAll('a,h2,h3,h4,td,[role=row]')).some(e => (e.innerText || '').trim().toLocaleLowerCase() === " + titleLiteral + ".toLocaleLowerCase())");
        if (!titleShown)
            return;
        // Resuming here means the user accepts creating another release with the same title.
        bool resume = await WaitForManualReview(new InvalidOperationException("Ditto muestra un lanzamiento con el título “" + data.Title + "”. Comprueba si ya existe. «Continuar canción» confirma que quieres crear uno nuevo; «Saltar canción» evita el posible duplicado."));
        if (!resume)
            throw new SkipReleaseException();
    }

    private async Task FinishReleaseReview(ReleaseData data)
    {
        // When the date differs from the policy date, the draft must be on step 5 over https on
        // the dashboard host. It is taken back to step 3 to set the date, then advanced through
        // step 4 (checking "#all") to step 5 and the order-confirmation text.
        if (data.ReleaseDate.Date != ReleaseDatePolicy.Current)
        {
            string currentUrl = Convert.ToString(await Evaluate("location.href"));
            Uri uri;
            if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "dashboard.dittomusic.com" || !uri.AbsolutePath.Contains("/builder/5"))
                throw new InvalidOperationException("No se pudo actualizar la programación del borrador. Vuelve a la revisión final para continuar.");
            // Replace changes every "/builder/5" in the URL, not only the path segment.
            await Navigate(currentUrl.Replace("/builder/5", "/builder/3"));
            await WaitFor("location.href.includes('/builder/3')", 30000);
            data.ReleaseDate = ReleaseDatePolicy.Current;
            await SetDate(data.ReleaseDate);
            // The changed date is persisted before leaving step 3.
            recovery.Save();
            await ClickRealText(new string[] { "Siguiente", "Next" });
            await WaitFor("location.href.includes('/builder/4')", 30000);
            await SetChecked("#all", true);
            await ClickRealText(new string[] { "Siguiente", "Next" });
            await WaitFor("location.href.includes('/builder/5')", 30000);
            await ClickRealTextStartsWith(new string[] { "Lanzamiento complet", "Complete release", "Release complete" });
            await WaitForAnyText(60000, new string[] { "Confirmar & Procesar Pedido", "Confirm & Process Order", "Confirm and Process Order" });
        }

        // Validation runs on the date as updated above.
        string error = ValidateReleases(new List<ReleaseData> { data });
        if (error != null)
            throw new InvalidOperationException(error);

        // Reaching here off step 5 asks the user to bring the page back before the summary is
        // shown.
        bool onFinalReview = await BrowserMatches("location.href.includes('/builder/5')");
        if (!onFinalReview)
        {
            bool resume = await WaitForManualReview(new InvalidOperationException("No se pudo confirmar la página de revisión final. Comprueba el lanzamiento de “" + data.Title + "” en Ditto."));
            if (!resume)
                throw new SkipReleaseException();
        }

        string text = string.Concat(new string[]
        {
            "Comprueba estos datos en Ditto antes de procesar el pedido:\n\nCanción: ",
            data.Title,
            "\nArtista: ",
            data.Artist,
            "\nAudio: ",
            Path.GetFileName(data.AudioPath),
            "\nPortada: ",
            Path.GetFileName(data.CoverPath),
            "\nCompositor: ",
            data.Composer,
            "\nProductor: ",
            data.Producer,
            "\nIntérprete: ",
            data.Performer,
            "\nGénero: ",
            data.Genre,
            "\nIdioma: ",
            data.Language,
            "\nTiendas: todas las disponibles\nFecha: ",
            data.ReleaseDate.ToString("yyyy-MM-dd"),
            "\n\n¿Coincide todo y deseas procesar este pedido?"
        });
        // A Yes answer calls ConfirmBeforeProcessing only while the date still differs from
        // ReleaseDatePolicy.Current. A No answer waits for manual review and, if resumed, calls
        // ConfirmBeforeProcessing.
        DialogResult answer = MessageBox.Show(this, text, "Verificación final · " + data.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer == DialogResult.Yes && data.ReleaseDate.Date != ReleaseDatePolicy.Current)
        {
            await ConfirmBeforeProcessing(data);
            return;
        }
        if (answer != DialogResult.Yes)
        {
            bool resume = await WaitForManualReview(new InvalidOperationException("Revisa los datos del pedido. Pulsa «Continuar canción» para volver a comprobarlo o «Saltar canción» para omitirla."));
            if (!resume)
                throw new SkipReleaseException();
            await ConfirmBeforeProcessing(data);
        }
    }

    private async void LibraryButton_Click(object sender, EventArgs e)
    {
        // Navigation is refused for the whole batch, paused or not, because leaving the page would
        // lose the bot's current step.
        if (isRunning)
        {
            MessageBox.Show("No cambies de página mientras el lote está activo, incluso si está pausado. Esto haría que el bot perdiera el paso actual.", "Carga en curso", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }
        // Navigation happens only once the chosen browser exists; before its initialization
        // CoreWebView2 is null.
        if ((useExternalEdge && edge != null) || (!useExternalEdge && web.CoreWebView2 != null))
            await Navigate("https://dashboard.dittomusic.com/music");
    }

    private async Task Navigate(string url)
    {
        // Pausing delays navigation. The embedded WebView2 Navigate call only starts loading, so
        // callers confirm arrival with WaitFor.
        await WaitUntilResumed();
        if (useExternalEdge)
            await edge.NavigateAsync(url);
        else
            web.CoreWebView2.Navigate(url);
    }
}
