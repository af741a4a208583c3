/*
 * Holds a browser tab's title, address and WebSocket address, and shows the title and address
 * together.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

sealed class EdgeTabInfo
{
    public string Title;
    public string Url;
    public string WebSocketUrl;
    public override string ToString() { return Title + "  —  " + Url; }
}
