/*
 * Serves a browser-hosted note editor from the app's local HTTP server and connects it to the
 * notes page view model. The constructor points the Chromium browser at this handler's index.html.
 * GetFile fills that page from an embedded template with note settings, localized labels and the
 * current theme, and streams other files from the application directory. The page then calls back
 * over HTTP: /get loads note content as JSON, /save and /notify-dirty pass edits to the view
 * model, and /content-loaded applies a pending filter. In the other direction, the public methods
 * run page script functions for search, text insertion, reading content, theming and PDF export,
 * and the skin-change subscription taken in the constructor is released in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Ixvanix.App.Services.HttpHandlers;
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using Ixvanix.Requests.Requests;
using CefSharp;
using CefSharp.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NeatView.Misc;
using NetVerge.HttpServer;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixvanix.App.ViewModels.Notes
{
    internal class NotesHttpHandler : BaseHttpController
    {
        /// <summary>
        /// The constructor does not set these services, so they must be assigned before the page
        /// sends requests, because GetFile, Get and LogRequestError use them directly.
        /// </summary>
        public IConfiguration Configuration { get; set; }

        public ILogger<NotesHttpHandler> Logger { get; set; }

        public ISettingService SettingsService { get; set; }

        public INoteEncryptionRequestsService NoteEncryptionRequestsService { get; set; }

        private readonly ChromiumWebBrowser _browser;
        private readonly NotesPageViewModel _notesPageViewModel;

        public NotesHttpHandler(ChromiumWebBrowser browser, NotesPageViewModel notesPageViewModel)
        {
            _browser = browser;
            _notesPageViewModel = notesPageViewModel;
            // The URL uses the same HttpServer.Url plus HttpRequestHandlerId prefix that GetFile
            // substitutes for {service_url}, so the page's later requests go back under this
            // prefix.
            _browser.LoadUrl(HttpServer.Url + $"/{HttpRequestHandlerId}/file/index.html");
            // AppSkin.Current holds this handler through the event until Dispose unsubscribes it.
            AppSkin.Current.SkinChanged += Current_SkinChanged;
        }

        /// <summary>
        /// This override of the base hook for request failures logs the exception under a fixed
        /// message and completes at once.
        /// </summary>
        public override Task LogRequestError(Exception exception)
        {
            Logger.LogError(exception, $"Notes http handler");
            return Task.CompletedTask;
        }

        [HttpMethod("GET", "/file/*")]
        public async Task GetFile(HttpRequestArgs args)
        {
            try
            {
                // Extract relative path from URL: /file/file.html → file.html
                var relativePath = args.Request.Path.Substring("/file/".Length).Replace('/', '\\');

                // The trailing separator makes the prefix test below match whole folders, so a
                // base of C:\App\ does not accept a sibling such as C:\App2\x.
                var baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDirectory += Path.DirectorySeparatorChar;

                var physicalPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
                // A path that resolves outside the base, such as /file/..\x.txt resolving to the
                // parent folder, ends the request here with no headers or body written.
                if (!physicalPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                    return;

                var settings = SettingsService.GetSettings<SettingsNotes>();

                Stream fileToRead;
                // Any path ending in index.html comes from the embedded template rather than disk,
                // and every occurrence of each placeholder is replaced by plain string
                // replacement.
                if (relativePath.EndsWith("index.html"))
                {
                    var staticText = MiscHelpers.ReadEmbeddedResource("Ixvanix.App.Resources.Pages.notes.html", Assembly.GetExecutingAssembly());

                    // The font setting is mapped to a CSS family and weight that are substituted
                    // as the page's default font.
                    GetDefaultFontCss(settings.FontFamily, out var defaultFontFamily, out var defaultFontWeight);

                    staticText = staticText.Replace("{service_url}", $"{HttpServer.Url}/{HttpRequestHandlerId}");
                    staticText = staticText.Replace("{fontsize}", settings.FontSize);
                    // Values placed inside script string literals go through JsString, while
                    // FontSize, LineHeight, EditorPadding and MaxContentWidth are inserted as they
                    // are.
                    staticText = staticText.Replace("{fontfamily}", JsString(settings.FontFamily));
                    staticText = staticText.Replace("{defaultfontfamily}", defaultFontFamily);
                    staticText = staticText.Replace("{defaultfontweight}", defaultFontWeight);
                    staticText = staticText.Replace("{lineheight}", settings.LineHeight);
                    staticText = staticText.Replace("{editorpadding}", settings.EditorPadding);
                    staticText = staticText.Replace("{maxcontentwidth}", settings.MaxContentWidth);
                    // Booleans become the lowercase literals true and false.
                    staticText = staticText.Replace("{toolbarvisible}", settings.ToolbarVisible ? "true" : "false");
                    // placeholder flows through a JS string literal, so wrap it safely before substituting.
                    staticText = staticText.Replace("{placeholder}", JsString(settings.Placeholder ?? Loc.Get("Settings.Editor.Placeholder.Default")));
                    staticText = staticText.Replace("{spellcheck}", settings.Spellcheck ? "true" : "false");
                    staticText = staticText.Replace("{emojihint}", JsString(Loc.Get("Editor.EmojiHint")));
                    staticText = staticText.Replace("{plaincodelabel}", JsString(Loc.Get("Editor.CodeBlock.Plain")));
                    // The localized toolbar labels arrive as ready-made CSS rules, already escaped
                    // by CssString.
                    staticText = staticText.Replace("{editorlabelscss}", BuildEditorLabelsCss());
                    // This uses the same Light and Dark strings that Current_SkinChanged later
                    // passes to ChangeTheme.
                    staticText = staticText.Replace("{theme}", AppSkin.Current.IsLight ? "Light" : "Dark");

                    // The filled page is encoded as UTF-8 before measuring, so Content-Length
                    // counts bytes, not characters.
                    var bytes = Encoding.UTF8.GetBytes(staticText);
                    fileToRead = new MemoryStream(bytes);
                }
                else
                {
                    fileToRead = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                var fileInfo = new FileInfo(physicalPath);
                // The content type comes from the requested path's extension in both branches,
                // including the template case.
                var contentType = MimeTypes.GetContentTypeFromExtension(fileInfo.Extension);

                args.Response.Headers.Add(new HttpHeader("Content-Type", contentType));
                args.Response.Headers.Add(new HttpHeader("Content-Length", fileToRead.Length.ToString()));
                args.Response.Write(fileToRead);
                fileToRead.Close();
                await Task.CompletedTask;
            }
            catch (Exception)
            {
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Builds the CSS that overrides the Quill toolbar picker labels with localized strings.
        /// </summary>
        private static string BuildEditorLabelsCss()
        {
            // Each call emits one rule, for example the text Visit with selector .a::before gives
            // .a::before { content: "Visit"; } plus a newline.
            string Rule(string selectors, string key)
            {
                return selectors + " { content: " + CssString(Loc.Get(key)) + "; }\n";
            }

            return
                Rule(".ql-snow .ql-picker.ql-size .ql-picker-label::before, .ql-snow .ql-picker.ql-size .ql-picker-item::before", "Editor.Size.Normal") +
                Rule(".ql-snow .ql-picker.ql-size .ql-picker-label[data-value=small]::before, .ql-snow .ql-picker.ql-size .ql-picker-item[data-value=small]::before", "Editor.Size.Small") +
                Rule(".ql-snow .ql-picker.ql-size .ql-picker-label[data-value=large]::before, .ql-snow .ql-picker.ql-size .ql-picker-item[data-value=large]::before", "Editor.Size.Large") +
                Rule(".ql-snow .ql-picker.ql-size .ql-picker-label[data-value=huge]::before, .ql-snow .ql-picker.ql-size .ql-picker-item[data-value=huge]::before", "Editor.Size.Huge") +
                Rule(".ql-snow .ql-tooltip::before", "Editor.Link.Visit") +
                Rule(".ql-snow .ql-tooltip[data-mode=link]::before", "Editor.Link.Enter") +
                Rule(".ql-snow .ql-tooltip a.ql-action::after", "Editor.Link.Edit") +
                Rule(".ql-snow .ql-tooltip.ql-editing a.ql-action::after", "Editor.Link.Save") +
                Rule(".ql-snow .ql-tooltip a.ql-remove::before", "Editor.Link.Remove");
        }

        /// <summary>
        /// Wraps text in double quotes and escapes it as a CSS string value.
        /// Backslash, quote and newline are escaped; newlines become a CSS escape sequence.
        /// </summary>
        private static string CssString(string value)
        {
            var sb = new StringBuilder("\"");
            // A null value becomes an empty quoted string.
            var text = value ?? string.Empty;
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '"':
                        sb.Append("\\\"");
                        break;
                    // Carriage returns are dropped, so a CRLF pair produces a single \A escape.
                    case '\r':
                        break;
                    case '\n':
                        // The trailing space ends the hex escape and CSS consumes it, so a
                        // following character such as 'B' is not read as part of the escape.
                        sb.Append("\\A ");
                        break;
                    case '<':
                        // Writing < as a hex escape keeps the text from closing a surrounding
                        // style element.
                        sb.Append("\\3C ");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// A JavaScript-safe string value: backslash, quotes and line breaks escaped, and '&lt;'
        /// neutralized so an inline &lt;script&gt; containing the literal cannot terminate the tag.
        /// </summary>
        private static string JsString(string value)
        {
            // Unlike CssString, no quotes are added, so the literal's quotes must already surround
            // the placeholder, and null and empty input both return an empty string.
            if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
            var sb = new StringBuilder(value.Length + 8);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    // U+2028 and U+2029 are escaped because older JavaScript engines treat them as
                    // line terminators inside string literals.
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    case '<': sb.Append("\\u003c"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        [HttpMethod("POST", "/save")]
        public async Task Save(HttpRequestArgs args)
        {
            // The raw body is passed to the view model unparsed.
            var requestBody = args.Request.GetContentBody();

            _notesPageViewModel.SaveNoteContent(requestBody);
            await Task.CompletedTask;
        }

        [HttpMethod("POST", "/notify-dirty")]
        public async Task NotifyDirty(HttpRequestArgs args)
        {
            _notesPageViewModel.MarkNoteDirty();
            await Task.CompletedTask;
        }

        [HttpMethod("POST", "/content-loaded")]
        public async Task ContentLoaded(HttpRequestArgs args)
        {
            // This is awaited, so the page's request stays open until the view model has applied
            // its pending filter.
            await _notesPageViewModel.ApplyPendingFilterAsync();
        }

        [HttpMethod("GET", "/get")]
        public async Task Get(HttpRequestArgs args)
        {
            // The busy dialog closes as soon as the page asks for content, before loading starts.
            _notesPageViewModel.CloseBusyDialog();

            var id = _notesPageViewModel?.SelectedNote?.Id;

            string content = null;
            // Session mode takes precedence over a selected note, and with neither a session nor
            // an id the content stays null.
            if (_notesPageViewModel?.IsSession ?? false)
                content = _notesPageViewModel.GetSessionContent();
            else if (!string.IsNullOrEmpty(id))
                content = await NoteEncryptionRequestsService.GetContent(id);

            // Missing or empty content becomes "[]", so the page gets an empty JSON array rather
            // than an empty body.
            if (string.IsNullOrEmpty(content))
                content = "[]";

            args.Response.WriteString(content, "application/json");
        }

        public void NudgeLayout()
        {
            // The methods below that check IsDisposed return false, 0 or null, or do nothing, once
            // the browser is gone instead of calling into it.
            if (!_browser.IsDisposed)
                _browser.ExecuteScriptAsync("nudgeLayout();");
        }

        public void RefreshContent()
        {
            // ExecuteScriptAsync queues the call without waiting for the script's result.
            _browser.ExecuteScriptAsync("refreshContent();");
        }

        public async Task<int> FindInNoteAsync(string query)
        {
            if (_browser.IsDisposed) return 0;
            // The query sits inside single quotes, so backslash and quote are escaped, and it's
            // becomes it\'s.
            var escaped = query.Replace("\\", "\\\\").Replace("'", "\\'");
            var response = await _browser.EvaluateScriptAsync($"findInNote('{escaped}')");
            // The count is 0 when the browser is gone, the script fails, or the result is not an
            // int.
            return response.Success && response.Result is int count ? count : 0;
        }

        public void NavigateMatch(int index)
        {
            if (!_browser.IsDisposed)
                _browser.ExecuteScriptAsync($"navigateMatch({index});");
        }

        public void ClearSearch()
        {
            if (!_browser.IsDisposed)
                _browser.ExecuteScriptAsync("clearSearch();");
        }

        public void FocusBrowser()
        {
            if (!_browser.IsDisposed)
                _browser.Focus();
        }

        public async Task<bool> InsertTextAsync(string text)
        {
            if (_browser.IsDisposed) return false;
            // CR is removed and LF becomes \n, so a\r\nb becomes a\nb inside the literal.
            var escaped = text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", string.Empty).Replace("\n", "\\n");
            var response = await _browser.EvaluateScriptAsync($"insertTextAtEnd('{escaped}')");
            // The result reports only whether the script ran without error.
            return response.Success;
        }

        public async Task<bool> IsDirtyAsync()
        {
            if (_browser.IsDisposed) return false;
            var response = await _browser.EvaluateScriptAsync("isDirty()");
            // The result is false unless the page returns the boolean true.
            return response.Success && response.Result is bool b && b;
        }

        public async Task<string> GetContentAsync()
        {
            if (_browser.IsDisposed) return null;
            var response = await _browser.EvaluateScriptAsync("getContent()");
            // The result is null when the browser is gone, the script fails, or the result is not
            // a string.
            return response.Success ? response.Result as string : null;
        }

        public override void Dispose()
        {
            // Unsubscribing first stops skin changes from reaching a handler whose routes are
            // being removed.
            AppSkin.Current.SkinChanged -= Current_SkinChanged;
            // The base removes this handler from the server, so its routes stop answering.
            base.Dispose();
        }

        private void Current_SkinChanged(object sender, global::System.EventArgs e)
        {
            if (!_browser.IsDisposed)
            {
                var theme = AppSkin.Current.IsLight ? "Light" : "Dark";
                _browser.ExecuteScriptAsync($"ChangeTheme('{theme}');");
            }
        }

        private static void GetDefaultFontCss(string fontSetting, out string fontFamily, out string fontWeight)
        {
            // The weight defaults to 400 so only roboto-light needs to override it, and an unknown
            // or null setting falls through to sans-serif.
            fontWeight = "400";
            switch (fontSetting)
            {
                case "roboto-light":
                    fontFamily = "'Roboto', sans-serif";
                    fontWeight = "300";
                    break;
                case "roboto":
                    fontFamily = "'Roboto', sans-serif";
                    break;
                case "inter":
                    fontFamily = "'Inter', sans-serif";
                    break;
                case "jetbrains-mono":
                    fontFamily = "'JetBrains Mono', monospace";
                    break;
                case "merriweather":
                    fontFamily = "'Merriweather', serif";
                    break;
                case "ubuntu-mono":
                    fontFamily = "'Ubuntu Mono', monospace";
                    break;
                case "serif":
                    fontFamily = "serif";
                    break;
                case "monospace":
                    fontFamily = "monospace";
                    break;
                default:
                    fontFamily = "sans-serif";
                    break;
            }
        }

        public async Task ExportToPdf(string path)
        {
            // Pre-export: adjust page background based on theme
            bool isDark = AppSkin.Current.IsDark;
            _browser.ExecuteScriptAsync($"preExport({(isDark ? "true" : "false")});");

            // Wait for page to finish reflowing after coloring changes
            await Task.Delay(300);

            // Generate the PDF
            await _browser.PrintToPdfAsync(path);

            // Post-export: restore normal background
            _browser.ExecuteScriptAsync($"postExport({(isDark ? "true" : "false")});");
        }
    }
}
