/*
 * Drives a loaded web page by running JavaScript snippets and reading their results back as .NET
 * objects. Every script goes through Evaluate, which first waits while pauseRequested is set, then
 * runs the script through either the edge object or the WebView2 control. The waiting helpers poll
 * a boolean expression or a button lookup at fixed intervals. When time runs out they either throw
 * or return false. Label arrays are serialized with the JSON serializer so they embed directly as
 * JavaScript array literals.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class DittoWindow : Form
{
    /// <summary>
    /// Because every page call passes through here, a pause takes effect before the next script
    /// runs, not in the middle of one already running.
    /// </summary>
    private async Task<object> Evaluate(string script)
    {
        await WaitUntilResumed();
        return await EvaluateCore(script);
    }

    private async Task<object> EvaluateCore(string script)
    {
        // The edge result is returned as is. WebView2 returns the script's value as JSON text, so
        // "true" becomes a bool and "\"en\"" becomes the string en.
        if (useExternalEdge) return await edge.EvaluateAsync(script);
        string result = await web.ExecuteScriptAsync(script);
        return json.DeserializeObject(result);
    }

    private async Task WaitUntilResumed()
    {
        // Checks every 250 ms with no limit, so this waits for as long as the flag stays set.
        while (pauseRequested)
        {
            await Task.Delay(250);
        }
    }

    private async Task WaitFor(string expression, int timeout)
    {
        // Only the 400 ms delays count toward the timeout, not script time. For example, a timeout
        // of 2000 gives five checks, and zero or less throws without checking.
        for (int waited = 0; waited < timeout; waited += 400)
        {
            await CloseDittoBotNoticeIfPresent();
            // Boolean() turns any truthy value into true, so the check below only has to test for
            // a bool.
            object result = await Evaluate("Boolean(" + expression + ")");
            if (result is bool && (bool)result) return;
            await Task.Delay(400);
        }
        throw new TimeoutException("Ditto no mostró el control esperado.");
    }

    private async Task EnsureBrowserLanguageAsync()
    {
        // Uses the html lang attribute first, then falls back to English keywords in the body
        // text. Any page that matches neither is treated as 'es'.
        string detectionScript = "(()=>{let lang=(document.documentElement.lang||'').toLowerCase();if(lang.startsWith('en'))return 'en';if(lang.startsWith('es'))return 'es';let t=(document.body?.innerText||'').toLowerCase();return /create release|my music|upload audio/.test(t)?'en':'es'})()";
        portalLanguage = Convert.ToString(await Evaluate(detectionScript));
        Log("Navegador", "Idioma detectado", portalLanguage == "en" ? "Inglés" : "Español");
    }

    private async Task WaitForAnyTextAsync(int timeout, params string[] labels)
    {
        // Serializing escapes quotes in the labels. Matching is a case-insensitive substring
        // search over the whole body text, and any one label is enough.
        string labelsScript = json.Serialize(labels);
        string condition = "(()=>{let t=(document.body?.innerText||'').toLocaleLowerCase();return " + labelsScript + ".some(x=>t.includes(x.toLocaleLowerCase()))})()";
        await WaitFor(condition, timeout);
    }

    private async Task CloseDittoBotNoticeIfPresent()
    {
        // Finds a visible element whose normalized text equals the notice title. It climbs to a
        // dialog, or to the nearest ancestor holding a control, then clicks a control labelled
        // close, cerrar or x, or showing the × glyph. It returns true only if a click happened.
        string script = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const v=e=>e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden'&&getComputedStyle(e).display!=='none';let title=[...document.querySelectorAll('h1,h2,h3,h4,h5,h6,strong,b,div,span')].find(e=>v(e)&&n(e.innerText)==='dittobot de ditto music');if(!title)return false;let box=title.closest('[role=dialog],dialog')||title.parentElement;while(box&&box!==document.body&&!box.querySelector('button,[role=button],[aria-label],svg'))box=box.parentElement;if(!box)return false;let controls=[...box.querySelectorAll('button,[role=button],[aria-label],a')].filter(v);let close=controls.find(e=>{let x=n(e.getAttribute('aria-label')||e.title||e.innerText);return x==='x'||x==='cerrar'||x==='close'||x.includes('cerrar')||x.includes('close')});if(!close){close=controls.find(e=>(e.innerText||'').trim()==='×'||(e.textContent||'').trim()==='×');}if(!close)return false;close.scrollIntoView({block:'center'});close.focus();close.click();return true})()";
        object result = await Evaluate(script);
        if (result is bool && (bool)result)
        {
            Log(currentZone, "Aviso de DittoBot cerrado", "×");
            // Gives the notice time to disappear before the caller checks the page again.
            await Task.Delay(500);
        }
    }

    private async Task<bool> ClickByVisibleTextAsync(string text)
    {
        string encoded = json.Serialize(text);
        // Clicks the innermost visible element whose text contains the label, so a container div
        // around the control is not the one clicked. Generic div and span elements are included.
        string script = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const v=e=>e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden'&&getComputedStyle(e).display!=='none';const q=n("+encoded+");let m=[...document.querySelectorAll('button,a,[role=button],input[type=button],input[type=submit],div,span')].filter(e=>v(e)&&n(e.innerText||e.value).includes(q));let e=m.find(x=>!m.some(y=>y!==x&&x.contains(y)));if(!e)return false;e.scrollIntoView({block:'center'});e.focus();e.click();return true})()";
        object result = await Evaluate(script);
        return result is bool && (bool)result;
    }

    private async Task WaitUntilClickedAsync(params string[] labels)
    {
        string expected = json.Serialize(labels);
        // Only button-like elements are searched. An exact normalized match wins over a substring
        // match, so with labels ["Next"] a button reading "Next" is chosen over one reading "Next
        // step".
        string script = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const v=e=>e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden'&&getComputedStyle(e).display!=='none';const q=" + expected + ".map(n);let nodes=[...document.querySelectorAll('button,a,[role=button],input[type=button],input[type=submit]')].filter(v);let e=nodes.find(x=>q.includes(n(x.innerText||x.value)))||nodes.find(x=>q.some(y=>n(x.innerText||x.value).includes(y)));if(!e)return false;e.scrollIntoView({block:'center'});e.focus();e.click();return true})()";
        // Makes 50 attempts 300 ms apart, about 15 seconds plus script time, before throwing.
        for (int waited = 0; waited < 50; waited++)
        {
            object result = await Evaluate(script);
            if (result is bool && (bool)result)
            {
                // Espera a que Ditto procese el clic antes del siguiente paso.
                await Task.Delay(600);
                return;
            }
            await Task.Delay(300);
        }
        throw new InvalidOperationException("No encontré el botón después de esperar: " + string.Join(" / ", labels));
    }

    private async Task<bool> TryClickAsync(int timeout, params string[] labels)
    {
        string expected = json.Serialize(labels);
        // Uses the same lookup as WaitUntilClickedAsync, but the timeout is in milliseconds
        // stepped by 300. The caller gets false instead of an exception.
        string script = "(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();const v=e=>e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden'&&getComputedStyle(e).display!=='none';const q=" + expected + ".map(n);let nodes=[...document.querySelectorAll('button,a,[role=button],input[type=button],input[type=submit]')].filter(v);let e=nodes.find(x=>q.includes(n(x.innerText||x.value)))||nodes.find(x=>q.some(y=>n(x.innerText||x.value).includes(y)));if(!e)return false;e.scrollIntoView({block:'center'});e.focus();e.click();return true})()";
        for (int waited = 0; waited < timeout; waited += 300)
        {
            object result = await Evaluate(script);
            if (result is bool && (bool)result)
            {
                // Allows 700 ms for the page to react to the click before reporting success.
                await Task.Delay(700);
                return true;
            }
            await Task.Delay(300);
        }
        return false;
    }
}
