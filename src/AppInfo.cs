/*
 * Defines the application's title text as a single compile-time constant.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ObriTro;

internal static class AppInfo
{
    public const string Title = "SCHEMATIC BOARDVIEW READER BY NORTHWIND LABS";
}
