/*
 * Lets outside tools inspect and drive the running WPF app through text addresses. UiSelector
 * parses address strings and property paths without touching WPF. Each public UiAutomation method
 * runs its work through OnUi, which uses the application dispatcher and turns exceptions into
 * failed UiResults. View models are collected by walking every window's visual tree and recording
 * each new DataContext in tree order, so a "#n" address from Tree stays valid only while the trees
 * are unchanged. Element addresses "@Type:index" count FrameworkElements of that type across all
 * windows in the same depth-first order that FindElement uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NeatView.Automation
{
    /// <summary>
    /// A parsed target or element address: omitted (topmost view model), "#index", a view model type
    /// name, "@Name" or "@Type:index". Holds no WPF types.
    /// </summary>
    public sealed class UiSelector
    {
        public bool IsTopmost { get; private set; }
        public bool IsElement { get; private set; }
        public int Index { get; private set; } = -1;
        public string Name { get; private set; }
        public string TypeName { get; private set; }

        public static UiSelector Parse(string text)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text))
                return new UiSelector { IsTopmost = true };
            if (text[0] == '#')
                return int.TryParse(text.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                    ? new UiSelector { Index = index }
                    : throw new FormatException($"'{text}' is not '#index'.");
            if (text[0] != '@')
                return new UiSelector { TypeName = text };
            var body = text.Substring(1);
            int colon = body.LastIndexOf(':');
            if (colon < 0)
                return body.Length > 0 ? new UiSelector { IsElement = true, Name = body } : throw new FormatException("'@' needs a name.");
            if (colon == 0 || !int.TryParse(body.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                throw new FormatException($"'{text}' is not '@Name' or '@Type:index'.");
            return new UiSelector { IsElement = true, TypeName = body.Substring(0, colon), Index = n };
        }

        /// <summary>Splits "Items[0].Category" into "Items", "[0]", "Category".</summary>
        public static IList<string> ParsePath(string path)
        {
            var parts = new List<string>();
            // Each dot-separated segment gives its leading name, if any, then each bracket group
            // in turn, so 'a[0][1]' yields 'a', '[0]' and '[1]'. A segment may also start straight
            // with '['. An empty segment, as in 'a..b' or a null or empty path, throws 'Empty
            // segment'.
            foreach (var dotted in (path ?? "").Split('.'))
            {
                var rest = dotted.Trim();
                int open = rest.IndexOf('[');
                var name = open < 0 ? rest : rest.Substring(0, open);
                if (name.Length > 0) parts.Add(name);
                else if (open != 0) throw new FormatException($"Empty segment in path '{path}'.");
                while (open >= 0)
                {
                    int close = rest.IndexOf(']', open);
                    if (close < 0) throw new FormatException($"Missing ']' in path '{path}'.");
                    parts.Add(rest.Substring(open, close - open + 1));
                    rest = rest.Substring(close + 1);
                    // Only another '[' directly after the ']' continues the loop; anything else,
                    // as in 'a[0]x', throws.
                    open = rest.Length == 0 ? -1 : rest[0] == '[' ? 0 : throw new FormatException($"Bad indexer in path '{path}'.");
                }
            }
            if (parts.Count == 0) throw new FormatException("Empty path.");
            return parts;
        }
    }

    /// <summary>
    /// Inspects and drives the app's open windows for the MCP UI tools: view models are found as the
    /// DataContexts in the visual trees of Application.Current.Windows, elements by name or type index.
    /// Everything touching WPF runs on the UI dispatcher.
    /// </summary>
    public static class UiAutomation
    {
        /// <summary>Turns a tool argument into the value for the given parameter type (e.g. a note id into its view model).</summary>
        public static Func<object, Type, object> ParameterResolver { get; set; }

        public static Task<UiResult> Tree(bool includeProperties) => OnUi(() =>
        {
            // Position i in ViewModels() is what '#i' resolves to in FindViewModel, because both
            // enumerate in the same order.
            var nodes = ViewModels().Select((n, i) => Describe(n, i, includeProperties)).ToList();
            return UiResult.Success().With("count", nodes.Count).With("viewModels", nodes);
        });

        public static Task<UiResult> Get(string selector, string path) => OnUi(() =>
        {
            var vm = FindViewModel(selector, out var fail);
            if (vm == null) return fail;
            // A null anywhere along the path yields null. A missing property or a bad indexer
            // throws, and OnUi reports that as EXCEPTION.
            var value = Read(vm.Item1, UiSelector.ParsePath(path));
            // deep is true, so a list value comes back as up to 100 item texts rather than only a
            // count.
            return UiResult.Success().With("target", vm.Item1.GetType().Name).With("path", path).With("value", Simple(value, true));
        });

        public static Task<UiResult> Set(string selector, string path, object value) => OnUi(() =>
        {
            var vm = FindViewModel(selector, out var fail);
            if (vm == null) return fail;
            var parts = UiSelector.ParsePath(path);
            // The owner is read from all parts but the last. For a one-part path, Take(0) is empty
            // and the owner is the view model itself. A last part that is an indexer finds no
            // property and fails as NOT_WRITABLE.
            var owner = Read(vm.Item1, parts.Take(parts.Count - 1).ToList());
            var property = owner?.GetType().GetProperty(parts[parts.Count - 1], BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                return UiResult.Fail("NOT_WRITABLE", $"'{path}' is not a writable property.");
            var old = property.GetValue(owner);
            // The value is converted to the property's type by ConvertTo, e.g. the string '3'
            // becomes 3 for an int property.
            property.SetValue(owner, ConvertTo(value, property.PropertyType));
            // The new value is read back from the property rather than echoed, so it shows what
            // the setter actually stored.
            return UiResult.Success().With("target", vm.Item1.GetType().Name).With("path", path)
                .With("oldValue", Simple(old, false)).With("value", Simple(property.GetValue(owner), false));
        });

        public static Task<UiResult> Clickables(string selector, bool includeHidden) => OnUi(() =>
        {
            // A selector limits the results to the element carrying that view model and its
            // descendants; without one, every window is searched.
            FrameworkElement scope = null;
            if (!string.IsNullOrWhiteSpace(selector))
            {
                var vm = FindViewModel(selector, out var fail);
                if (vm == null) return fail;
                scope = vm.Item2;
            }
            // A name used more than once cannot address a single element, so such elements get a
            // type index instead.
            var names = Elements().Where(e => e.Name.Length > 0).GroupBy(e => e.Name).ToDictionary(g => g.Key, g => g.Count());
            var counters = new Dictionary<string, int>();
            var list = new List<Dictionary<string, object>>();
            foreach (var element in Elements())
            {
                var typeName = element.GetType().Name;
                // The counter advances for every element before any filtering. The index is
                // therefore the element's position among all elements of its runtime type in
                // Elements() order, which is the count FindElement skips through. For example, a
                // hidden third Button still takes index 2.
                counters.TryGetValue(typeName, out int index);
                counters[typeName] = index + 1;
                if (!IsClickable(element) || (scope != null && scope != element && !scope.IsAncestorOf(element)))
                    continue;
                // Hidden or out-of-window elements are dropped unless includeHidden is set.
                // hitTestable still reports whether a click at the centre would reach the element.
                bool onScreen = OnScreen(element, out bool hitTestable);
                if (!includeHidden && !onScreen)
                    continue;
                // command is the path of a bound Command, tried first through ButtonBase and then
                // through MenuItem, or null when nothing is bound.
                list.Add(new Dictionary<string, object>
                {
                    ["address"] = element.Name.Length > 0 && names[element.Name] == 1 ? "@" + element.Name : $"@{typeName}:{index}",
                    ["kind"] = typeName,
                    ["text"] = TextOf(element),
                    ["command"] = BindingOperations.GetBindingExpression(element, ButtonBase.CommandProperty)?.ParentBinding.Path?.Path
                        ?? BindingOperations.GetBindingExpression(element, MenuItem.CommandProperty)?.ParentBinding.Path?.Path,
                    ["enabled"] = element.IsEnabled,
                    ["visible"] = onScreen,
                    ["hitTestable"] = hitTestable,
                });
            }
            return UiResult.Success().With("count", list.Count).With("elements", list);
        });

        public static Task<UiResult> Click(string selector) => OnUi(() =>
        {
            var element = FindElement(selector, out var fail);
            if (element == null) return fail;
            // Hidden is checked before disabled, so the message says hidden when both apply.
            if (!element.IsVisible || !element.IsEnabled)
                return UiResult.Fail("NOT_CLICKABLE", $"'{selector}' is {(element.IsVisible ? "disabled" : "hidden")}.");
            // Automation patterns are tried in a fixed order: invoke, toggle, selection, direct
            // IsSelected for list and tab items, expand or collapse, and finally keyboard focus.
            // The first one that applies is performed and named in the result.
            var peer = UIElementAutomationPeer.CreatePeerForElement(element);
            string action;
            if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke) { invoke.Invoke(); action = "invoke"; }
            else if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider toggle) { toggle.Toggle(); action = "toggle"; }
            else if (peer?.GetPattern(PatternInterface.SelectionItem) is ISelectionItemProvider select) { select.Select(); action = "select"; }
            else if (element is ListBoxItem || element is TabItem) { Selector.SetIsSelected(element, true); action = "select"; }
            else if (peer?.GetPattern(PatternInterface.ExpandCollapse) is IExpandCollapseProvider expand)
            {
                // Any state other than Collapsed collapses, including partially expanded.
                if (expand.ExpandCollapseState == System.Windows.Automation.ExpandCollapseState.Collapsed) expand.Expand(); else expand.Collapse();
                action = "expandCollapse";
            }
            else if (element.Focusable) { element.Focus(); action = "focus"; }
            else return UiResult.Fail("NOT_CLICKABLE", $"'{selector}' ({element.GetType().Name}) has nothing to click.");
            return UiResult.Success().With("element", selector).With("kind", element.GetType().Name).With("action", action);
        });

        /// <summary>A null text types nothing and only reports the element's kind.</summary>
        public static Task<UiResult> TypeInto(string selector, string text, bool append) => OnUi(() =>
        {
            var element = FindElement(selector, out var fail);
            if (element == null) return fail;
            // PasswordBox does not derive from TextBox, so the two are tested separately; any
            // other element cannot be typed into.
            var kind = element is PasswordBox ? "PasswordBox" : element is TextBox ? "TextBox" : null;
            if (kind == null)
                return UiResult.Fail("NOT_TYPEABLE", $"'{selector}' is a {element.GetType().Name}, not a text or password box.");
            if (text != null)
            {
                // Enabled is checked only when text is given, so a null text on a disabled box
                // still succeeds.
                if (!element.IsEnabled)
                    return UiResult.Fail("NOT_TYPEABLE", $"'{selector}' is disabled.");
                if (element is PasswordBox password)
                    password.Password = append ? password.Password + text : text;
                else
                {
                    var box = (TextBox)element;
                    box.Text = append ? box.Text + text : text;
                    // A TextBox Text binding normally updates its source on lost focus;
                    // UpdateSource pushes the new text to the bound property at once.
                    BindingOperations.GetBindingExpression(box, TextBox.TextProperty)?.UpdateSource();
                }
            }
            return UiResult.Success().With("element", selector).With("kind", kind);
        });

        public static Task<UiResult> Invoke(string selector, string name, object argument) => OnUi(() =>
        {
            var vm = FindViewModel(selector, out var fail);
            if (vm == null) return fail;
            // A null name looks up an empty property name and so fails as NO_COMMAND. A property
            // that holds null or a non-command fails the same way.
            var property = vm.Item1.GetType().GetProperty(name ?? "", BindingFlags.Public | BindingFlags.Instance);
            if (!(property?.GetValue(vm.Item1) is ICommand command))
                return UiResult.Fail("NO_COMMAND", $"{vm.Item1.GetType().Name} has no command '{name}'.");
            var type = command.GetType();
            // The parameter type is the first generic argument of the command's runtime type, so a
            // command of type X<int> turns '5' into 5. A non-generic command gets the argument
            // unchanged after ParameterResolver.
            var parameter = ConvertTo(argument, type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object));
            // CanExecute is asked with the converted parameter, so a refusal is reported instead
            // of executed.
            if (!command.CanExecute(parameter))
                return UiResult.Fail("CANNOT_EXECUTE", $"{name} cannot execute now.");
            command.Execute(parameter);
            return UiResult.Success().With("target", vm.Item1.GetType().Name).With("command", name);
        });

        /// <summary>Polls the path until its text equals the expected text (case-insensitive); timeout in seconds, 0 means 10.</summary>
        public static async Task<UiResult> Wait(string selector, string path, string expected, int timeout)
        {
            // A timeout of 0 or less becomes 10 seconds and anything above 60 is cut to 60; e.g.
            // 90 waits at most 60 seconds.
            timeout = timeout <= 0 ? 10 : Math.Min(timeout, 60);
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // Each poll is a full Get on the dispatcher, so selector and path are resolved
                // afresh every 100 ms. A failure such as NOT_FOUND ends the wait at once.
                var result = await Get(selector, path);
                if (!result.Ok)
                    return result;
                var text = Text(result.Data["value"]);
                // Text writes null as 'null', so a null expected value matches a null value, as
                // does 'null' itself; the comparison ignores case.
                if (string.Equals(text, expected, StringComparison.OrdinalIgnoreCase) || (expected == null && text == "null"))
                    return result.With("elapsedMs", watch.ElapsedMilliseconds);
                // The timeout is checked after the comparison, so the last reading still counts
                // before giving up.
                if (watch.Elapsed.TotalSeconds >= timeout)
                    return UiResult.Fail("TIMEOUT", $"{path} is still '{text}' after {timeout}s, expected '{expected}'.").With("value", text);
                await Task.Delay(100);
            }
        }

        /// <summary>label is the mode ('window' or 'desktop'), count the render scale 1-4.</summary>
        public static Task<UiResult> Screenshot(string folder, string prefix, string label, int count) => OnUi(() =>
        {
            // The target is the active window, else the main window, else the first open window.
            var window = Windows().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow ?? Windows().FirstOrDefault();
            if (window == null || !window.IsVisible)
                return UiResult.Fail("NO_WINDOW", "No visible window to capture.");
            var mode = string.IsNullOrEmpty(label) ? "window" : label.ToLowerInvariant();
            // count is clamped to 1-4, e.g. 0 gives 1 and 7 gives 4.
            int scale = Math.Max(1, Math.Min(4, count));
            // dpi is the device-pixel factor of the window's display, e.g. 1.5 at 150% scaling,
            // and 1 when there is no presentation source.
            double dpi = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            var origin = window.PointToScreen(new Point(0, 0));
            // Sizes are in device pixels: an 800x600 window at factor 1.5 gives 1200x900.
            int width = (int)Math.Ceiling(window.ActualWidth * dpi), height = (int)Math.Ceiling(window.ActualHeight * dpi);
            Directory.CreateDirectory(folder);
            // File names include the prefix, the mode and a local timestamp to the millisecond.
            var file = Path.Combine(folder, $"{prefix}-{mode}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            // Desktop mode copies whatever is on screen in the window's rectangle, overlapping
            // windows included, at device size, so scale is forced to 1.
            if (mode == "desktop")
            {
                scale = 1;
                using (var bitmap = new System.Drawing.Bitmap(width, height))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                        graphics.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, new System.Drawing.Size(width, height));
                    bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            else if (mode == "window")
            {
                // Window mode renders the window's own visual through a VisualBrush, so
                // overlapping windows do not appear. The bitmap is the pixel size times scale, at
                // 96 x factor x scale DPI, so the DIP-sized drawing fills it: 1200x900 at scale 2
                // becomes 2400x1800 at 288 DPI.
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                    context.DrawRectangle(new VisualBrush(window), null, new Rect(0, 0, window.ActualWidth, window.ActualHeight));
                var bitmap = new RenderTargetBitmap(width * scale, height * scale, 96 * dpi * scale, 96 * dpi * scale, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(file))
                    encoder.Save(stream);
            }
            else
                return UiResult.Fail("INVALID_ARGUMENT", $"Unknown mode '{label}'.");
            // windowRect is in device pixels, as given by PointToScreen and the scaled sizes.
            return UiResult.Success().With("path", file).With("mode", mode).With("scale", scale).With("dpiScale", dpi)
                .With("windowRect", new { x = (int)origin.X, y = (int)origin.Y, width, height });
        });

        /// <summary>The last lines (0 means 50, at most 500) of the newest log file in the folder, with a count of error lines.</summary>
        public static UiResult TailLog(string folder, int lines)
        {
            // A value of 0 or less means 50, and more than 500 is cut to 500.
            lines = lines <= 0 ? 50 : Math.Min(lines, 500);
            // No lambdas here: they would share the closure class with the WPF ones, which Mono cannot load.
            FileInfo file = null;
            // The file with the newest last write time wins; on a tie, the ordinally greater name
            // is kept. A missing folder ends in NO_LOG.
            if (Directory.Exists(folder))
                foreach (var candidate in new DirectoryInfo(folder).GetFiles("log*.txt"))
                    if (file == null || candidate.LastWriteTimeUtc > file.LastWriteTimeUtc
                        || (candidate.LastWriteTimeUtc == file.LastWriteTimeUtc && string.CompareOrdinal(candidate.Name, file.Name) > 0))
                        file = candidate;
            if (file == null)
                return UiResult.Fail("NO_LOG", $"No log file in '{folder}'.");
            var tail = new Queue<string>();
            // Sharing read, write and delete lets the file be read while a logger still holds it
            // open.
            using (var reader = new StreamReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The queue keeps only the last 'lines' lines as the whole file is read once.
                    tail.Enqueue(line);
                    if (tail.Count > lines) tail.Dequeue();
                }
            }
            // Errors are counted only in the returned tail, by the '[ERR]' or '[FTL]' markers or
            // the word 'Exception'.
            int errors = 0;
            foreach (var line in tail)
                if (line.Contains("[ERR]") || line.Contains("[FTL]") || line.Contains("Exception"))
                    errors++;
            return UiResult.Success().With("file", file.FullName).With("count", tail.Count).With("errorCount", errors).With("lines", tail.ToList());
        }

        /// <summary>
        /// Runs work on the dispatcher and completes the task with its result. A FormatException,
        /// as thrown by selector and path parsing, becomes INVALID_SELECTOR, and anything else
        /// becomes EXCEPTION. A TargetInvocationException, which reflection uses to wrap exceptions
        /// from getters and setters, reports its inner message.
        /// </summary>
        private static Task<UiResult> OnUi(Func<UiResult> work)
        {
            var app = Application.Current;
            // Without an application there is no dispatcher, so the failure is returned without
            // switching threads.
            if (app == null)
                return Task.FromResult(UiResult.Fail("NO_APPLICATION", "The UI is not running."));
            return app.Dispatcher.InvokeAsync(() =>
            {
                try { return work(); }
                catch (FormatException ex) { return UiResult.Fail("INVALID_SELECTOR", ex.Message); }
                catch (Exception ex) { return UiResult.Fail("EXCEPTION", (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message); }
            }).Task;
        }

        private static IEnumerable<Window> Windows() => Application.Current.Windows.OfType<Window>();

        private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            yield return root;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                foreach (var d in Descendants(VisualTreeHelper.GetChild(root, i)))
                    yield return d;
        }

        private static IEnumerable<FrameworkElement> Elements() => Windows().SelectMany(Descendants).OfType<FrameworkElement>();

        /// <summary>Each distinct DataContext in tree order, with the element that first carries it and its depth; item containers are skipped.</summary>
        private static List<Tuple<object, FrameworkElement, int, Window>> ViewModels()
        {
            var seen = new HashSet<object>();
            var list = new List<Tuple<object, FrameworkElement, int, Window>>();
            foreach (var window in Windows())
                Walk(window, null, 0, window, seen, list);
            return list;
        }

        /// <summary>
        /// Each child inherits the current context. A DataContext is recorded only when it differs
        /// by reference from the parent's, is a reference type other than string, is not on an item
        /// container, and was not seen before. Depth rises only on a recorded one, so it counts
        /// view model nesting, not visual depth: Window(A) &gt; Grid(A) &gt; UserControl(B) gives A
        /// at 0 and B at 1.
        /// </summary>
        private static void Walk(DependencyObject node, object parentContext, int depth, Window window, HashSet<object> seen,
            List<Tuple<object, FrameworkElement, int, Window>> list)
        {
            var context = parentContext;
            if (node is FrameworkElement element && element.DataContext != null)
            {
                context = element.DataContext;
                // Item containers are skipped, and because context is already set to the item,
                // their children see the same reference and are skipped too, so list rows never
                // appear.
                if (!ReferenceEquals(context, parentContext) && !(context is string) && !context.GetType().IsValueType
                    && ItemsControl.ItemsControlFromItemContainer(element) == null && seen.Add(context))
                {
                    list.Add(Tuple.Create(context, element, depth, window));
                    depth++;
                }
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                Walk(VisualTreeHelper.GetChild(node, i), context, depth, window, seen, list);
        }

        private static Tuple<object, FrameworkElement> FindViewModel(string selector, out UiResult fail)
        {
            var parsed = UiSelector.Parse(selector);
            var all = ViewModels();
            Tuple<object, FrameworkElement, int, Window> found;
            // An element address never names a view model, so it ends in NOT_FOUND.
            if (parsed.IsElement)
                found = null;
            else if (parsed.IsTopmost)
            {
                var active = Windows().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
                var inWindow = all.Where(n => n.Item4 == active).ToList();
                // OrderBy is stable, so LastOrDefault picks the deepest entry and, among equally
                // deep ones, the last in tree order. If the chosen window has no entries, every
                // window is searched.
                found = (inWindow.Count > 0 ? inWindow : all).OrderBy(n => n.Item3).LastOrDefault();
            }
            else if (parsed.Index >= 0)
                found = parsed.Index < all.Count ? all[parsed.Index] : null;
            else
                found = all.LastOrDefault(n => string.Equals(n.Item1.GetType().Name, parsed.TypeName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n.Item1.GetType().FullName, parsed.TypeName, StringComparison.OrdinalIgnoreCase));
            fail = found == null ? UiResult.Fail("NOT_FOUND", $"No view model matches '{selector}'.") : null;
            // The element carrying the view model is returned with it, and Clickables uses that
            // element as its search scope.
            return found == null ? null : Tuple.Create(found.Item1, found.Item2);
        }

        private static FrameworkElement FindElement(string selector, out UiResult fail)
        {
            var parsed = UiSelector.Parse(selector);
            FrameworkElement found = null;
            if (!parsed.IsElement)
                fail = UiResult.Fail("INVALID_SELECTOR", $"'{selector}' is not an element address ('@Name' or '@Type:index').");
            else
            {
                // A name prefers a visible element, since OrderByDescending puts true first;
                // otherwise the first in tree order is taken. A type index counts all elements of
                // that exact runtime type, hidden ones included, which matches Clickables'
                // numbering; subclasses are not counted.
                found = parsed.Name != null
                    ? Elements().Where(e => e.Name == parsed.Name).OrderByDescending(e => e.IsVisible).FirstOrDefault()
                    : Elements().Where(e => e.GetType().Name == parsed.TypeName).Skip(parsed.Index).FirstOrDefault();
                fail = found == null ? UiResult.Fail("NOT_FOUND", $"No element matches '{selector}'.") : null;
            }
            return found;
        }

        private static Dictionary<string, object> Describe(Tuple<object, FrameworkElement, int, Window> node, int index, bool includeProperties)
        {
            var vm = node.Item1;
            var properties = new Dictionary<string, object>();
            var commands = new List<object>();
            foreach (var property in vm.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers and write-only properties are skipped.
                if (property.GetIndexParameters().Length > 0 || !property.CanRead)
                    continue;
                bool isCommand = typeof(ICommand).IsAssignableFrom(property.PropertyType);
                if (!isCommand && !includeProperties)
                    continue;
                object value;
                // A throwing getter is shown as the exception's type name in angle brackets, taken
                // from the inner exception when reflection wrapped it.
                try { value = property.GetValue(vm); }
                catch (Exception ex) { value = "<" + (ex.InnerException ?? ex).GetType().Name + ">"; }
                // A command-typed property holding null is listed neither as a command nor as a
                // property.
                if (value is ICommand command)
                {
                    bool can;
                    // CanExecute is asked with null, and a command that throws is listed as not
                    // executable.
                    try { can = command.CanExecute(null); } catch { can = false; }
                    commands.Add(new Dictionary<string, object> { ["name"] = property.Name, ["canExecute"] = can });
                }
                else if (!isCommand)
                    properties[property.Name] = Simple(value, false);
            }
            // The title is the first of these names that is a non-indexed string property, e.g.
            // Header when there is no Title.
            var title = new[] { "Title", "Header", "DisplayName", "Name" }
                .Select(n => vm.GetType().GetProperty(n)).FirstOrDefault(p => p != null && p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0);
            // The '#index' address works for Get, Set and Invoke as long as ViewModels() still
            // yields the same order.
            var node2 = new Dictionary<string, object>
            {
                ["index"] = index,
                ["address"] = "#" + index,
                ["type"] = vm.GetType().Name,
                ["title"] = title?.GetValue(vm) as string,
                ["window"] = node.Item4.Title,
                ["depth"] = node.Item3,
                ["commands"] = commands,
            };
            if (includeProperties)
                node2["properties"] = properties;
            return node2;
        }

        private static object Read(object target, IList<string> parts)
        {
            foreach (var part in parts)
            {
                // A null partway along ends the read with null instead of an error.
                if (target == null)
                    return null;
                if (part[0] == '[')
                {
                    // Quotes are stripped, so ['key'], ["key"] and [key] all look up key.
                    var key = part.Substring(1, part.Length - 2).Trim('"', '\'');
                    // Lists and dictionaries are tried before plain sequences. A non-numeric key
                    // on a list falls through to the later cases and throws unless the list is
                    // also a dictionary.
                    if (target is IList list && int.TryParse(key, out int i)) target = list[i];
                    else if (target is IDictionary map) target = map[key];
                    else if (target is IEnumerable items && int.TryParse(key, out i)) target = items.Cast<object>().ElementAt(i);
                    else throw new InvalidOperationException($"{target.GetType().Name} cannot be indexed by {part}.");
                }
                else
                {
                    var property = target.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance)
                        ?? throw new InvalidOperationException($"{target.GetType().Name} has no property '{part}'.");
                    target = property.GetValue(target);
                }
            }
            return target;
        }

        private static object ConvertTo(object value, Type type)
        {
            // ParameterResolver sees every non-null value first and may replace it with one of the
            // wanted type.
            if (value != null && ParameterResolver != null)
                value = ParameterResolver(value, type);
            if (value == null || type.IsInstanceOfType(value))
                return value;
            // Strings go through the type's converter with invariant culture, e.g. '2.5' to a
            // double. Other values use ChangeType on a nullable's underlying type, so a long 3
            // aimed at int? gives 3.
            if (value is string text)
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        /// <summary>A value as JSON can carry it: primitives as they are, other objects as text; lists (when deep) as their items' text.</summary>
        private static object Simple(object value, bool deep)
        {
            // string is tested before IEnumerable so that text stays text.
            if (value == null || value is string || value is bool || value is decimal || value.GetType().IsPrimitive)
                return value;
            if (value is IEnumerable items)
            {
                var all = items.Cast<object>().ToList();
                // A shallow list shows only its count, e.g. '[12 items]'. A deep list gives at
                // most its first 100 items, each made shallow.
                return deep ? (object)all.Take(100).Select(v => Simple(v, false)).ToList() : $"[{all.Count} items]";
            }
            // Any other value becomes its invariant-culture text.
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Bools are written in lower case as in JSON, and null becomes 'null' for Wait's
        /// comparison and messages.
        /// </summary>
        private static string Text(object value) =>
            value == null ? "null" : value is bool b ? (b ? "true" : "false") : System.Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text and password boxes are included so that Clickables also lists TypeInto targets.
        /// </summary>
        private static bool IsClickable(FrameworkElement e) =>
            e is ButtonBase || e is MenuItem || e is ComboBox || e is ListBox || e is ListBoxItem || e is TabItem || e is TextBox || e is PasswordBox;

        /// <summary>
        /// Tries, in order, a text box's text, a string header, string content and then the
        /// automation name; a non-string header or content falls through.
        /// </summary>
        private static string TextOf(FrameworkElement e)
        {
            if (e is TextBox box) return box.Text;
            if (e is HeaderedItemsControl headered && headered.Header is string header) return header;
            if (e is ContentControl control && control.Content is string content) return content;
            var name = System.Windows.Automation.AutomationProperties.GetName(e);
            return string.IsNullOrEmpty(name) ? null : name;
        }

        /// <summary>Whether the element is visible inside its window, and whether a click at its centre would land on it.</summary>
        private static bool OnScreen(FrameworkElement e, out bool hitTestable)
        {
            hitTestable = false;
            var window = Window.GetWindow(e);
            if (!e.IsVisible || window == null)
                return false;
            // Only the centre is tested, so an element whose centre lies outside the window's
            // actual size counts as off screen even if part of it shows.
            var centre = e.TranslatePoint(new Point(e.ActualWidth / 2, e.ActualHeight / 2), window);
            if (centre.X < 0 || centre.Y < 0 || centre.X > window.ActualWidth || centre.Y > window.ActualHeight)
                return false;
            // hitTestable is true only when the topmost hit is the element or one of its
            // descendants, so an overlay covering the centre makes it false.
            hitTestable = window.InputHitTest(centre) is Visual hit && (hit == e || e.IsAncestorOf(hit));
            return true;
        }
    }
}
