using System;

/// <summary>
/// Script prefix for the portal's release-date input: it defines args, lbl(ok) and
/// pickDate(date, category[, check]), which sets the input to the date and returns
/// {ok, actual, checkedCount}.
/// </summary>
internal static class LaunchPicker
{
    internal static string DateScript(int category, int year, int month, int day)
    {
        return "var args={category:" + category + ",year:" + year + ",month:" + month + ",day:" + day + "};" +
            "function lbl(ok){return ok?'true':'false';}" +
            "function pickDate(date,category,check){var e=document.querySelector('input[name=releaseDate]');if(!e)return {ok:false,actual:date,checkedCount:0};" +
            "var p=function(n){return (n<10?'0':'')+n;};var v=date.getFullYear()+'/'+p(date.getMonth()+1)+'/'+p(date.getDate());" +
            "if(e.value!==v){Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set.call(e,v);e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));}" +
            "var actual=new Date(e.value.replace(/\\//g,'-')+'T00:00:00');" +
            "return {ok:e.value===v,actual:isNaN(actual)?date:actual,checkedCount:check&&check()?document.querySelectorAll('input[type=checkbox]:checked').length:0};}";
    }
}
