/*
 * Drives a release-creation flow on the Ditto Music dashboard by building JavaScript expressions
 * as strings and handing them to Evaluate, WaitFor, BrowserMatches and ClickBrowserElement. The
 * Step and Fill members each tie one stage to a selector, a label list or a timeout. The helpers
 * beneath them share one text normalizer, so Spanish or English labels match page text whatever
 * its case or spacing. Progress goes through SetStatus, SetZone and Log. The shared flags
 * pauseRequested, awaitingReview and isRunning decide both the state badge and whether a click may
 * go ahead. ConfirmBeforeProcessing parks a song on a TaskCompletionSource that «Continuar
 * canción» completes and OnWindowClosed cancels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class DittoWindow : Form {
    /// <summary>
    /// Holds the running song at its review stage until it is approved. Before it blocks, it puts
    /// the cover and audio files back into their inputs, so the page shows a complete form while it
    /// waits.
    /// </summary>
    async Task ConfirmBeforeProcessing(ReleaseData data) {
        // Written first so the status line explains the wait before the badge switches to REVIEW.
        SetStatus("Revisión completada. Esperando confirmación manual antes de guardar el lanzamiento y la pista.");
        // These flags drive UpdateStateBadge, which shows REVIEW while awaitingReview is true.
        // isRunning stays true, since «Continuar canción» only approves a running batch.
        awaitingReview = true; pauseRequested = false; pause.Enabled = false; resume.Enabled = true; UpdateStateBadge();
        // The checkpoint is saved, so a reopened session finds this song at its review stage.
        recovery.Save();
        // The cover and audio inputs are refilled only when the page shows them holding no file.
        if (await Selected("input[type=file][accept*='image']") == "") await SetFile("input[type=file][accept*='image']", data.CoverPath);
        // A blank AudioPath skips the audio input, while the cover is always checked. Selected
        // returns null when the page has no matching input, and null is not "", so a missing input
        // is left alone instead of failing in SetFile.
        if (!string.IsNullOrWhiteSpace(data.AudioPath) && await Selected("input[type=file][accept*='.wav']") == "") await SetFileInputAsync("input[type=file][accept*='.wav']", data.AudioPath);
        // The task below completes only when «Continuar canción» sets a result. OnWindowClosed
        // cancels it, and awaiting a cancelled task throws TaskCanceledException.
        reviewContinuation = new TaskCompletionSource<bool>();
        // Execution stays here for as long as the review lasts. A cancellation surfaces as
        // TaskCanceledException to whoever awaits this method.
        await reviewContinuation.Task;
        // The flags are cleared in the same priority UpdateStateBadge reads them, so the badge
        // falls back from REVISIÓN to EN CURSO.
        reviewContinuation = null; awaitingReview = false; pauseRequested = false; isRunning = true; UpdateStateBadge();
        Log("Confirmación", "Autorizar guardado", "Confirmado por la usuaria");
    }

    /// <summary>
    /// An async void event handler. When a batch is running and not yet paused, it calls
    /// TogglePause and then awaits WaitUntilResumed, so navigation to the music list only happens
    /// after that wait ends. When nothing runs, or a pause is already requested, it navigates at
    /// once.
    /// </summary>
    async void GoHome(object sender, EventArgs e) {
        if (isRunning && !pauseRequested) {
            TogglePause(null, null);
            await WaitUntilResumed();
        }
        await Navigate("https://dashboard.dittomusic.com/music");
        SetStatus("Regresando al panel de lanzamientos.");
    }

    /// <summary>
    /// Refresh repaints the label immediately, so the text appears even while the caller keeps the
    /// UI thread busy between awaits.
    /// </summary>
    void SetStatus(string value) { status.Text = value; status.Refresh(); UpdateStateBadge(); }
    /// <summary>
    /// The checks run in priority order: pause, then review, then running, then ready. A pause
    /// requested during review therefore shows EN PAUSA, not REVISIÓN.
    /// </summary>
    void UpdateStateBadge() {
        if (pauseRequested) { stateBadge.Text = "Ⅱ  EN PAUSA"; stateBadge.ForeColor = Color.FromArgb(255, 203, 107); stateBadge.BackColor = Color.FromArgb(75, 55, 32); }
        else if (awaitingReview) { stateBadge.Text = "!  REVISIÓN"; stateBadge.ForeColor = Color.FromArgb(255, 203, 107); stateBadge.BackColor = Color.FromArgb(75, 55, 32); }
        else if (isRunning) { stateBadge.Text = "●  EN CURSO"; stateBadge.ForeColor = Color.FromArgb(205, 174, 255); stateBadge.BackColor = Color.FromArgb(65, 39, 102); }
        else { stateBadge.Text = "●  LISTO"; stateBadge.ForeColor = Color.FromArgb(124, 241, 181); stateBadge.BackColor = Color.FromArgb(28, 62, 48); }
    }

    /// <summary>
    /// Records the current zone before SetStatus runs, so the zone is set by the time the badge and
    /// log update.
    /// </summary>
    void SetZone(string zone, string message) { currentZone = zone; SetStatus(message); Log(zone, "Inicio", message); }

    /// <summary>
    /// Each event gets one line in the form "time | zone | action | result", for example "14:03:07
    /// | Cuadro | Confirmar | …". The line goes to the on-screen history, the counter label and the
    /// log file.
    /// </summary>
    void Log(string zone, string action, string result) {
        string text = DateTime.Now.ToString("HH:mm:ss") + " | " + zone + " | " + action + " | " + result;
        history.AppendText(text + Environment.NewLine);
        zoneLabel.Text = zone;
        eventTotal++;
        // The singular form is used only for exactly one event, for example "1 evento registrado"
        // but "2 eventos registrados".
        eventCount.Text = eventTotal + (eventTotal == 1 ? " evento registrado" : " eventos registrados");
        // A failed file write is swallowed, so the on-screen history and counter still record the
        // event.
        try { File.AppendAllText(logFile, text + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Polls the page for a usable control whose text contains any listed label. A hit calls
    /// SetPortalLanguage(true). If there is none after 100 polls, it calls
    /// SetPortalLanguage(false). The elapsed counter adds only the 300 ms delays, so each
    /// Evaluate's own time stretches the real wait beyond 30 seconds.
    /// </summary>
    async Task DetectPortalLanguage() {
        // The usable predicate requires the element to be rendered, visible, displayed, able to
        // take pointer events, and neither disabled nor aria-disabled. Labels are substrings, so
        // "siguiente paso" also matches "siguiente".
        const string search = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const usable=e=>{let s=getComputedStyle(e);return e.getClientRects().length>0&&s.visibility!=='hidden'&&s.display!=='none'&&s.pointerEvents!=='none'&&!e.disabled&&e.getAttribute('aria-disabled')!=='true'};const labels=['nuevo lanzamiento','create release','create a release','siguiente','next'];return [...document.querySelectorAll('button,a,[role=button]')].find(e=>usable(e)&&labels.some(x=>n(e.innerText||e.textContent||e.value).includes(x)))||null})()";
        for (int elapsed = 0; elapsed < 30000; elapsed += 300) {
            object result = await Evaluate(search);
            if (result != null) { SetPortalLanguage(true); return; }
            await Task.Delay(300);
        }
        SetPortalLanguage(false);
    }

    /// <summary>
    /// Each label is lowercased, its single quotes escaped, and wrapped in n(...). The page then
    /// normalizes it the same way as its own text, so "Create  Release" and "create release"
    /// compare equal.
    /// </summary>
    async Task WaitForAnyText(int timeout, params string[] labels) {
        StringBuilder items = new StringBuilder();
        foreach (string label in labels) {
            if (items.Length > 0) items.Append(",");
            items.Append("n('" + label.ToLowerInvariant().Replace("'", "\\'") + "')");
        }
        // Matches anywhere in the whole body text, not only inside buttons, so a heading or
        // paragraph containing the label is enough.
        string expression = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const text=n(document.body.innerText);const wanted=[" + items + "];return wanted.some(x=>text.includes(x))})()";
        await WaitFor(expression, timeout);
    }

    /// <summary>
    /// Maps the Spanish genre names offered in the form to the portal's English names. Any other
    /// value, for example "Pop", is returned unchanged.
    /// </summary>
    static string GenreEnglish(string value) {
        switch (value) {
            case "Electrónica": return "Electronic";
            case "Reggaetón": return "Reggaeton";
            case "Latino": return "Latin";
            case "Otro": return "Other";
            default: return value;
        }
    }

    /// <summary>
    /// Same pattern for languages: "Español" becomes "Spanish", and unknown values pass through as
    /// given.
    /// </summary>
    static string LanguageEnglish(string value) {
        switch (value) {
            case "Español": return "Spanish";
            case "Inglés": return "English";
            case "Otro": return "Other";
            default: return value;
        }
    }

    /// <summary>
    /// Returns true only when Evaluate yields a boolean true. Null or any other result type counts
    /// as false.
    /// </summary>
    async Task<bool> HasText(string text) {
        string needle = text.Replace("'", "\\'").ToLowerInvariant();
        string expression = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();return n(document.body.innerText).includes(n('" + needle + "'))})()";
        return await Evaluate(expression) is bool b && b;
    }

    /// <summary>
    /// Clicks the first button, link or role=button element, in document order, whose normalized
    /// text exactly equals one of the labels. Unlike ClickRealText, this search does not check
    /// visibility or disabled state.
    /// </summary>
    async Task ClickText(params string[] labels) {
        StringBuilder items = new StringBuilder();
        for (int index = 0; index < labels.Length; index++) {
            if (index > 0) items.Append(",");
            items.Append("n('" + labels[index].ToLowerInvariant().Replace("'", "\\'") + "')");
        }

        string expression = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const wanted=[" + items + "];const boxes=[...document.querySelectorAll('button,a,[role=button]')];const target=boxes.find(e=>wanted.some(x=>n(e.innerText||e.textContent||e.value)===x))||null;if(!target)return null;target.click();return n(target.innerText||target.textContent||target.value)})()";
        // The probe is the same search with the click removed, so the polling cannot click
        // anything. The single real click happens in the next Evaluate.
        await WaitFor(expression.Replace("target.click();", ""), 10000);
        await Evaluate(expression);
    }

    /// <summary>
    /// Returns false when the labels never appear, because any exception from WaitForAnyText is
    /// caught. After that, it polls every 250 ms for at most the smaller of the timeout and 120000
    /// ms. A 300000 ms timeout, for example, is capped at 480 polls. A pause or review also ends
    /// the poll with false.
    /// </summary>
    async Task<bool> ClickTextIfAppears(int timeout, params string[] labels) {
        try { await WaitForAnyText(timeout, labels); } catch { return false; }
        int elapsed = 0;
        while (elapsed < Math.Min(timeout, 120000)) {
            if (pauseRequested || awaitingReview) return false;
            // Clicks only while isRunning is set. An exception from ClickText propagates to the
            // caller instead of being turned into false.
            if (isRunning) try { await ClickText(labels); return true; } catch { throw; }
            await Task.Delay(250); elapsed += 250;
        }
        return false;
    }

    async Task SetFirstVisibleTextInput(string value) {
        string script = "(()=>{const value=" + Js(value) + ";return n('" + value.Replace("'", "\\'").ToLowerInvariant() + "')})()";
        await Evaluate(script);
    }

    /// <summary>
    /// Calls the HTMLInputElement prototype's value setter rather than assigning el.value, so a
    /// value property defined on the element itself is bypassed. Input, change and blur then
    /// bubble, so page listeners see the new value. Selector and value pass through Js, so quotes
    /// inside them cannot break the script.
    /// </summary>
    async Task SetInput(string selector, string value) {
        string script = "(()=>{const el=document.querySelector(" + Js(selector) + ");if(!el)throw '__Error__⁞No se encontró el campo: '+" + Js(selector) + ";const nativeSetter=Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype,'value').set;nativeSetter.call(el," + Js(value) + ");el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));el.dispatchEvent(new Event('blur',{bubbles:true}));return el.value})()";
        await Evaluate(script);
    }

    /// <summary>
    /// Clicks only when the current state differs from the one requested. An already checked box
    /// stays as it is, and repeating the call is harmless. Clicking, rather than setting checked,
    /// lets the page's own handlers run.
    /// </summary>
    async Task SetChecked(string selector, bool value) {
        string script = "(()=>{const el=document.querySelector(" + Js(selector) + ");if(!el)throw '__Error__⁞No se encontró casilla: '+" + Js(selector) + ";if(el.checked!==" + (value ? "true" : "false") + ")el.click();return el.checked})()";
        await Evaluate(script);
    }

    /// <summary>
    /// Adds a collaborator row, opens its role dropdown and picks a role. The visible option texts
    /// are read back through window.__lanritraOptions, and an index is chosen in C#. That index is
    /// then clicked through a 1-based nth-child selector.
    /// </summary>
    async Task SelectSearch(string id, params string[] values) {
        await ClickText(new string[] { "Anadir colaborador", "Añadir colaborador", "Add collaborator" });
        // The page's search box is cleared. Then both click and mousedown are sent to the box and
        // to the display, so the dropdown opens whichever event it listens for.
        await Evaluate("(()=>{const collaborator=document.querySelector('#newArtistsList .select-search');if(!collaborator)throw '__Error__⁞No aparecio el nuevo colaborador';const input=collaborator.querySelector('.select-search-box');const display=collaborator.querySelector('.dropdown-display');input.value='';input.click();input.dispatchEvent(new MouseEvent('mousedown',{bubbles:true}));display.click();display.dispatchEvent(new MouseEvent('mousedown',{bubbles:true}));return true})()");
        // Only a dropdown whose inline style contains "block" counts as open.
        await WaitFor("(()=>{const collaborator=document.querySelector('#newArtistsList .select-search');return collaborator&&collaborator.querySelector('.dropdown[style*=\"block\"] .select-search-option')?true:false})()", 10000);
        await Evaluate("(()=>{const collaborator=document.querySelector('#newArtistsList .select-search');const options=[...collaborator.querySelectorAll('.dropdown[style*=\"block\"] .select-search-option')];window.__lanritraOptions=options.map(o=>o.innerText.trim());return JSON.stringify(window.__lanritraOptions)})()");
        object options = await Evaluate("window.__lanritraOptions");
        // A null result becomes "[]", which leaves no options and leads to the "No se encontró el
        // rol" exception showing "[]".
        string optionsJson = options == null ? "[]" : json.Serialize(options);
        int index = -1;
        var all = json.Deserialize<string[]>(optionsJson);
        // First pass: case-insensitive exact match. The option order wins over the order of
        // values. With options ["Producer", "Lead Vocals"] and values including "Lead Vocals", the
        // index is 1.
        for (int i = 0; i < all.Length; i++) {
            foreach (string value in values) {
                if (all[i].ToLowerInvariant() == value.ToLowerInvariant()) { index = i; break; }
            }
            if (index >= 0) break;
        }
        // Second pass, used only when nothing matched exactly: containment in either direction.
        // "Lead Vocalist" contains "lead vocal", so it matches.
        if (index < 0) {
            for (int i = 0; i < all.Length; i++) {
                foreach (string value in values) {
                    if (all[i].ToLowerInvariant().Contains(value.ToLowerInvariant()) || value.ToLowerInvariant().Contains(all[i].ToLowerInvariant())) { index = i; break; }
                }
                if (index >= 0) break;
            }
        }
        if (index < 0) throw new Exception("No se encontró el rol " + string.Join(" o ", values) + ". Opciones disponibles: " + optionsJson);
        // The 0-based index becomes 1-based for nth-child, so index 1 selects :nth-child(2).
        string selectScript = "(()=>{const collaborator=document.querySelector('#newArtistsList .select-search');const option=collaborator.querySelector('.dropdown[style*=\"block\"] .select-search-option:nth-child(" + (index + 1) + ")');if(!option)return null;option.click();return option.innerText.trim()})()";
        // Same split as ClickText: the click-free probe waits up to 5000 ms for the option, and
        // the clicking version runs once afterwards.
        await WaitFor(selectScript.Replace("option.click();", ""), 5000);
        object selected = await Evaluate(selectScript);
        if (selected == null) throw new Exception("No se pudo seleccionar el rol correspondiente.");
    }

    /// <summary>
    /// Uses the actionable search with exact matching. Only a visible, enabled control whose full
    /// normalized text equals a label is clicked. A false result from ClickBrowserElement becomes
    /// an exception.
    /// </summary>
    async Task ClickRealText(params string[] labels) {
        StringBuilder items = new StringBuilder();
        for (int index = 0; index < labels.Length; index++) { if (index > 0) items.Append(","); items.Append("n('" + labels[index].ToLowerInvariant().Replace("'", "\\'") + "')"); }
        bool clicked = await ClickBrowserElement(ActionableAnyTextExpression("[" + items + "]", false));
        if (!clicked) throw new Exception("No se encontró un paso visible para continuar.");
    }

    /// <summary>
    /// The prefix variant: "Lanzamiento complet" matches a button reading "Lanzamiento completo".
    /// It fails the same way when nothing usable starts with a label.
    /// </summary>
    async Task ClickRealTextStartsWith(params string[] labels) {
        StringBuilder items = new StringBuilder();
        for (int index = 0; index < labels.Length; index++) { if (index > 0) items.Append(","); items.Append("n('" + labels[index].ToLowerInvariant().Replace("'", "\\'") + "')"); }
        bool clicked = await ClickBrowserElement(ActionableAnyTextExpression("[" + items + "]", true));
        if (!clicked) throw new Exception("No se encontró un paso visible para continuar.");

    }

    /// <summary>
    /// On failure, it gathers two JSON strings for the exception message. The first is one
    /// file-related element, with the focused element sorted first. The second is the text of every
    /// rendered button.
    /// </summary>
    async Task ClickConfirmArtwork() {
        if (!await ClickBrowserElement(ActionableAnyTextExpression("['confirmar','confirm']", false))) {
            object diagnostic = await Evaluate("JSON.stringify([...document.querySelectorAll('div,p,span,li,label')].map(e=>[e,(e.innerText||e.textContent||'').trim().toLocaleLowerCase(),document.activeElement===e?1:0]).filter(x=>{const n=x[1];return n.includes('archivo')||n.includes('file')||n.includes('supporting')||n.includes('upstream')}).sort((a,b)=>(b[2]-a[2]))[0]?.join('|'))");
            object buttons = await Evaluate("JSON.stringify([...document.querySelectorAll('button,a,[role=button]')].filter(e=>e.getClientRects().length>0).map(e=> (e.innerText||e.textContent||e.value||'').trim()))");
            throw new Exception("No se muestra Confirmar; corrige el archivo antes de continuar. Actividad: " + diagnostic + " · Opciones: " + buttons);
        }
        // Once Confirmar is clicked, the next step is only reached after Continuar or Continue
        // shows somewhere on the page within 12000 ms.
        Log("Cuadro", "Confirmar", "Confirmado el contenedor profundo detectado por inspección visual.");
        await WaitForAnyText(12000, new string[] { "Continuar", "Continue" });
    }

    /// <summary>
    /// Prefix match, so a button whose text continues past the label, for example with a track
    /// name, still counts.
    /// </summary>
    async Task OpenTrackMetadata() {
        if (!await ClickBrowserElement(ActionableAnyTextExpression("['añadir metadatos para una pista','anadir metadatos para una pista','add metadata for a track']", true))) throw new Exception("No se encontró el acceso para añadir metadatos.");
    }

    /// <summary>
    /// The date is written as a four-digit year, two-digit month and two-digit day separated by
    /// slashes. InvariantCulture keeps the "/" as a literal slash, since a custom format's "/"
    /// otherwise takes the current culture's date separator. A missing field returns null without
    /// an exception.
    /// </summary>
    async Task SetDate(DateTime date) {
        string script = "(()=>{const el=document.querySelector('input[name=releaseDate]');if(!el)return null;const nativeSetter=Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype,'value').set;nativeSetter.call(el,'" + date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) + "');el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));return el.value})()";
        await Evaluate(script);
    }

    /// <summary>
    /// Finds the first element whose normalized text equals or starts with any heading. It then
    /// clicks the first rendered element whose text exactly equals a choice and whose top-left
    /// corner lies within 900 px of the heading's. A heading at (100, 200) and a button at (400,
    /// 600) are hypot(300, 400) = 500 px apart, so the button qualifies. Nothing happens if either
    /// search misses.
    /// </summary>
    async Task ClickNearbyHeading(string[] headings, string[] choices) {
        StringBuilder h = new StringBuilder();
        for (int i = 0; i < headings.Length; i++) { if (i > 0) h.Append(","); h.Append("n('" + headings[i].ToLowerInvariant().Replace("'", "\\'") + "')"); }
        StringBuilder c = new StringBuilder();
        for (int i = 0; i < choices.Length; i++) { if (i > 0) c.Append(","); c.Append("n('" + choices[i].ToLowerInvariant().Replace("'", "\\'") + "')"); }
        string expression = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const w=[" + h + "];const heading=[...document.querySelectorAll('h1,h2,h3,h4,h5,h6,label,legend,span,p,div')].find(e=>{let x=n(e.innerText||e.textContent);return w.some(v=>x===v||x.startsWith(v))});if(!heading)return null;const hr=heading.getBoundingClientRect();const boxes=[...document.querySelectorAll('button,label,input,[role=button],[role=radio],li,div')];const target=boxes.find(e=>{let x=n(e.innerText||e.textContent||e.value);return [" + c + "].some(v=>x===v)&&e.getClientRects().length&&Math.hypot(hr.left-e.getBoundingClientRect().left,hr.top-e.getBoundingClientRect().top)<900});if(!target)return null;target.click();return n(target.innerText||target.textContent||target.value)})()";
        await Evaluate(expression);
    }

    /// <summary>
    /// Reads the whole file, embeds it in the script as Base64 and rebuilds it in the page as a
    /// File. The File goes into a DataTransfer, whose files list is the only one assignable to an
    /// input. Base64 uses no quote characters, so the literal needs no escaping. The script grows
    /// to about 4/3 of the file size.
    /// </summary>
    async Task SetFile(string selector, string path) {
        byte[] bytes = File.ReadAllBytes(path);
        object data = Convert.ToBase64String(bytes);
        string script = "(()=>{const el=document.querySelector(" + Js(selector) + ");if(!el)throw '__Error__⁞No se encontró el cargador: '+" + Js(selector) + ";const bytes=Uint8Array.from(atob('" + data + "'),c=>c.charCodeAt(0));const file=new File([bytes]," + Js(Path.GetFileName(path)) + ",{type:'application/octet-stream',lastModified:Date.now()});const transfer=new DataTransfer();transfer.items.add(file);el.files=transfer.files;el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));return el.files.length})()";
        object count = await Evaluate(script);
        // Requires Evaluate to return an int of at least 1. Any other result means the input did
        // not keep the file.
        if (!(count is int n) || n < 1) throw new Exception("No se pudo adjuntar el archivo en " + selector);
        Log("Archivos", "Adjuntar", "Archivo entregado a " + selector + ".");
        // Gives the page's change handlers a short pause before the next step.
        await Task.Delay(300);
    }

    /// <summary>
    /// serializedLabels must be JavaScript array source, for example "['confirmar','confirm']".
    /// prefix chooses startsWith instead of equality against each control's normalized text. The
    /// expression yields the element, or null.
    /// </summary>
    static string ActionableAnyTextExpression(string serializedLabels, bool prefix) {
        return "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const usable=e=>{let s=getComputedStyle(e);return e.getClientRects().length>0&&s.visibility!=='hidden'&&s.display!=='none'&&s.pointerEvents!=='none'&&!e.disabled&&e.getAttribute('aria-disabled')!=='true'};const wanted=" + serializedLabels + ".map(n);return [...document.querySelectorAll('button,a,[role=button]')].find(e=>usable(e)&&wanted.some(x=>" + (prefix ? "n(e.innerText||e.textContent||e.value).startsWith(x)" : "n(e.innerText||e.textContent||e.value)===x") + "))||null})()";
    }

    /// <summary>
    /// serializedText must already be a JavaScript string literal, as produced by Js, because it is
    /// spliced in unquoted inside n(...).
    /// </summary>
    static string ActionableTextExpression(string serializedText) {
        return "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const usable=e=>{let s=getComputedStyle(e);return e.getClientRects().length>0&&s.visibility!=='hidden'&&s.display!=='none'&&s.pointerEvents!=='none'&&!e.disabled&&e.getAttribute('aria-disabled')!=='true'};const wanted=n(" + serializedText + ");return [...document.querySelectorAll('button,a,[role=button]')].find(e=>usable(e)&&n(e.innerText||e.textContent||e.value)===wanted)||null})()";
    }

    /// <summary>
    /// Same as ActionableTextExpression except the control's text only has to start with the wanted
    /// text.
    /// </summary>
    static string ActionableTextStartsWithExpression(string serializedText) {
        return "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const usable=e=>{let s=getComputedStyle(e);return e.getClientRects().length>0&&s.visibility!=='hidden'&&s.display!=='none'&&s.pointerEvents!=='none'&&!e.disabled&&e.getAttribute('aria-disabled')!=='true'};const wanted=n(" + serializedText + ");return [...document.querySelectorAll('button,a,[role=button]')].find(e=>usable(e)&&n(e.innerText||e.textContent||e.value).startsWith(wanted))||null})()";
    }

    /// <summary>
    /// TrySetCanceled does nothing when the review task has already finished. Otherwise the pending
    /// await in ConfirmBeforeProcessing throws TaskCanceledException.
    /// </summary>
    void OnWindowClosed(object sender, FormClosedEventArgs e) { if (reviewContinuation != null) reviewContinuation.TrySetCanceled(); }

    /// <summary>
    /// Each step binds one page stage to a single call. Has and Is members return a boolean through
    /// BrowserMatches, and the matching Wait member polls the same condition with a timeout in
    /// milliseconds.
    /// </summary>
    Task StepOpenMusicPage() => Navigate("https://dashboard.dittomusic.com/music");
    Task StepWaitCreateRelease() => WaitForAnyText(30000, new string[] { "Crear lanzamiento", "Create release", "Create a release" });
    Task StepDetectLanguage() => DetectPortalLanguage();
    Task StepClickCreateRelease() => ClickText(new string[] { "Crear lanzamiento", "Create release", "Create a release" });
    /// <summary>
    /// The double negation turns the element-or-null result into true or false.
    /// </summary>
    Task<bool> StepHasReleaseTitle() => BrowserMatches("!!document.querySelector('#releaseTitle')");
    Task StepWaitReleaseTitle() => WaitFor("document.querySelector('#releaseTitle') && document.querySelector('#releaseTitle').getClientRects().length>0", 10000);
    Task StepClickGetStarted() => ClickText(new string[] { "Comenzar", "Get started", "Start" });
    /// <summary>
    /// Builder stages are recognized only by the URL containing /builder/ followed by the stage
    /// number.
    /// </summary>
    Task<bool> StepIsOnBuilder1() => BrowserMatches("location.href.includes('/builder/1')");
    Task StepWaitBuilder1() => WaitFor("location.href.includes('/builder/1')", 30000);
    Task StepWaitFileInput() => WaitFor("document.querySelector('input[type=file]')", 20000);
    /// <summary>
    /// At 180000 ms, three minutes, this is the longest wait here.
    /// </summary>
    Task StepWaitNextOnDetails() => WaitForAnyText(180000, new string[] { "Siguiente", "Next" });
    Task StepClickNextOnDetails() => ClickRealText(new string[] { "Siguiente", "Next" });
    Task<bool> StepIsOnUploadArtwork() => BrowserMatches("location.href.includes('upload-artwork')");
    Task StepWaitUploadArtwork() => WaitFor("location.href.includes('upload-artwork')", 30000);
    Task StepWaitArtworkInput() => WaitFor("document.querySelector('input[type=file]')", 20000);
    Task StepWaitConfirmArtwork() => WaitForAnyText(120000, new string[] { "Confirmar", "Confirm" });
    Task StepConfirmArtwork() => ClickConfirmArtwork();
    Task<bool> StepIsOnBuilder2() => BrowserMatches("location.href.includes('/builder/2')");
    Task StepWaitBuilder2() => WaitFor("location.href.includes('/builder/2')", 30000);
    Task StepOpenTrackMetadata() => OpenTrackMetadata();
    /// <summary>
    /// Each role step adds a new collaborator row. Spanish and English role names are both offered,
    /// so either portal language can match.
    /// </summary>
    Task StepAddLyricist() => SelectSearch("contributors[1]Roles", new string[] { "Letrista", "Lyricist" });
    Task StepAddProducer() => SelectSearch("contributors[2]Roles", new string[] { "Productor", "Producer" });
    Task StepAddLeadVocal() => SelectSearch("contributors[3]Roles", new string[] { "Voz principal", "Lead Vocal", "Lead Vocals" });
    /// <summary>
    /// ^= matches any id that starts with ExplicitLyricsToggle, and SetChecked acts on the first
    /// such input only.
    /// </summary>
    Task StepMarkExplicit() => SetChecked("input[id^=ExplicitLyricsToggle]", true);
    Task StepSaveMetadata() => ClickRealText(new string[] { "Guardar metadatos", "Save metadata" });
    /// <summary>
    /// Plain includes is case-sensitive and skips the shared normalizer, so only these exact
    /// capitalizations count.
    /// </summary>
    Task<bool> StepIsMetadataClosed() => BrowserMatches("!document.body.innerText.includes('Créditos de la pista') && !document.body.innerText.includes('Track credits')");
    Task StepWaitMetadataClosed() => WaitFor("!document.body.innerText.includes('Créditos de la pista') && !document.body.innerText.includes('Track credits')", 30000);
    Task StepClickNextOnTracks() => ClickRealText(new string[] { "Siguiente", "Next" });
    Task<bool> StepIsOnBuilder3() => BrowserMatches("location.href.includes('/builder/3')");
    Task StepWaitBuilder3() => WaitFor("location.href.includes('/builder/3')", 30000);
    Task StepAnswerReleasedBefore() => ClickNearbyHeading(new string[] { "¿Se ha publicado esto antes?", "Has this been released before?", "Have you released this before?", "Previously released" }, new string[] { "Sí", "Yes" });
    Task StepClickNextOnHistory() => ClickRealText(new string[] { "Siguiente", "Next" });
    Task<bool> StepIsOnBuilder4() => BrowserMatches("location.href.includes('/builder/4')");
    Task StepWaitBuilder4() => WaitFor("location.href.includes('/builder/4')", 30000);
    Task StepSelectAllStores() => SetChecked("#all", true);
    Task StepClickNextOnStores() => ClickRealText(new string[] { "Siguiente", "Next" });
    Task<bool> StepIsOnBuilder5() => BrowserMatches("location.href.includes('/builder/5')");
    Task StepWaitBuilder5() => WaitFor("location.href.includes('/builder/5')", 30000);
    /// <summary>
    /// The label is cut at "complet", so a page reading "completo" or "completado" both match.
    /// </summary>
    Task StepWaitCompleteRelease() => WaitForAnyText(120000, new string[] { "Lanzamiento complet", "Complete release", "Release complete" });
    Task StepClickCompleteRelease() => ClickRealTextStartsWith(new string[] { "Lanzamiento complet", "Complete release", "Release complete" });
    /// <summary>
    /// Case-insensitive regular expression allowing "&amp;", "y" or "and" between the words, with
    /// optional spaces. "CONFIRM AND PROCESS ORDER" therefore matches. The doubled backslashes
    /// reach JavaScript as \s.
    /// </summary>
    Task<bool> StepHasProcessOrder() => BrowserMatches("/confirmar\\s*(?:&|y)\\s*procesar pedido|confirm\\s*(?:&|and)\\s*process order/i.test(document.body.innerText)");
    Task StepWaitProcessOrder() => WaitForAnyText(60000, new string[] { "Confirmar & Procesar Pedido", "Confirm & Process Order", "Confirm and Process Order" });
    Task<bool> StepIsProcessOrderGone() => BrowserMatches("!(/confirmar\\s*(?:&|y)\\s*procesar pedido|confirm\\s*(?:&|and)\\s*process order/i.test(document.body.innerText))");
    Task StepWaitProcessOrderGone() => WaitFor("!(/confirmar\\s*(?:&|y)\\s*procesar pedido|confirm\\s*(?:&|and)\\s*process order/i.test(document.body.innerText))", 60000);
    /// <summary>
    /// Sets the track count field to "1", one track per release.
    /// </summary>
    Task FillSongs() => SetInput("input[name=numberOfTracks]", "1");
    Task OpenAudioUpload() => ClickText(new string[] { "Subir audio", "Upload audio" });
    Task OpenCoverUpload() => ClickText(new string[] { "Subir portada", "Upload artwork" });
    Task FillCopyright(ReleaseData data) => SetInput("input[name=copyrightYear]", data.ReleaseDate.Year.ToString());
    Task FillPublishingRights(ReleaseData data) => SetInput("input[name=publisher]", data.Label);
    /// <summary>
    /// Composer fills both the rights holder and the writer fields.
    /// </summary>
    Task FillRightsHolders(ReleaseData data) => SetInput("input[name=rightsHolder]", data.Composer);
    Task FillWriters(ReleaseData data) => SetInput("input[name=writer]", data.Composer);
    Task FillProducers(ReleaseData data) => SetInput("input[name=producer]", data.Producer);
    /// <summary>
    /// The schedule counts as applied once the builder shows the release's own date.
    /// </summary>
    Task ApplyScheduleFor(ReleaseData data) => WaitFor("document.querySelector('input[name=releaseDate]').value==='" + data.ReleaseDate.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) + "'", 10000);
    /// <summary>
    /// Paid extras raise the allowed sales count; anything but 0 stops the step for review.
    /// </summary>
    Task VerifyAllowedSalesZero() => WaitFor("document.querySelector('input[name=allowedSales]').value==='0'", 10000);
    /// <summary>
    /// Through SetChecked, an already ticked box is left as it is.
    /// </summary>
    Task CheckLegalApproval() => SetChecked("#legalApproval", true);
    Task ClickProcessPaymentMethod() => SetChecked("#paymentMethod", true);

    /// <summary>
    /// JSON-quoted JavaScript string literal, quotes included.
    /// </summary>
    string Js(string value) => json.Serialize(value);
    /// <summary>
    /// Names of the files a file input holds, comma-separated; null when the page has no such input.
    /// </summary>
    async Task<string> Selected(string selector) => await Evaluate("(()=>{const e=document.querySelector(" + Js(selector) + ");return e?[...e.files].map(f=>f.name).join(','):null})()") as string;
    async Task ConnectExternalEdgeAsync() { edge = await EdgeCdp.OpenSelectedDittoTab(this); }
    /// <summary>
    /// Dividing by 100.0 keeps the fraction: 125 becomes 1.25 rather than the 1 that integer
    /// division would give.
    /// </summary>
    Task ApplyZoom(int percent) { web.ZoomFactor = percent / 100.0; return Task.CompletedTask; }
    /// <summary>
    /// Returns false when there is no #language control or it is already 'en'. Otherwise it sets
    /// 'en' and fires a bubbling change so the page reacts.
    /// </summary>
    Task ForceEnglish() => Evaluate("(()=>{const e=document.querySelector('#language');if(!e||e.value==='en')return false;e.value='en';e.dispatchEvent(new Event('change',{bubbles:true}));return true})()");
    /// <summary>
    /// The document must report readyState complete within 30000 ms before the language control is
    /// touched.
    /// </summary>
    async Task EnglishPortal() { await Navigate("https://dashboard.dittomusic.com/music"); await WaitFor("document.readyState==='complete'", 30000); await ForceEnglish(); }
    /// <summary>
    /// Any false result, including the detection timeout, stores "es".
    /// </summary>
    void SetPortalLanguage(bool english) { portalLanguage = english ? "en" : "es"; }

    private sealed partial class LayoutDecorations {
        /// <summary>
        /// References to the panels it paints, set by its owner before any handler runs.
        /// </summary>
        public Panel header, statusPanel, browserHead;
        public DittoWindow window;
        public Label headerBadge;
/// <summary>
/// Fills the header with a left-to-right gradient, angle 0, then draws a 1 px line at Height - 1,
/// which stays inside the client area.
/// </summary>
public void PaintHeader(object sender, PaintEventArgs e) {
                using (LinearGradientBrush gradient = new LinearGradientBrush(header.ClientRectangle, Color.FromArgb(41, 22, 67), Color.FromArgb(16, 11, 26), 0f)) e.Graphics.FillRectangle(gradient, header.ClientRectangle);
                using (Pen line = new Pen(Color.FromArgb(57, 42, 75))) e.Graphics.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
            }
/// <summary>
/// Right-aligns the badge with a 24 px margin. With a 800 px header and a 120 px badge, X = 656.
/// The top stays fixed at 25 px.
/// </summary>
public void PlaceHeaderBadge(object sender, EventArgs e) { headerBadge.Location = new Point(header.ClientSize.Width - headerBadge.Width - 24, 25); }
/// <summary>
/// Only a 1 px bottom border is drawn; the panel's background is left to its own BackColor.
/// </summary>
public void PaintStatusPanel(object sender, PaintEventArgs e) {
                using (Pen line = new Pen(Color.FromArgb(45, 36, 58))) e.Graphics.DrawLine(line, 0, statusPanel.Height - 1, statusPanel.Width, statusPanel.Height - 1);
            }
    }
}
