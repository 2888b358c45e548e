/*
 * Produces the largest usable icon for a file path and turns it into a frozen WPF ImageSource,
 * optionally recolored. GetBestQualityIcon first resolves a .lnk shortcut through WScript.Shell,
 * trying its IconLocation and then its target. It then asks SHGetFileInfo for the system image
 * list index and pulls that index from the jumbo, extra-large and large shell image lists in turn,
 * rejecting a jumbo image whose visible area is small. Native icon handles met on the way are
 * cloned into managed Icons and then destroyed. GetBestImageSource clamps the saturation, converts
 * directly at 1.0, and otherwise runs AdjustSaturation on a GDI+ bitmap before converting.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace IconDockWpf
{
    internal static class ShellIcon
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbFileInfo,
            uint uFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        // Дополнительные импорты
        [DllImport("shell32.dll", CharSet = CharSet.Auto, EntryPoint = "#727")]
        private static extern int SHGetImageList(int iImageList, ref Guid riid,
                                                 out IImageList ppv);

        /// <summary>
        /// Used for shortcut icon locations that are not loadable .ico files; it returns separate
        /// large and small handles, and the caller destroys both.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(
            string lpszFile, int nIconIndex,
            out IntPtr phiconLarge,
            out IntPtr phiconSmall,
            uint nIcons);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        // COM интерфейс для image list
        private static readonly Guid IID_IImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");

        /// <summary>
        /// Members must stay in the native interface's vtable order, because COM calls through this
        /// interface by slot position; only GetIcon is called, but removing or reordering an
        /// earlier member would shift its slot.
        /// </summary>
        [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IImageList
        {
            int Add(IntPtr hbmImage, IntPtr hbmMask, ref int pi);
            int ReplaceIcon(int i, IntPtr hicon, ref int pi);
            int SetOverlayImage(int i, int iOverlay);
            int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);
            int AddMasked(IntPtr hbmImage, int crMask, ref int pi);
            int Draw(ref IMAGELISTDRAWPARAMS pimldp);
            int Remove(int i);
            int GetIcon(int i, int flags,
            ref IntPtr picon);
            int GetImageCount(ref int pi);
            int SetImageCount(uint uNewCount);
            int SetBkColor(int clrBk, ref int pclr);
            int GetBkColor(ref int pclr);
            int BeginDrag(int iTrack, int dxHotspot, int dyHotspot);
            int EndDrag();
            int DragEnter(IntPtr hwndLock, int x, int y);
            int DragLeave(IntPtr hwndLock);
            int DragMove(int x, int y);
            int SetDragCursorImage(ref IImageList punk, int iDrag,
                                   int dxHotspot, int dyHotspot);
            int DragShowNolock(int fShow);
            int GetDragImage(ref POINT ppt, ref POINT pptHotspot,
                                   ref Guid riid, ref object ppv);
            int GetItemFlags(int i, ref int dwFlags);
            int GetOverlayImage(int iOverlay, ref int piIndex);
        }

        private struct IMAGELISTDRAWPARAMS
        {
            public int cbSize;
            public IntPtr himl;
            public int i;
            public IntPtr hdcDst;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public int xBitmap;
            public int yBitmap;
            public int rgbBk;
            public int rgbFg;
            public int fStyle;
            public int dwRop;
            public int fState;
            public int Frame;
            public int crEffect;
        }

        private struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Sequential layout with fixed-length inline strings lets Marshal.SizeOf produce the
        /// structure size that SHGetFileInfo expects in cbFileInfo; CharSet.Auto keeps the string
        /// width in step with the Auto-charset import.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Selectors for SHGetImageList; GetBestQualityIcon tries them from largest to smallest.
        /// </summary>
        private const int SHIL_LARGE = 0;
        private const int SHIL_EXTRALARGE = 2;
        private const int SHIL_JUMBO = 4;      // 256 px (Jumbo)

        /// <summary>
        /// SHGFI_LARGEICON is zero, so OR-ing it in changes nothing; the large icon is what
        /// SHGetFileInfo returns whenever SHGFI_SMALLICON is absent.
        /// </summary>
        [Flags]
        private enum SHGetFileInfoFlags : uint
        {
            SHGFI_ICON = 0x100,           // Получить иконку
            SHGFI_LARGEICON = 0x0,        // Большая (32 px)
            SHGFI_SMALLICON = 0x1,        // Маленькая (16 px)
            SHGFI_SYSICONINDEX = 0x4000,  // Системный индекс
            // Можно комбинировать: SHGFI_ICON | SHGFI_LARGEICON
        }

        /// <summary>
        /// Returns a managed Icon the caller must dispose, or null when SHGetFileInfo cannot
        /// resolve the path. Shortcut handling runs first and may replace path with the shortcut
        /// target before the shell lookup.
        /// </summary>
        public static System.Drawing.Icon GetBestQualityIcon(string path)
        {
            // ярлык?
            if (Path.GetExtension(path)
                    .Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                // 1) если в ярлыке есть IconLocation (…ico или dll,index)
                if (TryGetShortcutIcon(path, out var iconPath, out var idx) &&
                    File.Exists(iconPath))
                {
                    // файл .ico ― берём напрямую
                    if (iconPath.EndsWith(".ico",
                                          StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Asking for 256x256 makes Icon choose the closest frame stored in the
                            // .ico; if loading fails, the same file goes on to ExtractIconEx.
                            return new System.Drawing.Icon(
                                     iconPath,
                                     new System.Drawing.Size(256, 256));
                        }
                        catch { /* fallback ниже */ }
                    }

                    // иначе – exe/dll/oth
                    ExtractIconEx(iconPath, idx, out var large, out var small, 1);
                    // Only the large handle is kept. The clone detaches the returned Icon from the
                    // handle so DestroyIcon can free it at once, and the small handle is freed on
                    // both branches.
                    if (large != IntPtr.Zero)
                    {
                        var ico = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(large).Clone();
                        DestroyIcon(large);
                        if (small != IntPtr.Zero) DestroyIcon(small);
                        return ico;
                    }
                    if (small != IntPtr.Zero) DestroyIcon(small);
                }

                // 2) fallback: берём цель ярлыка (зарегистрированный браузер / app)
                if (TryGetShortcutTarget(path, out var realPath) &&
                    File.Exists(realPath))
                {
                    // When neither a usable icon location nor an existing target is found, the
                    // .lnk path itself goes to SHGetFileInfo below.
                    path = realPath;   // продолжаем обычное получение иконки
                }
            }

            SHFILEINFO shinfo = new SHFILEINFO();
            // With SHGFI_SYSICONINDEX the call fills iIcon with the system image list index, and a
            // zero return means the path was not resolved. SHGFI_ICON also fills hIcon, which the
            // exits below either destroy or convert.
            if (SHGetFileInfo(
                    path, 0,
                    ref shinfo,
                    (uint)Marshal.SizeOf(shinfo),
                    (uint)(SHGetFileInfoFlags.SHGFI_SYSICONINDEX | SHGetFileInfoFlags.SHGFI_ICON)) == IntPtr.Zero)
                return null;

            int iIcon = shinfo.iIcon;
            var iid = IID_IImageList;

            // 1) сначала JUMBO (256), 2) потом EXTRALARGE, 3) затем LARGE
            var jumboIcon = GetIconFromImageList(iIcon, SHIL_JUMBO, ref iid);
            // A jumbo image whose visible pixels fill under a quarter of the frame is disposed,
            // and the smaller lists are tried instead.
            if (jumboIcon != null)
            {
                // доп. проверка «пустой» картинки (некоторые браузеры выдают чистый фон)
                if (!IsIconMostlyEmpty(jumboIcon))
                {
                    if (shinfo.hIcon != IntPtr.Zero) DestroyIcon(shinfo.hIcon);
                    return jumboIcon;
                }
                else
                {
                    jumboIcon.Dispose();
                }
            }

            // добавочная попытка – EXTRALARGE, затем LARGE
            var icExtraLarge = GetIconFromImageList(iIcon, SHIL_EXTRALARGE, ref iid)
                               ?? GetIconFromImageList(iIcon, SHIL_LARGE, ref iid);
            // The ?? tries the LARGE list only when EXTRALARGE yields nothing.
            if (icExtraLarge != null)
            {
                if (shinfo.hIcon != IntPtr.Zero) DestroyIcon(shinfo.hIcon);
                return icExtraLarge;
            }

            // если image list не дал – используем hIcon из SHFILEINFO (может быть меньше)
            if (shinfo.hIcon != IntPtr.Zero)
            {
                var icActual = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shinfo.hIcon).Clone();
                DestroyIcon(shinfo.hIcon);
                return icActual;
            }

            // fallback – обычная иконка через SHGetFileInfo
            return GetIcon(path, true);
        }

        /// <summary>
        /// NaN becomes 1.0 and other values are clamped to 0..3, so 5.0 becomes 3.0 and -1 becomes
        /// 0. The icon is disposed in the outer finally on every path, including the early return
        /// of the fast path.
        /// </summary>
        public static System.Windows.Media.ImageSource GetBestImageSource(string path, int size, double saturation)
        {
            var ico = GetBestQualityIcon(path);
            if (ico == null)
                return null;

            if (double.IsNaN(saturation))
                saturation = 1.0;
            if (saturation < 0.0)
                saturation = 0.0;
            if (saturation > 3.0)   // допускаем небольшой усиливающий пересатур
                saturation = 3.0;

            // Быстрый путь: если нет изменения насыщенности — оставляем старый вариант
            try
            {
                // Within 0.0001 of 1.0, the icon handle converts straight to a BitmapSource with
                // no pixel work; freezing lets the result be shared across threads and fixes it
                // against later changes.
                if (Math.Abs(saturation - 1.0) < 0.0001)
                {
                    // старый быстрый путь
                    var fast = Imaging.CreateBitmapSourceFromHIcon(
                        ico.Handle,
                        System.Windows.Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());

                    if (fast != null && fast.CanFreeze)
                        fast.Freeze();

                    return fast;
                }

                // The recolor path goes from Icon to GDI+ bitmap to adjusted bitmap to HBITMAP.
                // The HBITMAP is a separate GDI object, so DeleteObject in the finally frees it
                // once WPF has built its own BitmapSource from it.
                using (var src = ico.ToBitmap())
                using (var processed = AdjustSaturation(src, saturation))
                {
                    var hBitmap = processed.GetHbitmap();
                    try
                    {
                        var processedSource = Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            System.Windows.Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());

                        if (processedSource != null && processedSource.CanFreeze)
                            processedSource.Freeze();

                        return processedSource;
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }
            finally
            {
                ico.Dispose();
            }
        }

        public static System.Windows.Media.ImageSource GetBestImageSource(string path, int size)
            => GetBestImageSource(path, size, 1.0);

        public static System.Windows.Media.ImageSource GetBestImageSource(string path)
            => GetBestImageSource(path, 256, 1.0);

        public static System.Windows.Media.ImageSource GetBestImageSource(string path, double saturation)
            => GetBestImageSource(path, 256, saturation);


        // --- Читаем WScript.Shell.
        private static bool TryGetShortcutIcon(string linkPath,
                                               out string iconPath, out int iconIndex)
        {
            iconPath = null;
            iconIndex = 0;
            try
            {
                // CreateShortcut on WScript.Shell opens the existing .lnk, and IconLocation comes
                // back as "path,index". For example, "app.exe,3" gives iconPath app.exe and
                // iconIndex 3; a missing or unparsable index leaves 0. Any COM or reflection
                // failure returns false.
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                object shortcut = shell.GetType()
                                     .InvokeMember("CreateShortcut",
                                        System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });

                object loc = shortcut.GetType()
                                     .InvokeMember("IconLocation",
                                        System.Reflection.BindingFlags.GetProperty, null, shortcut, null);

                var str = loc as string;  // сначала получаем как string, без сразу Split
                if (!string.IsNullOrEmpty(str))
                {
                    var parts = str.Split(',');
                    if (parts.Length > 0)
                    {
                        iconPath = parts[0];
                        if (parts.Length > 1)
                            int.TryParse(parts[1], out iconIndex);
                        return true;
                    }
                }
            }
            catch { /* не критично */ }
            return false;
        }


        private static bool TryGetShortcutTarget(string linkPath, out string targetPath)
        {
            targetPath = null;
            try
            {
                // Takes the same late-bound WScript.Shell route as TryGetShortcutIcon but reads
                // TargetPath; an empty or null target counts as failure.
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                object shortcut = shell.GetType()
                                     .InvokeMember("CreateShortcut",
                                        System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });

                object tgt = shortcut.GetType()
                                     .InvokeMember("TargetPath",
                                        System.Reflection.BindingFlags.GetProperty, null, shortcut, null);

                targetPath = tgt as string;
                return !string.IsNullOrEmpty(targetPath);
            }
            catch { }
            return false;
        }

        private static System.Drawing.Icon GetIconFromImageList(int index,
                                                                int size,
                                                                ref Guid iid)
        {
            // A nonzero HRESULT or a null list means this size of list is unavailable, and the
            // caller moves on to the next size.
            if (SHGetImageList(size, ref iid, out var list) != 0 || list == null)
                return null;

            IntPtr hIcon = IntPtr.Zero;
            // ILD_TRANSPARENT keeps the image's transparency. Success is judged only by a nonzero
            // handle coming back.
            list.GetIcon(index, /*ILD_TRANSPARENT*/ 0x00000001, ref hIcon);
            
            if (hIcon == IntPtr.Zero)
                return null;

            // Cloning before DestroyIcon keeps the returned Icon valid after the native handle is
            // freed.
            var ico = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
            DestroyIcon(hIcon);
            return ico;
        }

        // Определяем «пустую» иконку: непрозрачные пиксели занимают малую часть кадра
        private static bool IsIconMostlyEmpty(System.Drawing.Icon icon)
        {
            try
            {
                using (var bmp = icon.ToBitmap()) // для крупных иконок достаточно
                {
                    int w = bmp.Width, h = bmp.Height;
                    // Frames smaller than 128 pixels on either side are never judged empty, so the
                    // test only affects large images such as jumbo ones.
                    if (w < 128 || h < 128) return false;

                    // The bounding box of pixels with alpha above 16 starts inverted, so maxX
                    // stays -1 when no pixel qualifies.
                    int minX = w, minY = h, maxX = -1, maxY = -1;

                    var rect = new System.Drawing.Rectangle(0, 0, w, h);
                    var data = bmp.LockBits(rect,
                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    try
                    {
                        int stride = data.Stride;
                        int bytes = stride * h;
                        var pixels = new byte[bytes];
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, bytes);

                        for (int y = 0; y < h; y++)
                        {
                            int row = y * stride;
                            for (int x = 0; x < w; x++)
                            {
                                // LockBits in Format32bppArgb stores each pixel as B, G, R, A
                                // bytes, so offset 3 is alpha; rows are addressed by stride
                                // because it can exceed width times 4.
                                int i = row + x * 4;

                                byte a = pixels[i + 3];
                                if (a > 16)
                                {
                                    if (x < minX) minX = x;
                                    if (y < minY) minY = y;
                                    if (x > maxX) maxX = x;
                                    if (y > maxY) maxY = y;
                                }
                            }
                        }
                    }
                    finally
                    {
                        bmp.UnlockBits(data);
                    }

                    if (maxX < 0 || maxY < 0)
                        return true; // совсем пусто

                    // Example: on a 256x256 frame, a visible box of 100x100 gives 10000/65536 ≈
                    // 0.15, so the icon counts as mostly empty; a 160x120 box gives 19200/65536 ≈
                    // 0.29 and is kept.
                    int bw = (maxX - minX) + 1;
                    int bh = (maxY - minY) + 1;

                    // если полезная область занимает меньше 25% площади кадра — считаем малой (почти пустой)
                    double ratio = (double)bw * bh / (w * h);
                    return ratio < 0.25;
                }
            }
            catch
            {
                // Any failure while reading pixels reports "not empty", so the jumbo icon is kept
                // rather than dropped.
                return false;
            }
        }

        /// <summary>
        /// Returns the shell's standard large or small icon without consulting the image lists, or
        /// null when SHGetFileInfo fails; the caller disposes the result.
        /// </summary>
        public static System.Drawing.Icon GetIcon(string path, bool largeIcon = true)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            uint flags = (uint)SHGetFileInfoFlags.SHGFI_ICON |
                         (largeIcon ? (uint)SHGetFileInfoFlags.SHGFI_LARGEICON : (uint)SHGetFileInfoFlags.SHGFI_SMALLICON);

            IntPtr hImg = SHGetFileInfo(path, 0, ref shinfo,
                (uint)Marshal.SizeOf(shinfo), flags);

            if (hImg == IntPtr.Zero)
                return null;

            // The clone owns its own copy, so freeing shinfo.hIcon right after leaves the returned
            // Icon usable.
            var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shinfo.hIcon).Clone();
            DestroyIcon(shinfo.hIcon);
            return icon;
        }

        /// <summary>
        /// Возвращает bitmap с изменённой насыщенностью.
        /// Алгоритм:
        /// - рассчитываем яркость (perceptual luminance)
        /// - интерполируем между серым и исходным цветом: saturation >= 0
        /// Режимы:
        /// - 0.025 : "цветное чёрное" (тонирование средним цветом иконки)
        /// - 0.05  : "цветное белое" (то же, с удвоенным отличием от серого)
        /// - 0.0   : полностью ч/б
        /// - 1.0   : исходный цвет
        /// - >1.0  : усиленная насыщенность
        /// </summary>
        private static System.Drawing.Bitmap AdjustSaturation(System.Drawing.Bitmap source, double saturation)
        {
            int width = source.Width;
            int height = source.Height;

            // A new ARGB bitmap is returned, and the caller owns and disposes it; the source is
            // only read.
            var output = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // 1. Ограничиваем диапазон насыщенности
            if (saturation < 0) saturation = 0;
            if (saturation > 3.0) saturation = 3.0;

            // Признаки спец-режимов для иконки "цветное черное/белое"
            bool isColoredBlack = Math.Abs(saturation - 0.025) < 0.0005;
            bool isColoredWhite = Math.Abs(saturation - 0.05) < 0.0005;
            bool isColorLike = isColoredBlack || isColoredWhite;

            var rect = new System.Drawing.Rectangle(0, 0, width, height);
            var srcData = source.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var dstData = output.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            try
            {
                // Both bitmaps have the same size and pixel format, so the source stride and byte
                // count serve for both buffers.
                int stride = srcData.Stride;
                int bytes = stride * height;

                var src = new byte[bytes];
                var dst = new byte[bytes];

                System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0, src, 0, bytes);

                // 2. Средний цвет (взвешенный по альфе) только для видимых пикселей (A>8)
                double avgLuma = 0.0;
                double rSum = 0.0, gSum = 0.0, bSum = 0.0, aSum = 0.0;

                if (isColorLike)
                {
                    for (int y = 0; y < height; y++)
                    {
                        int row = y * stride;
                        for (int x = 0; x < width; x++)
                        {
                            int i = row + x * 4;
                            byte b = src[i + 0];
                            byte g = src[i + 1];
                            byte r = src[i + 2];
                            byte a = src[i + 3];

                            // This is an alpha-weighted mean of pixels with alpha above 8. For
                            // example, (200,0,0) at alpha 255 and (0,0,200) at alpha 51 average to
                            // about (167,0,33).
                            if (a > 8)
                            {
                                rSum += r * a;
                                gSum += g * a;
                                bSum += b * a;
                                aSum += a;
                            }
                        }
                    }

                    if (aSum > 0)
                    {
                        rSum /= aSum;
                        gSum /= aSum;
                        bSum /= aSum;
                    }
                    else
                    {
                        // With no visible pixel, the tint falls back to mid gray.
                        rSum = gSum = bSum = 128.0;
                    }
                }

                // яркость среднего цвета (не меньше 1)
                avgLuma = 0.299 * rSum + 0.587 * gSum + 0.114 * bSum;
                // In ordinary mode the sums stay zero and avgLuma is never read. In tint modes the
                // floor of 1 keeps the division below bounded for a near-black average.
                if (avgLuma < 1.0) avgLuma = 1.0;

                // 3. Второй проход — пересчёт цвета пикселей
                for (int y = 0; y < height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        int i = row + x * 4;

                        byte b8 = src[i + 0];
                        byte g8 = src[i + 1];
                        byte r8 = src[i + 2];
                        byte a8 = src[i + 3];

                        // Прозрачные пиксели — копия без изменений
                        if (a8 == 0)
                        {
                            // Fully transparent pixels are copied unchanged, so their color bytes
                            // stay as they were.
                            dst[i + 0] = b8;
                            dst[i + 1] = g8;
                            dst[i + 2] = r8;
                            dst[i + 3] = a8;
                            continue;
                        }

                        // 4. Воспринимаемая яркость пикселя
                        int luma = (int)(0.299 * r8 + 0.587 * g8 + 0.114 * b8);

                        // 5. Спец-режимы "цветное чёрное/белое"
                        if (isColorLike)
                        {
                            // яркость пикселя относительно яркости среднего цвета
                            double lumaNorm = luma / avgLuma;

                            // окрашиваем средним цветом иконки
                            int outR = ClampToByte(rSum * lumaNorm);
                            // Each pixel takes the average tint scaled by its own luma relative to
                            // avgLuma. With an average of (167,0,33), avgLuma is about 53.6, so a
                            // pixel of luma 107 gets about (255 after clamping, 0, 66).
                            int outG = ClampToByte(gSum * lumaNorm);
                            int outB = ClampToByte(bSum * lumaNorm);

                            if (isColoredWhite)
                            {
                                // "белый" вариант: удваиваем отличие от серого
                                int whiteR = ClampToByte(luma + (2.0 * (outR - luma)));
                                // The white variant pushes each channel twice as far from the
                                // pixel's luma: luma 100 with a tinted red of 150 gives 100 + 2×50
                                // = 200.
                                int whiteG = ClampToByte(luma + (2.0 * (outG - luma)));
                                int whiteB = ClampToByte(luma + (2.0 * (outB - luma)));

                                dst[i + 0] = (byte)whiteB;
                                dst[i + 1] = (byte)whiteG;
                                dst[i + 2] = (byte)whiteR;
                                dst[i + 3] = a8;
                            }
                            else
                            {
                                // "чёрный" вариант
                                dst[i + 0] = (byte)outB;
                                dst[i + 1] = (byte)outG;
                                dst[i + 2] = (byte)outR;
                                dst[i + 3] = a8;
                            }
                        }
                        else
                        {
                            // Standard lerp saturation control
                            double s = saturation;

                            // Blends from gray luma toward the original channel: s = 0 gives gray,
                            // and s = 2 doubles the distance, so red 180 at luma 120 becomes 240.
                            int outB = ClampToByte(luma + (s * (b8 - luma)));
                            int outG = ClampToByte(luma + (s * (g8 - luma)));
                            int outR = ClampToByte(luma + (s * (r8 - luma)));

                            dst[i + 0] = (byte)outB;
                            dst[i + 1] = (byte)outG;
                            dst[i + 2] = (byte)outR;
                            dst[i + 3] = a8;
                        }
                    }
                }

                // Pixels are written back in one block after the loop; both LockBits calls are
                // released in finally, so an exception cannot leave either bitmap locked.
                System.Runtime.InteropServices.Marshal.Copy(dst, 0, dstData.Scan0, bytes);
            }
            finally
            {
                source.UnlockBits(srcData);
                output.UnlockBits(dstData);
            }

            return output;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static int ClampToByte(double v)
        {
            // Clamps first, then rounds half up, so 254.6 gives 255 and -3 gives 0.
            if (v < 0.0) return 0;
            if (v > 255.0) return 255;
            return (int)(v + 0.5);
        }
    }
}
