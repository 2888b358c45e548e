/*
 * Part of the dock window that turns dragged or pasted data into shortcuts and manages the section
 * dividers between dock items. Drop data is searched for web URLs, shell item ID lists, file paths
 * or shell: names, and these become .url or .lnk files in a target folder under sanitized, unique
 * names. Icon images are cached per path, size and saturation, and an IconDock.lnk in the dock
 * folder can redirect which folder is shown. A right-click on a separator band stores the
 * row-start base name in a field; the menu actions read that field, edit the row-start set and
 * label map, then save and reload.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IPersistFile = System.Runtime.InteropServices.ComTypes.IPersistFile;

namespace IconDockWpf
{
    public partial class MainWindow : System.Windows.Window
    {
        // ---- URL helpers ----
        private static System.Collections.Generic.List<string> ExtractUrlsFromDataObject(System.Windows.IDataObject data)
        {
            // Collects candidate web URLs from the formats the data object offers, in a fixed
            // priority: the wide URL format, the ANSI URL format, the first URL in plain text
            // (Unicode text is preferred, and only one text format is read), then the first
            // http(s) href in HTML. Duplicates are dropped case-insensitively, so a browser drop
            // that carries one link in several formats yields one entry. An empty list means
            // nothing URL-like was found.
            var urls = new System.Collections.Generic.List<string>();

            // Both URL formats may arrive as a string or as a MemoryStream. The flag passed below
            // chooses UTF-16 or the system ANSI code page for decoding. An exception while reading
            // one format is swallowed, so the remaining formats are still tried.
            if (data.GetDataPresent("UniformResourceLocatorW"))
            {
                try
                {
                    object v = data.GetData("UniformResourceLocatorW");
                    string s = DataObjectStringFromVariant(v, true);
                    // LooksLikeHttpUrl tests the untrimmed string, so a value with leading
                    // whitespace is rejected. Only the value that is added gets trimmed.
                    if (!string.IsNullOrWhiteSpace(s) && LooksLikeHttpUrl(s))
                        urls.Add(s.Trim());
                }
                catch { }
            }

            if (data.GetDataPresent("UniformResourceLocator"))
            {
                try
                {
                    object v = data.GetData("UniformResourceLocator");
                    string s = DataObjectStringFromVariant(v, false);
                    if (!string.IsNullOrWhiteSpace(s) && LooksLikeHttpUrl(s))
                        urls.Add(s.Trim());
                }
                catch { }
            }

            if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText))
            {
                // SafeCast returns null when the payload is not a string, and FirstUrlInString
                // treats null as no URL.
                string s = SafeCast<string>(data.GetData(System.Windows.DataFormats.UnicodeText));
                var m = FirstUrlInString(s);
                if (!string.IsNullOrEmpty(m)) urls.Add(m);
            }
            else if (data.GetDataPresent(System.Windows.DataFormats.Text))
            {
                string s = SafeCast<string>(data.GetData(System.Windows.DataFormats.Text));
                var m = FirstUrlInString(s);
                if (!string.IsNullOrEmpty(m)) urls.Add(m);
            }

            if (data.GetDataPresent(System.Windows.DataFormats.Html))
            {
                string html = SafeCast<string>(data.GetData(System.Windows.DataFormats.Html));
                if (!string.IsNullOrWhiteSpace(html))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(
                        html,
                        "href\\s*=\\s*[\"'](?<u>https?://[^\"'>\\s]+)[\"']",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    );
                    if (m.Success) urls.Add(m.Groups["u"].Value);
                }
            }

            // distinct, preserve original order
            return urls.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string? FirstUrlInString(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;

            var m = System.Text.RegularExpressions.Regex.Match(
                s,
                "https?://\\S+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            return m.Success ? m.Value.TrimEnd('.', ',', ';', ')') : null;
        }

        private static bool LooksLikeHttpUrl(string? s)
        {
            // Checks only the scheme prefix, case-insensitively; the rest of the string is not
            // validated.
            if (string.IsNullOrWhiteSpace(s)) return false;
            return s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static T? SafeCast<T>(object? o) where T : class
        {
            // The as operator yields null for a value of another type instead of throwing.
            try { return o as T; } catch { return null; }
        }

        /// <summary>
        /// Turns a data-object payload into text. Strings pass through unchanged, MemoryStreams are
        /// decoded and disposed, and any other object falls back to ToString. Null input gives
        /// null.
        /// </summary>
        private static string? DataObjectStringFromVariant(object? data, bool unicode)
        {
            if (data == null) return null;
            if (data is string s) return s;

            if (data is System.IO.MemoryStream ms)
            {
                // The stream is disposed here, so the caller must not use it again. Clipboard
                // strings end with a NUL terminator, which decodes to '\0' characters that TrimEnd
                // removes.
                using (ms)
                using (var reader = unicode
                    ? new System.IO.StreamReader(ms, System.Text.Encoding.Unicode)
                    : new System.IO.StreamReader(ms, System.Text.Encoding.Default))
                {
                    return reader.ReadToEnd().TrimEnd('\0');
                }
            }

            return data.ToString();
        }

        private static string GenerateNiceNameForUrl(string url)
        {
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    string host = uri.Host;
                    string last = (uri.Segments != null && uri.Segments.Length > 0)
                        ? uri.Segments[uri.Segments.Length - 1].Trim('/')
                        : "";
                    string name = string.IsNullOrWhiteSpace(last) ? host : (host + " - " + last);
                    return SanitizeFileName(name);
                }
            }
            catch { }

            return SanitizeFileName(url);
        }

        private static string CreateInternetShortcut(string url, string folder, string baseName)
        {
            // Creates the folder if it is missing and picks a name that no existing file uses, so
            // an earlier shortcut is never overwritten.
            Directory.CreateDirectory(folder);
            string path = MakeUniquePath(folder, baseName, ".url");

            var lines = new[]
            {
                "[InternetShortcut]",
                "URL=" + url
            };
            // The .url file is a two-line INI with the section header and the URL key. It is
            // written without a byte-order mark, so the section header starts the file.
            File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
            // Returns the full path that was actually written, which may carry a " (n)" suffix.
            return path;
        }

        // ---- Shell ID / PIDL helpers ----
        private System.Collections.Generic.List<ShellItemResult> ExtractShellItemsFromDataObject(System.Windows.IDataObject data)
        {
            // Decodes the shell's "Shell IDList Array" drop format. It holds a 32-bit item count,
            // then count + 1 32-bit byte offsets: offset 0 points to the parent folder's ID list,
            // and offsets 1..count point to child ID lists relative to that parent. Each child is
            // combined with the parent into a shell item, which supplies an absolute ID list, a
            // file-system path (null for virtual items) and a display name. Malformed data returns
            // the items decoded so far; errors are logged, not thrown.
            var result = new System.Collections.Generic.List<ShellItemResult>();
            try
            {
                if (!data.GetDataPresent("Shell IDList Array"))
                    return result;

                object v = data.GetData("Shell IDList Array");
                byte[] bytes = null;
                // The format can arrive as a MemoryStream or a byte array. Any other type leaves
                // bytes null, and the method returns an empty list.
                if (v is MemoryStream ms) bytes = ms.ToArray();
                else if (v is byte[] b) bytes = b;

                // Eight bytes is the smallest block that can hold the count and the parent offset.
                if (bytes == null || bytes.Length < 8)
                    return result;

                // Pin the byte array to get a stable, raw memory pointer.
                var pinnedHandle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    IntPtr basePtr = pinnedHandle.AddrOfPinnedObject();
                    // The count is reinterpreted as unsigned, so a huge value fails the size check
                    // below instead of becoming negative.
                    uint count = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(basePtr);
                    if (count == 0) return result;

                    // Header is the count plus (count + 1) offsets; it must fit in the buffer.
                    if (4L + ((long)count + 1) * 4 > bytes.Length) return result;

                    // With count 2 the header is 4 + 3 * 4 = 16 bytes, and the offsets sit at
                    // bytes 4, 8 and 12. The long arithmetic in the check above stops a count near
                    // uint.MaxValue from overflowing.
                    var offsets = new uint[count + 1];
                    for (int i = 0; i <= count; i++)
                    {
                        offsets[i] = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(basePtr, 4 + i * 4);
                    }

                    // If the parent list is not complete inside the buffer, no child can be
                    // resolved, so the whole array is rejected.
                    if (!IsPidlWithinBuffer(bytes, offsets[0])) return result;

                    IntPtr parentFolderPidl = IntPtr.Add(basePtr, (int)offsets[0]);

                    for (int i = 1; i <= count; i++)
                    {
                        // A child whose ID list runs past the end of the buffer is skipped, and
                        // the remaining children are still tried.
                        if (!IsPidlWithinBuffer(bytes, offsets[i])) continue;

                        IntPtr childPidlRelative = IntPtr.Add(basePtr, (int)offsets[i]);

                        // Passing a null parent-folder argument makes SHCreateShellItem bind the
                        // child relative to the parent ID list. A failure skips this item.
                        int hr = SHCreateShellItem(parentFolderPidl, IntPtr.Zero, childPidlRelative, out IntPtr pShellItem);
                        if (hr != 0 || pShellItem == IntPtr.Zero) continue;

                        try
                        {
                            // The absolute ID list from this call is stored in the result and is
                            // not freed in this method, so the code that consumes ShellItemResult
                            // holds it.
                            int hrIdList = SHGetIDListFromObject(System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(pShellItem), out IntPtr pidlAbsolute);
                            if (hrIdList != 0 || pidlAbsolute == IntPtr.Zero) continue;

                            string? fsPath = GetNameFromIDList(pidlAbsolute, SIGDN.SIGDN_FILESYSPATH);
                            string? friendly = GetNameFromIDList(pidlAbsolute, SIGDN.SIGDN_NORMALDISPLAY);

                            // The display name falls back in order: the shell's normal display
                            // name, then the file name without its extension, then "Item" for a
                            // virtual item with no name.
                            result.Add(new ShellItemResult
                            {
                                AbsolutePIDL = pidlAbsolute,
                                FileSystemPath = string.IsNullOrWhiteSpace(fsPath) ? null : fsPath,
                                DisplayName = string.IsNullOrWhiteSpace(friendly) ? (fsPath != null ? Path.GetFileNameWithoutExtension(fsPath) : "Item") : friendly
                            });
                        }
                        finally
                        {
                            // Runs on every exit from the try block, including the continue above,
                            // so each created shell item is released exactly once.
                            System.Runtime.InteropServices.Marshal.Release(pShellItem);
                        }
                    }
                }
                finally
                {
                    // It's crucial to free the handle when done.
                    pinnedHandle.Free();
                }
            }
            catch (Exception ex) { LogMessage("ExtractShellItemsFromDataObject error: " + ex.Message); }

            return result;
        }

        /// <summary>
        /// Walks an ID list starting at offset. Each entry begins with a 2-byte little-endian size
        /// that includes those two bytes, and a size of zero ends the list. For example, the bytes
        /// 06 00 a b c d 00 00 step 6 bytes to the zero terminator and return true. A size of 1 can
        /// never advance and returns false. The method also returns false when the next size field
        /// would start past the buffer end, which covers an offset beyond the buffer.
        /// </summary>
        private static bool IsPidlWithinBuffer(byte[] bytes, uint offset)
        {
            long pos = offset;
            while (pos + 2 <= bytes.Length)
            {
                int cb = bytes[pos] | (bytes[pos + 1] << 8);
                if (cb == 0) return true;
                if (cb < 2) return false;
                pos += cb;
            }
            return false;
        }

        private static string? GetNameFromIDList(IntPtr pidl, SIGDN sigdn)
        {
            try
            {
                // SHGetNameFromIDList allocates the string with the COM task allocator, so it is
                // copied to a managed string and then freed in the finally block. A failing
                // HRESULT or any exception gives null.
                int hr = SHGetNameFromIDList(pidl, sigdn, out IntPtr pStr);
                if (hr != 0 || pStr == IntPtr.Zero) return null;
                try
                {
                    return System.Runtime.InteropServices.Marshal.PtrToStringUni(pStr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pStr);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a .lnk whose target is an ID list rather than a path, so it can point at virtual
        /// shell items that have no file-system path. absolutePIDL is not freed here.
        /// </summary>
        private static string CreateShellLinkFromPIDL(IntPtr absolutePIDL, string folder, string baseName)
        {
            Directory.CreateDirectory(folder);
            string path = MakeUniquePath(folder, baseName, ".lnk");

            IShellLinkW link = (IShellLinkW)new CShellLink();
            int hr = link.SetIDList(absolutePIDL);
            // A failing SetIDList becomes an exception before anything is saved. The folder
            // created above is kept.
            if (hr != 0)
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);

            // The description uses the unsanitized base name, while the file name uses the
            // sanitized one. Save with false writes to the new path without making it the object's
            // current file.
            link.SetDescription(baseName);
            ((IPersistFile)link).Save(path, false);

            return path;
        }

        // ---- Helpers ----
        private static string? ExtractText(System.Windows.IDataObject data)
        {
            // Unicode text is preferred over ANSI text. A payload that is not a string, or any
            // exception, gives null.
            try
            {
                if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText))
                    return SafeCast<string>(data.GetData(System.Windows.DataFormats.UnicodeText));
                if (data.GetDataPresent(System.Windows.DataFormats.Text))
                    return SafeCast<string>(data.GetData(System.Windows.DataFormats.Text));
            }
            catch { }
            return null;
        }

        private static bool TryParseFilePathFromText(string? text, out string? filePath)
        {
            filePath = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Surrounding whitespace and double quotes are stripped, so a copied path wrapped in
            // quotes still parses.
            string t = text.Trim().Trim('"');

            if (t.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                if (Uri.TryCreate(t, UriKind.Absolute, out var uri) && uri.IsFile)
                {
                    filePath = uri.LocalPath;
                    return true;
                }
            }

            // Any rooted path is accepted without checking that it exists. IsPathRooted is also
            // true for forms such as \dir or C:dir, which are not fully qualified.
            if (Path.IsPathRooted(t))
            {
                filePath = t;
                return true;
            }

            return false;
        }

        private static bool TryParseShellPathPIDL(string? text, out IntPtr pidl)
        {
            pidl = IntPtr.Zero;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string t = text.Trim();
            // Only shell: names and ::{ class-id paths are passed to SHParseDisplayName; anything
            // else returns false without calling the shell. On success the caller receives an ID
            // list allocated by the shell.
            if (!(t.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) ||
                  t.StartsWith("::{", StringComparison.OrdinalIgnoreCase)))
                return false;

            // Returns true only when the call succeeded and produced a non-null ID list.
            int hr = SHParseDisplayName(t, IntPtr.Zero, out pidl, 0, out _);
            return hr == 0 && pidl != IntPtr.Zero;
        }

        private static string MakeUniquePath(string folder, string baseName, string extension)
        {
            // A blank name becomes "Shortcut"; any other name is sanitized first.
            baseName = string.IsNullOrWhiteSpace(baseName) ? "Shortcut" : SanitizeFileName(baseName);
            string candidate = Path.Combine(folder, baseName + extension);

            // Numbering starts at 2: if Docs.url exists, the next names tried are "Docs (2).url",
            // "Docs (3).url" and so on, until File.Exists is false. Only files are checked, not
            // folders with the same name.
            int i = 2;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(folder, string.Format("{0} ({1}){2}", baseName, i, extension));
                i++;
            }
            return candidate;
        }

        private static string SanitizeFileName(string name)
        {
            // Each character that is invalid in a file name becomes '_', runs of whitespace
            // collapse to one space, and the ends are trimmed, so "a:b   c " becomes "a_b c". A
            // name that is blank before or after this becomes "Shortcut".
            if (string.IsNullOrWhiteSpace(name)) return "Shortcut";

            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            name = System.Text.RegularExpressions.Regex.Replace(name, "\\s+", " ").Trim();
            return string.IsNullOrWhiteSpace(name) ? "Shortcut" : name;
        }

        // Icon images by "path|size|saturation".
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource> _iconImageCache = new System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the cached image for the same path, size and saturation if there is one.
        /// Otherwise it asks ShellIcon.GetBestImageSource and caches a non-null result. A null
        /// result is not cached, so a failing path is retried on each call. Any exception gives
        /// null.
        /// </summary>
        private System.Windows.Media.ImageSource? GetIconImageCached(string path, int size)
        {
            try
            {
                // Saturation is read on every call and is part of the key, so changing the setting
                // creates new entries instead of returning images rendered with the old value. The
                // "0.###" invariant format turns a saturation of 0.5 into a key like
                // "path|32|0.5". Saturations that differ only after three decimals share one
                // entry.
                double sat = GetDouble("iconSaturation");
                string key = path + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture)
                           + "|" + sat.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

                // quick cache lookup
                if (_iconImageCache.TryGetValue(key, out var cached) && cached != null)
                    return cached;

                var img = ShellIcon.GetBestImageSource(path, size, sat);

                if (img != null)
                    _iconImageCache[key] = img;

                return img;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// The redirect target is used only while the flag is set, the name is not blank and the
        /// directory still exists. If that folder disappears, shortcutsFolder is returned even
        /// though the flag stays set.
        /// </summary>
        private string ContentFolder
        {
            get
            {
                // If IconDock.lnk exists in the dock folder, we show the target folder's contents.
                if (_isRedirectedIconDock && !string.IsNullOrWhiteSpace(_redirectedContentFolder) && Directory.Exists(_redirectedContentFolder))
                    return _redirectedContentFolder!;
                return shortcutsFolder;
            }
        }

        /// <summary>
        /// Checks again for IconDock.lnk in shortcutsFolder and updates the two redirect fields
        /// that ContentFolder reads. The redirect is kept only when the link resolves to an
        /// existing directory. A missing link, a target that is not a directory, or an exception
        /// all fall through to clearing it.
        /// </summary>
        private void ResolveRedirectIfAny()
        {
            try
            {
                string redirectLink = Path.Combine(shortcutsFolder, "IconDock.lnk");
                if (File.Exists(redirectLink))
                {
                    string? target = ResolveShortcut(redirectLink);
                    if (!string.IsNullOrWhiteSpace(target) && Directory.Exists(target))
                    {
                        // Logs only when the redirect turns on or its target changes (compared
                        // case-insensitively), so repeated calls with the same link log nothing.
                        if (!_isRedirectedIconDock || !string.Equals(_redirectedContentFolder ?? "", target, StringComparison.OrdinalIgnoreCase))
                            LogMessage("IconDock redirect active => " + target);

                        _redirectedContentFolder = target;
                        _isRedirectedIconDock = true;
                        return;
                    }
                }
            }
            catch (Exception ex) { LogMessage("ResolveRedirectIfAny error: " + ex.Message); }

            // Logs only when a redirect was active before, so the message appears once per change.
            if (_isRedirectedIconDock)
                LogMessage("IconDock redirect cleared; using local folder.");

            _redirectedContentFolder = null;
            _isRedirectedIconDock = false;
        }


        /// <summary>
        /// Geometric test used by the right-button-down handler. It repeats the checks in
        /// TryOpenSeparatorContextMenuAtMouse but does not require a resolvable row start. So a
        /// press on a band whose row start cannot be resolved is swallowed on down but passed to
        /// the base handler on up.
        /// </summary>
        private bool IsRightClickOnSeparatorBand(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only treat the separator as "clicked" when the user right-clicks in empty dock space.
            // If they right-click on a ToolCell, the ToolCell's own ContextMenu should win.
            try
            {
                // 0) Not on a ToolCell/MenuItem
                DependencyObject? hit = FindParentWithContextMenu(e.OriginalSource as DependencyObject);
                // A hit on contentBorder counts as empty space. Any other ancestor that has a
                // context menu means the click belongs to that element.
                if (hit != null && !ReferenceEquals(hit, contentBorder))
                    return false;


                // 1) Only in grid mode (gridColumns > 0)
                int columns = GetInt("gridColumns");
                if (columns <= 0) return false;

                // 2) Must have separators and a container
                if (_gridContainer == null) return false;
                if (PresentationSource.FromVisual(_gridContainer) == null) return false;
                if (finalItems == null || finalItems.Count == 0) return false;

                // 3) Only respond when the pointer is inside the grid container (empty space)
                Point mouse = Mouse.GetPosition(_gridContainer);

                // 4) Reuse the same layout logic used for painting the lines.
                //    This returns y positions in *container coordinates* (before margins/gutters),
                //    exactly what we want for hit-testing.
                ComputePositionsAndSeparators(finalItems, out _, out var separatorRows);

                if (separatorRows == null || separatorRows.Count == 0) return false;

                // The band is widened by the separator margins. With YTop 100, Height 2 and
                // margins of 6 above and 4 below, it covers y from 94 to 106 inclusive.
                double hitTop = SeparatorMarginTop;
                double hitBottom = SeparatorMarginBottom;

                foreach (var sep in separatorRows)
                {
                    // Hit-test a small band around the separator line.
                    double yTopLoose = sep.YTop - hitTop;
                    double yBottomLoose = sep.YTop + sep.Height + hitBottom;
                    // HARD GATE: only treat it as a dock-separator right-click if the Y is within the separator band.
                    bool inSeparatorBand = mouse.Y >= yTopLoose && mouse.Y <= yBottomLoose;

                    // X can be any point along the dock (we don't have a horizontal separator concept),
                    // but we keep it bounded to the grid container to avoid weirdness.
                    bool inX = mouse.X >= 0 && mouse.X <= _gridContainer.ActualWidth;

                    if (inSeparatorBand && inX)
                        return true;
                }
            }
            catch { }

            return false;
        }

        protected override void OnPreviewMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // If we're on an empty-space separator band, DO NOT allow the fallback "left dock" context menu to open.
            // This avoids the base class menu appearing alongside (or instead of) the separator menu.
            try
            {
                // Any exception in the test falls through to the base handler, so a failure there
                // does not block a normal right-click.
                if (IsRightClickOnSeparatorBand(e))
                {
                    e.Handled = true;
                    return;
                }
            }
            catch { }

            base.OnPreviewMouseRightButtonDown(e);
        }

        protected override void OnPreviewMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            // MouseRightButtonUp is the commit point for ContextMenu opening; handling here reduces competing menus.
            try
            {
                // When the separator menu opens, the event is marked handled so no other context
                // menu opens for the same click. Otherwise, or on an exception, the base handler
                // runs.
                if (TryOpenSeparatorContextMenuAtMouse(e))
                {
                    e.Handled = true;
                    return;
                }
            }
            catch { }

            base.OnPreviewMouseRightButtonUp(e);
        }

        /// <summary>
        /// Finds the first separator band under the mouse whose row start can be resolved, stores
        /// its row index and row-start base name in fields, then opens the menu. The fields must be
        /// set first, because OpenSeparatorContextMenu shows nothing when the base name is empty,
        /// and the menu actions read them later when clicked.
        /// </summary>
        private bool TryOpenSeparatorContextMenuAtMouse(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only treat this as a dock-separator right-click if the click is on empty dock space.
            // (If the user right-clicks on a ToolCell/selected menu item, let that item's ContextMenu handle it.)
            DependencyObject? hit = FindParentWithContextMenu(e.OriginalSource as DependencyObject);
            if (hit != null && !ReferenceEquals(hit, contentBorder))
                return false;

            // 1) Only in grid mode (gridColumns > 0)
            int columns = GetInt("gridColumns");
            if (columns <= 0) return false;

            // 2) Must have separators and a container
            if (_gridContainer == null) return false;
            if (PresentationSource.FromVisual(_gridContainer) == null) return false;
            if (finalItems == null || finalItems.Count == 0) return false;

            // 3) Only respond when the pointer is inside the grid container (empty space)
            Point mouse = Mouse.GetPosition(_gridContainer);

            // 4) Reuse the same layout logic used for painting the lines.
            ComputePositionsAndSeparators(finalItems, out _, out var separatorRows);
            if (separatorRows == null || separatorRows.Count == 0) return false;

            double hitTop = SeparatorMarginTop;
            double hitBottom = SeparatorMarginBottom;

            foreach (var sep in separatorRows)
            {
                double yTopLoose = sep.YTop - hitTop;
                double yBottomLoose = sep.YTop + sep.Height + hitBottom;

                bool inSeparatorBand = mouse.Y >= yTopLoose && mouse.Y <= yBottomLoose;
                bool inX = mouse.X >= 0 && mouse.X <= _gridContainer.ActualWidth;

                if (!(inSeparatorBand && inX)) continue;

                // Resolve the separator's row/column start (supports multi-column rows).
                string? rowStart = ResolveRowStartBaseNameForRow(sep.RowIndex);
                // A band whose row cannot be matched to a row-start item is skipped, and the next
                // band is tried.
                if (string.IsNullOrEmpty(rowStart)) continue;

                _separatorContextRowIndex = sep.RowIndex;
                _separatorContextRowStartBaseName = rowStart;

                // Only show the separator's native context menu.
                OpenSeparatorContextMenu();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the "row start" base name for the separator at a given visual row index.
        /// (Supports multi-column grid where a "row" can contain multiple entries.)
        /// </summary>
        private string? ResolveRowStartBaseNameForRow(int targetRowIndex)
        {
            // Replays the grid wrapping to find which item starts the given visual row. Items fill
            // cells left to right and wrap after cols cells, and a row-start item first forces a
            // new row if the current row is partly filled. With 3 columns and items A, B, C,
            // D(start), E: A to C fill row 0 and D begins row 1, so target 1 returns D. With A,
            // B(start), A leaves row 0 partly filled, so B moves to row 1.
            if (_rowStartSet == null || _rowStartSet.Count == 0) return null;

            // Uses the _gridColumns field and treats zero or a negative value as one column.
            int cols = _gridColumns > 0 ? _gridColumns : 1;

            int rowIndex = 0;
            int inRow = 0;

            for (int i = 0; i < finalItems.Count; i++)
            {
                string? itemPath = finalItems[i].TryGetValue("ItemPath", out var p) ? (string)p : null;
                // Items without an ItemPath take no cell, which matches the walk in
                // BuildRowStartToRowIndexMap.
                if (string.IsNullOrEmpty(itemPath)) continue;

                string baseName = System.IO.Path.GetFileName(itemPath);
                bool isSep = _rowStartSet.Contains(baseName);

                if (isSep)
                {
                    if (inRow != 0) { rowIndex++; inRow = 0; }
                    if (inRow == 0 && rowIndex == targetRowIndex)
                        return baseName;
                }

                inRow++;
                if (inRow >= cols) { rowIndex++; inRow = 0; }
            }

            return null;
        }

        /// <summary>
        /// Builds a new separator menu each time for the row named by
        /// _separatorContextRowStartBaseName. Its actions read that field when clicked, not when
        /// the menu is built, so they act on whatever row the field names at click time.
        /// </summary>
        private void OpenSeparatorContextMenu()
        {
            if (string.IsNullOrEmpty(_separatorContextRowStartBaseName)) return;

            // Close any previously opened separator menu
            if (_separatorContextMenu != null)
            {
                // Only one separator menu exists at a time; the previous one is closed before it
                // is replaced.
                _separatorContextMenu.IsOpen = false;
                _separatorContextMenu = null;
            }

            var cm = new System.Windows.Controls.ContextMenu
            {
                FontSize = 16
            };

            cm.Opened += (s, e) =>
            {
                // contextMenuOpened and suppressRollUp are shared with other window code. Opened
                // sets them, and Closed resets them.
                contextMenuOpened = true;

                // Keep the dock stable while the separator's context menu is open.
                suppressRollUp = true;
            };

            cm.Closed += (s, e) =>
            {
                contextMenuOpened = false;
                // Closing also calls ReleaseFrozenWave. suppressRollUp is cleared only when
                // _modalDialogDepth is zero, so an open modal dialog keeps it set.
                ReleaseFrozenWave();

                // Only restore suppressRollUp if no other modal dialogs are open
                if (_modalDialogDepth == 0)
                    suppressRollUp = false;
            };

            // -----------------------------
            // Separator actions
            // -----------------------------

            var miSetText = new System.Windows.Controls.MenuItem
            {
                Header = "Change/Rename Section Heading ..."
            };
            miSetText.Click += (s, e) => DoSetSeparatorTextForCurrentRow();

            var miLineOnly = new System.Windows.Controls.MenuItem
            {
                Header = "Show Section Line Only"
            };
            miLineOnly.Click += (s, e) => DoSetLineOnlyForCurrentRow();

            // Enable/disable remove based on current state (line-only or has label)
            bool hasRowStart = _rowStartSet != null && _rowStartSet.Contains(_separatorContextRowStartBaseName);
            // Remove is enabled when the item is in the row-start set, or when it has a label that
            // is not blank and not "clear". A line-only entry with an empty label qualifies
            // through the set.
            bool hasLabel = false;
            if (_separatorNameByRowStart.TryGetValue(_separatorContextRowStartBaseName, out var lbl))
                hasLabel = !string.IsNullOrWhiteSpace(lbl) && !string.Equals(lbl, "clear", StringComparison.OrdinalIgnoreCase);

            bool canRemove = hasRowStart || hasLabel;

            var miRemove = new System.Windows.Controls.MenuItem
            {
                Header = "Remove Section Divider",
                IsEnabled = canRemove
            };
            miRemove.Click += (s, e) => DoClearSeparatorTextForCurrentRow();

            cm.Items.Add(miSetText);
            cm.Items.Add(miLineOnly);
            cm.Items.Add(miRemove);

            var sepAfterRemove = new System.Windows.Controls.Separator();
            cm.Items.Add(sepAfterRemove);

            // -----------------------------
            // Section move actions
            // -----------------------------

            var miMoveTop = new System.Windows.Controls.MenuItem
            {
                Header = "Move Section to Top"
            };
            miMoveTop.Click += (s, e) =>
            {
                try { MoveSectionToExtremeByRowStart(_separatorContextRowStartBaseName, toTop: true); }
                catch (Exception ex) { LogMessage("MoveSectionToExtremeByRowStart(top) error: " + ex.Message); }
            };

            var miMoveBottom = new System.Windows.Controls.MenuItem
            {
                Header = "Move Section to Bottom"
            };
            miMoveBottom.Click += (s, e) =>
            {
                try { MoveSectionToExtremeByRowStart(_separatorContextRowStartBaseName, toTop: false); }
                catch (Exception ex) { LogMessage("MoveSectionToExtremeByRowStart(bottom) error: " + ex.Message); }
            };


            // Find the item index for this separator and determine whether there is
            // a section above/below it. (This avoids the "enabled but no-op" confusion.)
            try
            {
                // A separator in the first section cannot move to the top, and one in the last
                // section cannot move to the bottom, so the matching item is disabled. If this
                // calculation throws, both items keep their default enabled state.
                int itemIndexHere = FindItemIndexByBase(_separatorContextRowStartBaseName);
                var sects = ComputeSectionStartIndices();
                int secIdx = GetSectionIndexForItemIndex(itemIndexHere, sects);

                bool hasAbove = sects.Count > 1 && secIdx > 0;
                bool hasBelow = sects.Count > 1 && secIdx >= 0 && secIdx < (sects.Count - 1);

                miMoveTop.IsEnabled = hasAbove;
                miMoveBottom.IsEnabled = hasBelow;
            }
            catch { }

            cm.Items.Add(miMoveTop);
            cm.Items.Add(miMoveBottom);

            var sepAfterMove = new System.Windows.Controls.Separator();
            cm.Items.Add(sepAfterMove);

            var miMoveAbove = new System.Windows.Controls.MenuItem
            {
                Header = "Move Section Before"
            };
            // The disabled "(loading)" child gives the item a submenu so that SubmenuOpened fires.
            // PopulateSectionTargetsSubmenu then fills the submenu when the user opens it.
            miMoveAbove.Items.Add(new System.Windows.Controls.MenuItem
            {
                Header = "(loading)",
                IsEnabled = false
            });
            miMoveAbove.SubmenuOpened += (s, e) => PopulateSectionTargetsSubmenu((System.Windows.Controls.MenuItem)s, insertBefore: true);

            var miMoveSectionBelow = new System.Windows.Controls.MenuItem
            {
                Header = "Move Section After"
            };
            miMoveSectionBelow.Items.Add(new System.Windows.Controls.MenuItem
            {
                Header = "(loading)",
                IsEnabled = false
            });
            miMoveSectionBelow.SubmenuOpened += (s, e) => PopulateSectionTargetsSubmenu((System.Windows.Controls.MenuItem)s, insertBefore: false);

            // Returns the index of the first item whose file name equals baseName
            // case-insensitively. It returns -1 when nothing matches or the list is null.
            int FindItemIndexByBase(string baseName)
            {
                if (string.IsNullOrEmpty(baseName) || finalItems == null) return -1;

                for (int i = 0; i < finalItems.Count; i++)
                {
                    if (!finalItems[i].TryGetValue("ItemPath", out var p)) continue;
                    string? itemPath = p as string;
                    if (!string.IsNullOrEmpty(itemPath) &&
                        string.Equals(System.IO.Path.GetFileName(itemPath), baseName, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
                return -1;
            }

            cm.Items.Add(miMoveAbove);
            cm.Items.Add(miMoveSectionBelow);

            // The menu is placed at the mouse point relative to this window, and setting IsOpen
            // shows it at once.
            cm.PlacementTarget = this;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

            _separatorContextMenu = cm;
            _separatorContextMenu.IsOpen = true;

        }

        private void DoSetSeparatorTextForCurrentRow()
        {
            // The row is copied to a local before the modal InputBox, so the whole edit applies to
            // the row chosen when the action started.
            string rowStart = _separatorContextRowStartBaseName;
            if (string.IsNullOrEmpty(rowStart)) return;

            // read existing label so the dialog pre-populates the TextBox
            _separatorNameByRowStart.TryGetValue(rowStart, out var existing);

            // The input box is pre-filled with the current label. A null result is treated as
            // cancel and changes nothing.
            string? input = InputBox.Show(
                "Enter section heading (leave blank for section dividing line only):",
                "Add/modify Section Text",
                existing ?? ""
            );

            if (input != null)
            {
                // Typing "clear" in any case removes both the label and the row start, the same as
                // Remove Section Divider. A blank entry stores an empty label, which marks a
                // line-only separator. Any other text is stored trimmed.
                if (input.Equals("clear", StringComparison.OrdinalIgnoreCase))
                {
                    _separatorNameByRowStart.Remove(rowStart);
                    _rowStartSet?.Remove(rowStart);
                }
                else
                {
                    if (_rowStartSet == null) _rowStartSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

                    _rowStartSet.Add(rowStart);
                    _separatorNameByRowStart[rowStart] = string.IsNullOrWhiteSpace(input)
                        ? ""                 // blank => line-only separator
                        : input.Trim();      // heading text
                }

                // Saves the changed separator state, then reloads the folder so the dock is
                // rebuilt with it.
                SaveOrder();
                LoadFolderContents();
            }
        }

        private void DoSetLineOnlyForCurrentRow()
        {
            string rowStart = _separatorContextRowStartBaseName;
            if (string.IsNullOrEmpty(rowStart)) return;

            // The set is created on first use with a case-insensitive comparer, matching how base
            // names are compared elsewhere.
            if (_rowStartSet == null) _rowStartSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            _rowStartSet.Add(rowStart);
            // An empty label together with membership in the row-start set is what makes a
            // separator line-only.
            _separatorNameByRowStart[rowStart] = ""; // line-only separator

            SaveOrder();
            LoadFolderContents();
        }
        /// <summary>
        /// Clears the separator text and any row-start designation (line-only) for the current row.
        /// </summary>
        private void DoClearSeparatorTextForCurrentRow()
        {
            string rowStart = _separatorContextRowStartBaseName;
            if (string.IsNullOrEmpty(rowStart)) return;

            // Removing keys that are absent does nothing, so this still saves and reloads when the
            // row had no divider.
            _separatorNameByRowStart.Remove(rowStart);
            _rowStartSet?.Remove(rowStart);

            SaveOrder();
            LoadFolderContents();
        }
        // ---------------- Separator target submenu ----------------

        private System.Collections.Generic.List<SectionInfo> BuildSectionsFromRowStarts()
        {
            // Turns the labelled row starts into contiguous runs of finalItems. Each key in
            // _separatorNameByRowStart is matched to the first item with that file name, and the
            // keys are sorted by index. Each section runs up to the item before the next start,
            // and the last one runs to the end. With 10 items and starts at indices 2 and 6, the
            // sections are 2 to 5 and 6 to 9; items 0 and 1, before the first start, belong to no
            // section.
            var sections = new System.Collections.Generic.List<SectionInfo>();

            if (finalItems == null || finalItems.Count == 0)
                return sections;

            if (_separatorNameByRowStart == null || _separatorNameByRowStart.Count == 0)
                return sections;

            // Build a quick baseName -> index map for items in this folder.
            var baseToItemIndex = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < finalItems.Count; i++)
            {
                if (!finalItems[i].TryGetValue("ItemPath", out var p)) continue;
                string? path = p as string;
                if (string.IsNullOrEmpty(path)) continue;
                string baseName = System.IO.Path.GetFileName(path);
                // Only the first item with a given file name is recorded, so a duplicate name
                // resolves to its earliest position.
                if (!baseToItemIndex.ContainsKey(baseName)) baseToItemIndex[baseName] = i;
            }

            // Collect row-start indices that actually exist right now.
            var rowStarts = new System.Collections.Generic.List<(int startIndex, string baseName)>();
            foreach (var kv in _separatorNameByRowStart)
            {
                // Labels whose item is no longer in the folder are ignored.
                if (!baseToItemIndex.TryGetValue(kv.Key, out int idx)) continue;
                rowStarts.Add((idx, kv.Key));
            }

            if (rowStarts.Count == 0)
                return sections;

            rowStarts.Sort((a, b) => a.startIndex.CompareTo(b.startIndex));

            // rowStartBaseName -> rowIndex map (so we can pair context clicks to the right section)
            var rowStartToRowIndex = BuildRowStartToRowIndexMap();

            for (int i = 0; i < rowStarts.Count; i++)
            {
                int start = rowStarts[i].startIndex;
                int end = (i < rowStarts.Count - 1) ? (rowStarts[i + 1].startIndex - 1) : (finalItems.Count - 1);

                string? labelRaw = null;
                _separatorNameByRowStart.TryGetValue(rowStarts[i].baseName, out labelRaw);
                // A blank label is shown as "Section #n", where n counts sections from 1 in item
                // order; the second section, for example, becomes "Section #2".
                string label = string.IsNullOrWhiteSpace(labelRaw) ? string.Format("Section #{0}", i + 1) : labelRaw.Trim();

                int rowIndex = -1;
                rowStartToRowIndex.TryGetValue(rowStarts[i].baseName, out rowIndex);

                // Math.Max keeps EndIndex at or above StartIndex, so a section never has a
                // negative span.
                sections.Add(new SectionInfo
                {
                    RowStartBaseName = rowStarts[i].baseName,
                    Label = label,
                    StartIndex = start,
                    EndIndex = Math.Max(start, end),
                    RowIndex = rowIndex
                });
            }

            return sections;
        }

        /// <summary>
        /// Builds a mapping from row-start base name -> row index for the *current* layout.
        /// (Uses _gridColumns if present; falls back to 1 column.)
        /// </summary>
        private System.Collections.Generic.Dictionary<string, int> BuildRowStartToRowIndexMap()
        {
            // Uses the same grid walk as ResolveRowStartBaseNameForRow but records every row start
            // in one pass. If a base name appears twice, the first row wins. Items without an
            // ItemPath are skipped and take no cell.
            var map = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            if (_rowStartSet == null || _rowStartSet.Count == 0)
                return map;

            int cols = _gridColumns > 0 ? _gridColumns : 1;

            int rowIndex = 0;
            int inRow = 0;

            for (int i = 0; i < finalItems.Count; i++)
            {
                string? itemPath = finalItems[i].TryGetValue("ItemPath", out var p) ? (string)p : null;
                if (string.IsNullOrEmpty(itemPath)) continue;

                string baseName = System.IO.Path.GetFileName(itemPath);
                bool isSep = _rowStartSet.Contains(baseName);

                if (isSep)
                {
                    if (inRow != 0)
                    {
                        rowIndex++;
                        inRow = 0;
                    }
                    if (inRow == 0 && !map.ContainsKey(baseName))
                        map[baseName] = rowIndex;
                }

                inRow++;
                if (inRow >= cols)
                {
                    rowIndex++;
                    inRow = 0;
                }
            }

            return map;
        }


        /// <summary>
        /// Returns a subset of separator row indices that are *currently visible* in the dock viewport.
        ///
        /// Strategy:
        /// 1) Prefer currently-visible separator lines.
        /// 2) If that fails (empty result), fall back to all separators.
        /// </summary>
        private System.Collections.Generic.HashSet<int> GetVisibleSeparatorRowIndices()
        {
            // Fallback: the row indices of every row start from the layout walk, whatever the
            // scroll position.
            System.Collections.Generic.HashSet<int> AllSectionRows()
            {
                var map = BuildRowStartToRowIndexMap();
                return new System.Collections.Generic.HashSet<int>(map.Values);
            }

            try
            {
                // Visibility cannot be measured without grid columns, a container attached to a
                // presentation source, and computed separators, so in those cases all section rows
                // are returned.
                if (_gridColumns <= 0) return AllSectionRows();
                if (_gridContainer == null) return AllSectionRows();
                if (System.Windows.PresentationSource.FromVisual(_gridContainer) == null) return AllSectionRows();

                ComputePositionsAndSeparators(finalItems, out _, out var seps);
                if (seps == null || seps.Count == 0) return AllSectionRows();

                var sv = FindEnclosingScrollViewer(_gridContainer);
                var visible = new System.Collections.Generic.HashSet<int>();

                // With no enclosing ScrollViewer, the whole grid counts as visible, so every
                // computed separator row is returned.
                if (sv == null)
                {
                    foreach (var s in seps) visible.Add(s.RowIndex);
                    return visible;
                }

                // The viewport runs from the vertical offset down by the viewport height, so an
                // offset of 200 and a height of 300 give 200 to 500. A separator is visible when
                // its widened band overlaps that range: a band from 480 to 510 is included, and
                // one from 520 to 540 is not.
                double viewportTop = sv.VerticalOffset;
                double viewportBottom = viewportTop + sv.ViewportHeight;
                double hitTop = SeparatorMarginTop;
                double hitBottom = SeparatorMarginBottom;

                foreach (var s in seps)
                {
                    double yTopLoose = s.YTop - hitTop;
                    double yBottomLoose = s.YTop + s.Height + hitBottom;
                    if (yBottomLoose < viewportTop) continue;
                    if (yTopLoose > viewportBottom) continue;
                    visible.Add(s.RowIndex);
                }

                // If visibility logic fails (or everything is legitimately offscreen),
                // fall back to the original "all sections" behavior.
                if (visible.Count == 0) return AllSectionRows();
                return visible;
            }
            catch
            {
                return AllSectionRows();
            }
        }

        /// <summary>
        /// Walks up the visual tree, starting with start itself, and returns the nearest
        /// ScrollViewer, or null once the root is passed.
        /// </summary>
        private static System.Windows.Controls.ScrollViewer? FindEnclosingScrollViewer(System.Windows.DependencyObject start)
        {
            var cur = start;
            while (cur != null)
            {
                if (cur is System.Windows.Controls.ScrollViewer sv) return sv;
                cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
            }
            return null;
        }

    }
}
