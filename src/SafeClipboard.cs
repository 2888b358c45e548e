/*
 * Reads and writes clipboard text with retries. Each attempt first calls WPF's Clipboard,
 * marshalling onto the application dispatcher when called from another thread. If that throws a
 * COM or external exception, or a read returns empty text, the attempt then tries
 * System.Windows.Forms.Clipboard, located by reflection so that assembly need not be referenced.
 * Attempts are separated by delayMs waits. After the given number of retries, both methods return
 * false; a retries value of zero or less makes no attempt.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;             // Clipboard / Application
using System.Windows.Threading;   // Dispatcher

namespace IconDockWpf
{
    internal static class SafeClipboard
    {
        /// <summary>
        /// Set text om clipboard met UI-thread + retry op COM-fouten.
        /// Probeert eerst WPF's Clipboard, en als iets brak, de WinForms-variant via reflectie.
        /// </summary>
        public static bool TrySetText(string text, int retries = 8, int delayMs = 60)
        {
            // With the defaults this makes up to 8 attempts; an iteration where both paths fail
            // waits after the WPF call and again after the fallback throws, about 120 ms.
            for (int i = 0; i < retries; i++)
            {
                // COMException derives from ExternalException and is caught first, so the second
                // clause sees only other ExternalException types; any other exception escapes the
                // method.
                try
                {
                    // WPF op de UI-thread
                    var disp = System.Windows.Application.Current?.Dispatcher;
                    if (disp != null)
                    {
                        if (disp.CheckAccess())
                        {
                            Clipboard.SetText(text);
                        }
                        else
                        {
                            // Invoke blocks until the UI thread has run the call and rethrows its
                            // exception here, so the catches below still apply.
                            disp.Invoke(() => Clipboard.SetText(text));
                        }
                    }
                    else
                    {
                        // Without an Application, the calling thread itself must be STA for WPF's
                        // clipboard.
                        Clipboard.SetText(text);
                    }
                    return true;
                }
                catch (COMException) { System.Threading.Thread.Sleep(delayMs); }
                catch (ExternalException) { System.Threading.Thread.Sleep(delayMs); }

                // Fallback: WinForms Clipboard via reflectie (zonder harde dependency)
                try
                {
                    // Returns null when the WinForms assembly cannot be found, and the loop moves
                    // on without an extra wait.
                    var t = Type.GetType("System.Windows.Forms.Clipboard, System.Windows.Forms");
                    if (t != null)
                    {
                        var mi = t.GetMethod("SetText", new[] { typeof(string) });
                        if (mi != null)
                        {
                            // This runs after a COM or external failure; a different exception
                            // type from WPF propagates and never reaches this fallback. Like the
                            // WPF call, it needs the dispatcher's STA thread.
                            var ui = System.Windows.Application.Current?.Dispatcher;
                            // Reflection wraps a failure in TargetInvocationException, which the
                            // catch-all below turns into a wait.
                            if (ui != null && !ui.CheckAccess()) ui.Invoke(() => mi.Invoke(null, new object[] { text }));
                            else mi.Invoke(null, new object[] { text });
                            return true;
                        }
                    }
                }
                catch (Exception) { System.Threading.Thread.Sleep(delayMs); }
            }
            return false;
        }

        /// <summary>
        /// Probeer tekst uit de clipboard te lezen. Geeft true bij succes.
        /// </summary>
        public static bool TryGetText(out string text, int retries = 8, int delayMs = 60)
        {
            // Stays empty whenever false is returned.
            text = string.Empty;

            for (int i = 0; i < retries; i++)
            {
                try
                {
                    string got;

                    var disp = System.Windows.Application.Current?.Dispatcher;
                    if (disp != null)
                    {
                        if (disp.CheckAccess())
                        {
                            got = Clipboard.GetText();
                        }
                        else
                        {
                            // Pre-assigned because an assignment inside the lambda does not count
                            // toward C#'s definite-assignment rule.
                            got = string.Empty;
                            disp.Invoke(() => { got = Clipboard.GetText(); });
                        }
                    }
                    else
                    {
                        got = Clipboard.GetText();
                    }

                    // Empty text counts as failure, so an empty or non-text clipboard runs every
                    // attempt and the fallback, taking at least 8 × 60 = 480 ms with the defaults
                    // before returning false.
                    if (!string.IsNullOrEmpty(got))
                    {
                        text = got;
                        return true;
                    }
                }
                catch (COMException) { Thread.Sleep(delayMs); }
                catch (ExternalException) { Thread.Sleep(delayMs); }

                // Fallback: WinForms Clipboard via reflectie
                try
                {
                    var t = Type.GetType("System.Windows.Forms.Clipboard, System.Windows.Forms");
                    if (t != null)
                    {
                        var mi = t.GetMethod("GetText", Type.EmptyTypes);
                        if (mi != null)
                        {
                            var ui = System.Windows.Application.Current?.Dispatcher;
                            // Dispatcher.Invoke returns the delegate's object result; the as-cast
                            // yields null for anything but a string.
                            var val = (ui != null && !ui.CheckAccess() ? ui.Invoke(() => mi.Invoke(null, null)) : mi.Invoke(null, null)) as string;
                            if (!string.IsNullOrEmpty(val))
                            {
                                text = val;
                                return true;
                            }
                        }
                    }
                }
                catch { /* ignore */ }

                // Unlike TrySetText, every unsuccessful iteration waits here, so an iteration with
                // a COM failure waits twice.
                Thread.Sleep(delayMs);
            }

            return false;
        }
    }
}
