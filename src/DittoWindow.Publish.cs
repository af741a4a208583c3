/*
 * Walks one release through a fixed sequence of web page steps and logs progress: opening the
 * music page, creating a release, uploading audio and cover art, filling metadata, credits and
 * track metadata, then schedule, stores, final review and the order. Each step runs through
 * RunStep in strict order, and each await finishes before the next step starts. Some calls pass a
 * second delegate that queries page state, such as StepIsOnBuilder1, alongside the step. SetZone,
 * currentZone and Log label the progress, and the reviewedCurrentSong and resumeIndex fields
 * connect this method to shared window state.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class DittoWindow : Form
{
    /// <summary>
    /// Processes one batch item; number is the 1-based position and total is the batch size, and
    /// both are used only for the status prefix and the resume check.
    /// </summary>
    private async Task PublishBatchItem(ReleaseData data, int number, int total)
    {
        // Cleared for each item, then read after the create-release click to decide whether
        // CheckForDuplicateRelease runs for this item.
        reviewedCurrentSong = false;
        // For example, number 3 and total 10 give "[3/10] ", which is put in front of every
        // SetZone status message below.
        string prefix = "[" + number + "/" + total + "] ";
        SetZone("Crear lanzamiento", prefix + "Creando “" + data.Title + "”...");
        // Compares the 1-based number with resumeIndex as a 0-based index, so item 1 matches
        // resumeIndex 0; only the matching item calls RecoverDraft before starting.
        if (number - 1 == resumeIndex)
        {
            await RecoverDraft();
        }
        await RunStep(delegate {
            return StepOpenMusicPage();
        }, null);
        // Both calls sit in one delegate, so they run as a single RunStep unit in this order: wait
        // for create-release, then detect language.
        await RunStep(async delegate {
            await StepWaitCreateRelease();
            await StepDetectLanguage();
        }, null);
        await RunStep(delegate {
            return StepClickCreateRelease();
        }, null);
        // Runs only when reviewedCurrentSong is still false at this point.
        if (!reviewedCurrentSong)
        {
            await CheckForDuplicateRelease(data);
        }
        await RunStep(delegate {
            return StepWaitReleaseTitle();
        }, () => StepHasReleaseTitle());
        await RunStep(delegate {
            return FillSongs();
        }, null);
        await RunStep(delegate {
            return SetReleaseName(data.Title);
        }, null);
        // The click and the wait for the first builder page form one unit, and StepIsOnBuilder1 is
        // passed alongside it as its page check.
        await RunStep(async delegate {
            await StepClickGetStarted();
            await StepWaitBuilder1();
        }, () => StepIsOnBuilder1());
        SetZone("Audio", prefix + "Subiendo audio...");
        await RunStep(delegate {
            return StepWaitFileInput();
        }, null);
        await RunStep(delegate {
            return OpenAudioUpload();
        }, null);
        await RunStep(delegate {
            return FillMetadata(data);
        }, null);
        await RunStep(delegate {
            return StepWaitNextOnDetails();
        }, null);
        await RunStep(delegate {
            return StepClickNextOnDetails();
        }, null);
        await RunStep(delegate {
            return StepWaitUploadArtwork();
        }, () => StepIsOnUploadArtwork());
        SetZone("Portada", prefix + "Subiendo portada...");
        await RunStep(delegate {
            return StepWaitArtworkInput();
        }, null);
        await RunStep(delegate {
            return OpenCoverUpload();
        }, null);
        await RunStep(delegate {
            return FillArtwork(data);
        }, null);
        // Only the file name of CoverPath is logged, not the full path.
        Log("Portada", "Archivo cargado", Path.GetFileName(data.CoverPath));
        await RunStep(delegate {
            return StepWaitConfirmArtwork();
        }, null);
        await RunStep(delegate {
            return ConfirmCover();
        }, () => StepIsOnBuilder2());
        SetZone("Detalles y créditos", prefix + "Completando detalles y créditos...");
        await RunStep(delegate {
            return FillDetails(data);
        }, null);
        await RunStep(delegate {
            return FillCopyright(data);
        }, null);
        await RunStep(delegate {
            return FillPublishingRights(data);
        }, null);
        await RunStep(delegate {
            return FillRightsHolders(data);
        }, null);
        // Logged after FillRightsHolders completes and before the writers are filled.
        Log("Detalles y créditos", "Titulares de derechos", "Se usó el nombre de Compositor / letrista");
        await RunStep(delegate {
            return FillWriters(data);
        }, null);
        await RunStep(delegate {
            return FillProducers(data);
        }, null);
        // Assigned directly rather than through SetZone, so the Log calls that follow use this
        // label while no new status message is set.
        currentZone = "Editar metadatos de pista";
        await RunStep(delegate {
            return StepOpenTrackMetadata();
        }, null);
        Log(currentZone, "Ventana abierta", "Créditos de la pista");
        await RunStep(delegate {
            return FillCurrentTrackMetadata(data);
        }, null);
        // Each role is added with its own step, followed by OpenCredits, in this order: lyricist,
        // producer, lead vocal; a log entry follows each pair.
        await RunStep(delegate {
            return StepAddLyricist();
        }, null);
        await RunStep(delegate {
            return OpenCredits();
        }, null);
        Log(currentZone, "Papel validado", "Letrista");
        await RunStep(delegate {
            return StepAddProducer();
        }, null);
        await RunStep(delegate {
            return OpenCredits();
        }, null);
        Log(currentZone, "Papel validado", "Productor");
        await RunStep(delegate {
            return StepAddLeadVocal();
        }, null);
        await RunStep(delegate {
            return OpenCredits();
        }, null);
        Log(currentZone, "Papel validado", "Voz principal");
        // The explicit marking step runs only when ExplicitLyrics is true; otherwise the metadata
        // is saved without it.
        if (data.ExplicitLyrics)
        {
            await RunStep(delegate {
                return StepMarkExplicit();
            }, null);
        }
        // The save is paired with StepIsMetadataClosed, and the next step then waits for the
        // metadata window to close.
        await RunStep(delegate {
            return StepSaveMetadata();
        }, () => StepIsMetadataClosed());
        await RunStep(delegate {
            return StepWaitMetadataClosed();
        }, null);
        Log(currentZone, "Guardado", "Metadatos y créditos completos");
        currentZone = "Siguiente desde Detalles";
        await RunStep(async delegate {
            await StepClickNextOnTracks();
            await StepWaitBuilder3();
        }, () => StepIsOnBuilder3());
        SetZone("Programación", prefix + "Aplicando programación estándar...");
        await RunStep(delegate {
            return FillSchedule(data);
        }, null);
        await RunStep(delegate {
            return ApplyScheduleFor(data);
        }, null);
        // The released-before answer is given only for items flagged PublishedBefore.
        if (data.PublishedBefore)
        {
            await RunStep(delegate {
                return StepAnswerReleasedBefore();
            }, null);
        }
        await RunStep(delegate {
            return StepClickNextOnHistory();
        }, () => StepIsOnBuilder4());
        SetZone("Tiendas", prefix + "Seleccionando tiendas...");
        await RunStep(delegate {
            return StepWaitBuilder4();
        }, null);
        await RunStep(delegate {
            return StepSelectAllStores();
        }, null);
        await RunStep(async delegate {
            await StepClickNextOnStores();
            await StepWaitBuilder5();
        }, () => StepIsOnBuilder5());
        // Runs after the fifth builder page is reached, before the final review zone.
        await RunStep(delegate {
            return VerifyAllowedSalesZero();
        }, null);
        SetZone("Revisión final", prefix + "Completando el lanzamiento...");
        await RunStep(delegate {
            return CheckLegalApproval();
        }, null);
        // The completion click and the wait for the process-order page are one unit, checked with
        // StepHasProcessOrder.
        await RunStep(async delegate {
            await StepClickCompleteRelease();
            await StepWaitProcessOrder();
        }, () => StepHasProcessOrder());
        Log(currentZone, "Avance", "Lanzamiento completo aceptado");
        SetZone("Procesar pedido", prefix + "Esperando la confirmación del pedido...");
        await RunStep(delegate {
            return ClickProcessPaymentMethod();
        }, null);
        await RunStep(delegate {
            return FinishReleaseReview(data);
        }, null);
        Log(currentZone, "Confirmación automática", data.Title);
        // OrderPreview is paired with StepIsProcessOrderGone; the next unit then waits for the
        // order page to disappear before AcceptLegacyAgents.
        await RunStep(delegate {
            return OrderPreview(data);
        }, () => StepIsProcessOrderGone());
        await RunStep(async delegate {
            await StepWaitProcessOrderGone();
            await AcceptLegacyAgents();
        }, null);
        // Reached only after every earlier step has completed, so this entry marks the end of the
        // item.
        Log(currentZone, "Pedido procesado", data.Title);
    }
}
