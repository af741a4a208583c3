/*
 * Automates a multi-step web release form, one song at a time, inside the WebView2 control or an
 * external Edge. The Fill and order methods write release data into page fields through
 * selector-based helpers. When a step throws, StopIfReviewRequired logs the error, saves the
 * recovery URL and awaits a continuation until the user retries or skips.
 * CurrentZoneIsBeyondTarget compares the current step with the step implied by the page URL, so a
 * step the page has already passed can be detected.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;

internal sealed partial class DittoWindow : Form {
 /// <summary>
 /// Returns true to retry the same step, or false to skip the song, and stores that answer in
 /// reviewedCurrentSong. The local pauseDone keeps waiting on this instance even if
 /// reviewContinuation is later replaced.
 /// </summary>
 async Task<bool> StopIfReviewRequired(Exception ex) {
  pauseRequested=false; pause.Text="Pausar"; pause.Enabled=false;
  awaitingReview=true;
  reviewContinuation = new TaskCompletionSource<bool>();
  TaskCompletionSource<bool> pauseDone = reviewContinuation;
  resume.Enabled=true; skip.Enabled=true;
  // No URL is logged when external Edge is used or no page is loaded.
  string reviewUrl = useExternalEdge || web.Source==null ? "" : web.Source.AbsoluteUri;
  Log(currentZone, "Revisión manual", ex.Message + (string.IsNullOrWhiteSpace(reviewUrl) ? "" : " | URL: " + reviewUrl));
  SetStatus("Revisión manual de “"+activeReleaseTitle+"” en "+currentZone+".");
  MarkSong("Requiere revisión", ex.Message);
  await SaveRecoveryUrl();
  MessageBox.Show(this, "La canción “"+activeReleaseTitle+"” se detuvo en: "+currentZone+".\n\n"+ex.Message+"\n\nCorrige el problema sin iniciar otro lanzamiento. Después pulsa «Continuar canción» para reintentar este mismo paso, o «Saltar canción» para omitirla.", "Revisión necesaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
  bool continueCurrentSong = await pauseDone.Task;
  reviewedCurrentSong = continueCurrentSong;
  if(continueCurrentSong) MarkSong("En curso", null);
  return continueCurrentSong;
 }
 async Task<bool> WaitExpression(string expression) {
  // Boolean() turns truthy JavaScript values into a real bool, and any non-bool result counts as
  // false.
  object value = await Evaluate("Boolean(" + expression + ")");
  return value is bool && (bool)value;
 }
 async Task<bool> CurrentZoneIsBeyondTarget(){
   int current, target;
   // Zone names map to step indexes 0–5, and an unknown zone returns false.
   switch(currentZone){case "Crear lanzamiento": current=0; break; case "Audio": current=1; break; case "Portada": case "Confirmar portada": current=2; break; case "Detalles y créditos": case "Editar metadatos de pista": case "Siguiente desde Detalles": current=3; break; case "Programación": current=4; break; case "Tiendas": current=5; break; default: return false;}
   // El URL es la última referencia del servidor. Una página visible anterior no debe
   // volver a rellenar un paso ya confirmado por DistroKid.
   string path=Convert.ToString(await Evaluate("location.href")).ToLowerInvariant();
   // The first match wins, checked from the highest step down. A URL containing /builder/3 gives
   // 4, so "Detalles y créditos" (3) returns true and "Programación" (4) returns false.
   target=path.Contains("/builder/5")?6:path.Contains("/builder/4")?5:path.Contains("/builder/3")?4:path.Contains("/builder/2")?3:path.Contains("upload-artwork")?2:path.Contains("/builder/1")?1:0;
   return target>current;
 }
 async Task FillMetadata(ReleaseData data) {
  await SetInput("#releaseTitle", data.Title);
  await SetFile("input[type=file]", data.AudioPath);
 }
 async Task FillArtwork(ReleaseData data) {
  await SetFile("input[type=file]", data.CoverPath);
 }
 async Task FillDetails(ReleaseData data) {
  await SetInput("input[name=title]", data.Title);
  await SetInput("input[name=copyrightHolder]", data.Composer);
  await SetInput("input[name=productionHolder]", data.Composer);
  // Offers both the stored value and its English form, so either option label can match.
  await SelectOption("primaryGenre.id", new [] { data.Genre, GenreEnglish(data.Genre) });
  await SelectOption("language.id", new [] { data.Language, LanguageEnglish(data.Language) });
 }
 async Task FillCurrentTrackMetadata(ReleaseData data){
  await SetInput("input[name='contributors.0.name']", data.Composer);
  await SetInput("input[name='contributors.1.name']", data.Composer);
  await SetInput("input[name='contributors.2.name']", data.Producer);
  await SetInput("input[name='contributors.3.name']", data.Performer);
 }
 async Task FillSchedule(ReleaseData data) {
  // Replaces any earlier date with the current policy date before entering it, then saves
  // recovery.
  data.ReleaseDate = ReleaseDatePolicy.Current;
  await SetDate(data.ReleaseDate);
  recovery.Save();
 }
 async Task OrderPreview(ReleaseData data) {
  // A date that differs from the current policy date must be confirmed before the order is placed.
  if(data.ReleaseDate.Date!=ReleaseDatePolicy.Current) await ConfirmBeforeProcessing(data);
  await ClickRealText(new [] { "Confirmar & Procesar Pedido", "Confirm & Process Order", "Confirm and Process Order" });
 }
 /// <summary>
 /// Clicks whichever Spanish or English label appears within the 12000 limit.
 /// </summary>
 async Task AcceptLegacyAgents() { await ClickTextIfAppears(12000, "Comprendo", "I understand", "I agree"); }
 }
