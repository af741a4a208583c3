/*
 * Automates a web page's date picker, a previous-release option and a file input by running
 * JavaScript in the page through Evaluate, or by DevTools protocol calls. Each method embeds its
 * C# values in the script as JSON literals, checks the value the script returns, and throws
 * InvalidOperationException when the element or outcome it needs is missing. The date picker is
 * stepped a month at a time until the target day can be clicked and the input shows it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed partial class DittoWindow : Form
{
    private async Task SelectDateAsync(DateTime date)
    {
        // The invariant yyyy-MM-dd form matches the picker's cell ids, and its month part compares
        // as a string in date order.
        string isoDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Serializing gives a quoted JavaScript string literal that can be spliced into the
        // scripts below.
        string isoDateJson = json.Serialize(isoDate);
        object opened = await Evaluate("(()=>{let e=document.querySelector('input[aria-label=\"Datepicker input\"]');if(!e)return false;e.click();return true})()");
        if (!(opened is bool) || !(bool)opened) throw new InvalidOperationException("No encontré el selector de fecha de Ditto.");
        // Gives the picker time to open before the first step looks for cells.
        await Task.Delay(300);
        bool selected = false;
        // Each attempt clicks the target day if it is visible, pages one month toward it, or
        // waits, so 48 attempts bound the search.
        for (int attempt = 0; attempt < 48 && !selected; attempt++)
        {
            // The shown month comes from the first non-offset cell's id, such as "dp-2024-03-05"
            // giving "2024-03"; a wanted "2024-05" compares greater, so "next" is clicked.
            string stepScript = "(()=>{let cell=document.querySelector('[data-test-id=\"dp-'+" + isoDateJson + "+'\"]');if(cell&&cell.getClientRects().length){let button=cell.querySelector('.dp__cell_inner')||cell;button.click();return 'selected';}let cells=[...document.querySelectorAll('[data-test-id^=\"dp-\"]')];let current=cells.find(x=>{let d=x.querySelector('.dp__cell_inner');return d&&!d.classList.contains('dp__cell_offset')});if(!current)return 'wait';let shown=current.getAttribute('data-test-id').slice(3,10);let wanted=" + isoDateJson + ".slice(0,7);let button=document.querySelector(wanted>shown?'[data-dp-element=\"action-next\"]':'[data-dp-element=\"action-prev\"]');if(!button)return 'wait';button.click();return 'moved'})()";
            object step = await Evaluate(stepScript);
            if (Convert.ToString(step) == "selected")
            {
                await Task.Delay(350);
                // The input may display the date in several formats, so 2024-03-05 also counts
                // when shown as "05/03/2024" or "3/5/2024".
                string[] accepted = new[] { isoDate, date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), date.ToString("d/M/yyyy", CultureInfo.InvariantCulture), date.ToString("M/d/yyyy", CultureInfo.InvariantCulture), date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) };
                string checkScript = "(()=>{let e=document.querySelector('input[aria-label=\"Datepicker input\"]');return !!e&&" + json.Serialize(accepted) + ".includes(e.value.trim())})()";
                object confirmed = await Evaluate(checkScript);
                // A failed check leaves selected false, so the loop tries again.
                selected = confirmed is bool && (bool)confirmed;
            }
            if (!selected)
            {
                await Task.Delay(250);
            }
        }
        if (!selected) throw new InvalidOperationException("Ditto no permitió seleccionar la fecha " + isoDate + ".");
    }

    private async Task ChoosePreviousReleaseOptionAsync(string[] headings, string[] choices)
    {
        // Headings match by lowercase substring and choices by exact trimmed lowercase text,
        // searched only inside the first matching heading's parent, and the first match is
        // clicked.
        string script = "(()=>{let headings=" + json.Serialize(headings) + ".map(x=>x.toLocaleLowerCase()),choices=" + json.Serialize(choices) + ".map(x=>x.toLocaleLowerCase());let h=[...document.querySelectorAll('h1,h2,h3,h4')].find(x=>headings.some(y=>x.innerText.toLocaleLowerCase().includes(y)));if(!h)return false;let p=h.parentElement;let l=[...p.querySelectorAll('label,span,div')].find(x=>choices.includes(x.innerText.trim().toLocaleLowerCase()));if(!l)return false;l.click();return true})()";
        object clicked = await Evaluate(script);
        if (!(clicked is bool) || !(bool)clicked) throw new InvalidOperationException("No encontré la opción de publicación anterior.");
    }

    private async Task SetFileInputAsync(string selector, string path)
    {
        await WaitUntilResumed();
        // The external browser path delegates the upload, and both paths pause a second afterward.
        if (useExternalEdge)
        {
            await edge.SetFileAsync(selector, path);
            await Task.Delay(1000);
            return;
        }
        // The document root's nodeId is needed as the scope for DOM.querySelector.
        Dictionary<string, object> document = json.Deserialize<Dictionary<string, object>>(await web.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{}"));
        Dictionary<string, object> root = (Dictionary<string, object>)document["root"];
        int rootNodeId = Convert.ToInt32(root["nodeId"]);
        Dictionary<string, object> queryArgs = new Dictionary<string, object>();
        queryArgs.Add("nodeId", rootNodeId);
        queryArgs.Add("selector", selector);
        string queryJson = json.Serialize(queryArgs);
        Dictionary<string, object> found = json.Deserialize<Dictionary<string, object>>(await web.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.querySelector", queryJson));
        int inputNodeId = Convert.ToInt32(found["nodeId"]);
        // DOM.querySelector reports nodeId 0 when nothing matches.
        if (inputNodeId == 0) throw new InvalidOperationException("No encontré el selector de archivo de Ditto.");
        Dictionary<string, object> filesArgs = new Dictionary<string, object>();
        filesArgs.Add("nodeId", inputNodeId);
        // Setting files through the protocol fills the input without opening a file dialog.
        filesArgs.Add("files", new[] { path });
        string filesJson = json.Serialize(filesArgs);
        await web.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles", filesJson);
        await Task.Delay(1000);
    }
}
