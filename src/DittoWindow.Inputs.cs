/*
 * Fills in form controls on the page in the window's browser, either by running JavaScript through
 * Evaluate or, for clicks, by sending mouse events at an element's on-screen center. Text fields
 * are written with the native HTMLInputElement value setter, followed by synthetic input and
 * change events. The page is then read again to confirm it kept the value. Dropdowns are opened
 * and picked through ClickBrowserElement, then confirmed by reading the selection the control
 * shows. A failure throws InvalidOperationException, which stops the calling step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class DittoWindow : Form
{
  private async Task SetReleaseName(string value)
  {
    // Serializing to JSON turns the value into a valid JavaScript string literal, so quotes or
    // backslashes in it can't break the script.
    string valueJson = json.Serialize(value);
    // Targets the first text input whose offsetParent is non-null, which is the first one
    // currently rendered. It calls the prototype setter instead of assigning e.value so that
    // listeners tracking the value see a real change.
    string script = "(()=>{let e=[...document.querySelectorAll('input[type=text]')].find(x=>x.offsetParent!==null);if(!e)return false;let s=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set;s.call(e," + valueJson + ");e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));return true})()";
    object result = await Evaluate(script);
    // Any result other than true, including null, means no visible text field was found.
    if (!(result is bool) || !(bool)result) throw new InvalidOperationException("No encontré el campo de nombre del lanzamiento.");
  }

  private async Task SetInputValue(string selector, string value)
  {
    string selectorJson = json.Serialize(selector);
    string valueJson = json.Serialize(value);
    // The script clears the field and fires a deletion input event. It then sets the value, fires
    // beforeinput and input as insertText to imitate typing, and finally fires change and blur. It
    // returns whether the element ends up holding exactly the wanted value.
    string script = string.Concat(new string[]
    {
      "(()=>{let e=document.querySelector(",
      selectorJson,
      ");if(!e)return false;e.scrollIntoView({behavior:'instant',block:'center'});e.focus();let s=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set;s.call(e,'');e.dispatchEvent(new InputEvent('input',{bubbles:true,inputType:'deleteContentBackward',data:null}));s.call(e,",
      valueJson,
      ");e.dispatchEvent(new InputEvent('beforeinput',{bubbles:true,inputType:'insertText',data:",
      valueJson,
      "}));e.dispatchEvent(new InputEvent('input',{bubbles:true,inputType:'insertText',data:",
      valueJson,
      "}));e.dispatchEvent(new Event('change',{bubbles:true}));e.blur();return e.value===",
      valueJson,
      "})()"
    });
    bool kept = false;
    // Allows up to five rounds, and a round succeeds only if the value is still present 350 ms
    // after writing, which catches pages that reset the field. The worst case waits about 5 × 650
    // ms, plus evaluation time, before throwing.
    for (int attempt = 0; attempt < 5 && !kept; attempt++)
    {
      object written = await Evaluate(script);
      if (written is bool && (bool)written)
      {
        await Task.Delay(350);
        object check = await Evaluate("(()=>{let e=document.querySelector(" + selectorJson + ");return !!e&&e.value===" + valueJson + "})()");
        kept = check is bool && (bool)check;
      }
      if (!kept)
      {
        await Task.Delay(300);
      }
    }
    if (!kept) throw new InvalidOperationException("Ditto no conservó el valor del campo " + selector + ".");
    Log(currentZone, "Campo validado", selector);
  }

  private async Task SetCheckbox(string selector, bool value)
  {
    string selectorJson = json.Serialize(selector);
    // Clicks only when the state differs, so calling this twice never toggles back. A missing
    // checkbox stops the step.
    string script = "(()=>{let e=document.querySelector(" + selectorJson + ");if(!e)return false;if(e.checked!==" + (value ? "true" : "false") + ")e.click();return true})()";
    object result = await Evaluate(script);
    if (!(result is bool) || !(bool)result) throw new InvalidOperationException("No encontré la casilla " + selector + ".");
  }

  private async Task SelectOption(string id, string[] values)
  {
    string idJson = json.Serialize(id);
    string valuesJson = json.Serialize(values);
    // Compares the combobox's displayed single value with each accepted label, trimmed and
    // case-insensitive, so a displayed "Pop " matches "pop".
    string selectedScript = "(()=>{let input=document.getElementById(" + idJson + ");let box=input&&input.closest('[role=combobox]');let current=box&&box.querySelector('.multiselect__single');return !!current&&" + valuesJson + ".some(v=>current.textContent.trim().toLocaleLowerCase()===v.toLocaleLowerCase())})()";
    object current = await Evaluate(selectedScript);
    // Returns early when an accepted value is already shown, so the list is never opened
    // needlessly.
    if (current is bool && (bool)current) return;
    string openExpression = "document.getElementById(" + idJson + ")&&document.getElementById(" + idJson + ").closest('.multiselect')";
    if (!await ClickBrowserElement(openExpression)) throw new InvalidOperationException("No encontré el selector de Ditto para " + string.Join(" / ", values) + ".");
    await Task.Delay(350);
    bool selected = false;
    // Makes up to 30 tries, each at least 250 ms apart, to give the listbox time to render. A
    // click counts only once the displayed selection matches.
    for (int attempt = 0; attempt < 30 && !selected; attempt++)
    {
      // Finds the list by the id "listbox-" plus the input id, and prefers the row's inner
      // .multiselect__option as the click target.
      string optionExpression = "(()=>{let list=document.getElementById('listbox-'+" + idJson + ");if(!list)return null;let wanted=" + valuesJson + ".map(x=>x.toLocaleLowerCase());let row=[...list.querySelectorAll('[role=option]')].find(x=>wanted.includes(x.textContent.trim().toLocaleLowerCase()));return row&&(row.querySelector('.multiselect__option')||row)})()";
      if (await ClickBrowserElement(optionExpression))
      {
        await Task.Delay(250);
        object check = await Evaluate(selectedScript);
        selected = check is bool && (bool)check;
      }
      if (!selected)
      {
        await Task.Delay(250);
      }
    }
    if (!selected) throw new InvalidOperationException("Ditto no permitió seleccionar: " + string.Join(" / ", values));
  }

  /// <summary>
  /// elementExpression is a JavaScript expression evaluated twice, so it must yield the same
  /// element both times. The method returns false when the element is missing or off-screen, and
  /// true once the click is sent, without checking its effect.
  /// </summary>
  private async Task<bool> ClickBrowserElement(string elementExpression)
  {
    await WaitUntilResumed();
    string scrollScript = "(()=>{let e=(" + elementExpression + ");if(!e)return false;e.scrollIntoView({behavior:'instant',block:'center',inline:'center'});return true})()";
    object scrolled = await EvaluateCore(scrollScript);
    if (!(scrolled is bool) || !(bool)scrolled) return false;
    // Lets the scroll settle before the element's position is measured.
    await Task.Delay(350);
    // Returns null for elements with zero width or height or lying fully outside the viewport. For
    // example, left 100 and width 40 give x = 120.
    string centerScript = "(()=>{let e=(" + elementExpression + ");if(!e)return null;let r=e.getBoundingClientRect();if(!r.width||!r.height||r.bottom<0||r.right<0||r.top>innerHeight||r.left>innerWidth)return null;return {x:r.left+r.width/2,y:r.top+r.height/2}})()";
    Dictionary<string, object> center = await EvaluateCore(centerScript) as Dictionary<string, object>;
    if (center == null || !center.ContainsKey("x") || !center.ContainsKey("y")) return false;
    double x = Convert.ToDouble(center["x"]);
    double y = Convert.ToDouble(center["y"]);
    if (useExternalEdge)
    {
      await edge.ClickAsync(x, y);
    }
    else
    {
      string moved = json.Serialize(new Dictionary<string, object>
      {
        { "type", "mouseMoved" },
        { "x", x },
        { "y", y }
      });
      string pressed = json.Serialize(new Dictionary<string, object>
      {
        { "type", "mousePressed" },
        { "x", x },
        { "y", y },
        { "button", "left" },
        { "clickCount", 1 }
      });
      string released = json.Serialize(new Dictionary<string, object>
      {
        { "type", "mouseReleased" },
        { "x", x },
        { "y", y },
        { "button", "left" },
        { "clickCount", 1 }
      });
      // Sends move, press and release in that order, each awaited, at viewport coordinates, so the
      // page receives a pointer click and not element.click().
      await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", moved);
      await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", pressed);
      await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", released);
    }
    return true;
  }
}
