/*
 * Drives a page in the embedded browser by finding controls by their visible text and clicking
 * them, retrying until the page shows the expected change. The two generic helpers retry a
 * labelled click and throw if nothing matches. ConfirmCover and OpenCredits try ClickRealText
 * first, then a scripted click, and check the URL or page text after each attempt. Every step logs
 * under currentZone; in this code only ConfirmCover sets it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

internal sealed partial class DittoWindow : Form
{
    /// <summary>
    /// Tries the same script up to 40 times, 250 ms apart, which is about 10 seconds of delays
    /// before it throws. After a successful click it pauses 700 ms so the page can react.
    /// </summary>
    private async Task ClickLabeledButton(params string[] labels)
    {
        string expression = ActionableAnyTextExpression(json.Serialize(labels), false);
        for (int attempt = 0; attempt < 40; attempt++)
        {
            if (await ClickBrowserElement(expression))
            {
                Log(currentZone, "Clic", string.Join(" / ", labels));
                await Task.Delay(700);
                return;
            }
            await Task.Delay(250);
        }
        throw new InvalidOperationException("No encontré el botón: " + string.Join(" / ", labels));
    }
    /// <summary>
    /// Same loop as ClickLabeledButton; only the true flag passed to ActionableAnyTextExpression
    /// and the trailing ellipsis in the log and error text differ.
    /// </summary>
    private async Task ClickButtonStartingWith(params string[] labels)
    {
        string expression = ActionableAnyTextExpression(json.Serialize(labels), true);
        for (int attempt = 0; attempt < 40; attempt++)
        {
            if (await ClickBrowserElement(expression))
            {
                Log(currentZone, "Clic", string.Join(" / ", labels) + "…");
                await Task.Delay(700);
                return;
            }
            await Task.Delay(250);
        }
        throw new InvalidOperationException("No encontré el botón que comienza por: " + string.Join(" / ", labels));
    }
    private async Task ConfirmCover()
    {
        currentZone = "Confirmar portada";
        Log(currentZone, "Espera", "Esperando que el botón Confirmar esté habilitado");
        // Boolean() turns the element lookup into a true or false wait condition, checked for both
        // the Spanish and the English label.
        await WaitFor("Boolean(" + ActionableAnyTextExpression(json.Serialize(new[] { "Confirmar", "Confirm" }), false) + ")", 120000);
        await Task.Delay(500);
        // Each of the 3 rounds allows 12 checks of 250 ms (about 3 s) after the real click, then
        // the same after a scripted click: at most six clicks.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Log(currentZone, "Intento de clic", "Confirmar #" + (attempt + 1));
            await ClickRealText("Confirmar", "Confirm");
            for (int wait = 0; wait < 12; wait++)
            {
                object reached = await Evaluate("location.href.includes('/builder/2')");
                if (reached is bool && (bool)reached)
                {
                    Log(currentZone, "Avance", "Detalles abierto");
                    return;
                }
                await Task.Delay(250);
            }

            // Normalizes whitespace and case and clicks the first visible button, link or
            // role=button whose text or value is exactly confirmar or confirm. Its result is
            // ignored; only the URL check decides.
            await Evaluate("(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();let e=[...document.querySelectorAll('button,a,[role=button]')].find(x=>x.getClientRects().length&&['confirmar','confirm'].includes(n(x.innerText||x.textContent||x.value)));if(!e)return false;e.focus();e.click();return true})()");
            for (int wait = 0; wait < 12; wait++)
            {
                object reached = await Evaluate("location.href.includes('/builder/2')");
                if (reached is bool && (bool)reached)
                {
                    Log(currentZone, "Avance", "Detalles abierto mediante respaldo");
                    return;
                }
                await Task.Delay(250);
            }
        }

        // Reads the href of a visible Confirmar/Confirm link; an empty result means no usable link
        // and leads to the exception.
        object href = await Evaluate("(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();let e=[...document.querySelectorAll('a')].find(x=>x.getClientRects().length&&['confirmar','confirm'].includes(n(x.innerText||x.textContent)));return e&&e.href?e.href:''})()");
        string target = Convert.ToString(href);
        if (!string.IsNullOrWhiteSpace(target))
        {
            Log(currentZone, "Navegación de respaldo", target);
            await Navigate(target);
            return;
        }
        throw new InvalidOperationException("Ditto mostró Confirmar, pero no aceptó el clic.");
    }
    private async Task OpenCredits()
    {
        Log(currentZone, "Espera", "Buscando Editar metadatos");
        // Three rounds, each a real click followed by up to 16 checks of 250 ms (about 4 s) for
        // the credits heading, then a scripted click with the same wait.
        for (int round = 0; round < 3; round++)
        {
            Log(currentZone, "Intento físico", "Editar metadatos #" + (round + 1));
            await ClickRealText("Editar metadatos", "Edit metadata");
            for (int attempt = 0; attempt < 16; attempt++)
            {
                object opened = await Evaluate("document.body.innerText.includes('Créditos de la pista')||document.body.innerText.includes('Track credits')");
                if (opened is bool && (bool)opened) return;
                await Task.Delay(250);
            }

            Log(currentZone, "Clic de respaldo", "Ejecutando el botón directamente");
            // Searches only buttons and role=button elements and scrolls the match to the centre
            // before clicking.
            await Evaluate("(()=>{const n=s=>(s||'').replace(/\\s+/g,' ').trim().toLocaleLowerCase();let e=[...document.querySelectorAll('button,[role=button]')].find(x=>x.getClientRects().length&&['editar metadatos','edit metadata'].includes(n(x.innerText||x.textContent)));if(!e)return false;e.scrollIntoView({behavior:'instant',block:'center'});e.focus();e.click();return true})()");
            for (int attempt = 0; attempt < 16; attempt++)
            {
                object opened = await Evaluate("document.body.innerText.includes('Créditos de la pista')||document.body.innerText.includes('Track credits')");
                if (opened is bool && (bool)opened) return;
                await Task.Delay(250);
            }
        }
        throw new InvalidOperationException("Ditto mostró Editar metadatos, pero no abrió los créditos después de tres intentos.");
    }
}
