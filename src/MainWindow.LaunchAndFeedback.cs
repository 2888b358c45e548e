using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Runtime;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WpfMessageBox = System.Windows.MessageBox;
using System.Management;
using System.Xml.Linq;

namespace IconDockWpf
{
    public partial class MainWindow
    {
        // Launch feedback (ripple, fly, bounce) in progress, and a roll-up asked for meanwhile.
        private int _launchFeedbackHoldCount = 0;
        private bool _collapseQueuedDuringHold = false;
        private bool _collapseQueuedAnimate = true;

        // The last item launched: the title icon shows it and relaunches it. Kept across refreshes.
        private string lastLaunchedPath;
        private bool lastLaunchedIsDirectory;
        private ImageSource lastLaunchedIcon;

        private void BeginLaunchFeedbackHold()
        {
            // This is a reference count, so overlapping feedback effects keep roll-up suppressed
            // until the last one ends.
            _launchFeedbackHoldCount++;
            suppressRollUp = true;
        }

        private void EndLaunchFeedbackHold()
        {
            // Never drops below zero, so an extra End call cannot leave the count negative.
            if (_launchFeedbackHoldCount > 0)
                _launchFeedbackHoldCount--;

            if (_launchFeedbackHoldCount == 0)
            {
                suppressRollUp = false;

                // If a roll-up was queued during the hold, do it now
                // but never override a user's window lock or the
                // Win+Space wallpaper-preview hold flag.
                if (_collapseQueuedDuringHold && !windowLocked && !_winSpaceActive)
                {
                    // The queued animate flag is reset to its default, true, after being read, so
                    // the next queued collapse starts clean.
                    bool anim = _collapseQueuedAnimate;
                    _collapseQueuedDuringHold = false;
                    _collapseQueuedAnimate = true;
                    // Any failure while collapsing is swallowed, so the timer or animation
                    // callback that called this cannot fail.
                    try { CollapseWindowNow(animate: anim); } catch { }
                }
            }
        }

        private void CollapseWindowAfterFeedbackIfNeeded(bool animate = true)
        {
            // If user has locked the window (pinned), never collapse automatically.
            if (windowLocked)
                return;

            // Also skip while the Win+Space wallpaper-preview hold is active.
            if (_winSpaceActive)
                return;

            // While a hold is active, only the latest request's animate flag is kept; the collapse
            // runs when the count reaches zero.
            if (_launchFeedbackHoldCount > 0)
            {
                _collapseQueuedDuringHold = true;
                _collapseQueuedAnimate = animate;
                return; // CollapseWindowNow will run at EndLaunchFeedbackHold() when ref-count hits 0
            }

            CollapseWindowNow(animate: animate);
        }

        /// <summary>
        /// Handles double-clicks on an item, launching the file or folder,
        /// collapsing the window (unless locked), and providing visual feedback.
        /// </summary>
        private void HandleItemDoubleClick(string path, bool isDirectory, ImageSource icon = null)
        {
            // Resolve shortcuts if needed
            var ext = System.IO.Path.GetExtension(path);
            var pathExtension = (ext != null) ? ext.ToLowerInvariant() : null;
            if (pathExtension == ".lnk")
            {
                // Only shortcuts to folders are redirected; a shortcut to a file is still launched
                // through the .lnk itself.
                var real = ResolveShortcut(path);
                if (!string.IsNullOrEmpty(real))
                {
                    if (Directory.Exists(real))
                    {
                        path = real;
                        isDirectory = true;
                    }
                }
            }

            // Default the explorer program if the user hasn’t supplied one
            string explorerProgram = GetString("explorerProgram");
            if (string.IsNullOrWhiteSpace(explorerProgram))
                explorerProgram = "Explorer.exe";

            // Decide how to launch
            try
            {
                if (isDirectory)
                {
                    LogMessage("Opening directory => " + path);
                    // The folder path is passed as one argument, quoted where it needs it.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = explorerProgram,
                        ArgumentList = { path },
                        UseShellExecute = true
                    });
                }
                else
                {
                    LogMessage("Launching file => " + path);
                    // UseShellExecute opens the file with its associated application.
                    Process.Start(new ProcessStartInfo(path)
                    {
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                // A failed launch is logged, but the window still collapses below.
                LogMessage("Failed to start program: " + ex.Message);
            }

            // Update last launched memory
            lastLaunchedPath = path;
            lastLaunchedIsDirectory = isDirectory;
            if (icon != null)
            {
                lastLaunchedIcon = icon;
                if (titleIconImage != null && lastLaunchedIcon != null)
                {
                    titleIconImage.Source = lastLaunchedIcon;
                }
            }

            // Collapse the window (unless locked) after brief feedback hold
            // Use the helper which defers collapse until any ripple/fly/bounce
            // feedback invocations have released the hold.
            CollapseWindowAfterFeedbackIfNeeded(animate: true);
        }

    private void AnimateDoubleClickFeedback(FrameworkElement sourceElement)
    {
        if (sourceElement == null) return;

        try
        {
            // 1) Ripple (optional). Also used as the hold mechanism when adorner layer is unavailable.
            if (GetDouble("rippleOpacity") > 0.0)
            {
                ShowLaunchRipple(sourceElement);
            }

            // 2) Icon bounce and fly-to-title if tagged
            if (sourceElement.Tag is Dictionary<string, object> dict)
            {
                // IconScaleTransform is preferred; ScaleTransform is used only when the first one
                // is missing.
                if (dict.TryGetValue("IconScaleTransform", out var iconScaleObj) && iconScaleObj is ScaleTransform iconScale)
                {
                    BounceIcon(iconScale); // includes "anticipation" wind-up
                }
                else if (dict.TryGetValue("ScaleTransform", out var hoverScaleObj) && hoverScaleObj is ScaleTransform hoverScale)
                {
                    BounceIcon(hoverScale);
                }

                if (dict.TryGetValue("IconSource", out var iconObj) && iconObj is ImageSource iconSrc)
                {
                    FlyIconToTitle(sourceElement, iconSrc);
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage("AnimateDoubleClickFeedback error: " + ex.Message);
        }
    }

    /// <summary>
    /// Show a launch ripple by adding a temporary LaunchRippleAdorner to the item's adorner layer.
    /// Also increments the callers' launch-hold ref-count (via BeginLaunchFeedbackHold) and
    /// schedules EndLaunchFeedbackHold() when animations complete.
    /// </summary>
    private void ShowLaunchRipple(FrameworkElement adorned)
    {
        var layer = AdornerLayer.GetAdornerLayer(adorned);
        if (layer == null)
        {
            // If the item has no adorner layer of its own, the window content's layer is tried.
            var visual = Content as Visual;
            if (visual != null) layer = AdornerLayer.GetAdornerLayer(visual);
        }

        // No color check needed; rippleOpacity governs visibility

        Color rippleColor;
        try
        {
            // Get ripple color from container and parse string TO Color object
            string rgbString = GetString("rippleColor");
            if (string.IsNullOrWhiteSpace(rgbString)) 
                rippleColor = RIPPLE_COLOR_FALLBACK;
            else
                rippleColor = ParseColorString(rgbString);
        }
        catch
        {
            rippleColor = RIPPLE_COLOR_FALLBACK;
        }

        // Determine visibility ONLY by rippleOpacity
        double peakOpacity = GetDouble("rippleOpacity");
        // A NaN setting is treated as full opacity; values outside 0..1 are clamped.
        if (double.IsNaN(peakOpacity)) peakOpacity = 1.0;
        
        // Clamp peakOpacity between 0 and 1.0 for safety
        if (peakOpacity < 0.0) peakOpacity = 0.0;
        if (peakOpacity > 1.0) peakOpacity = 1.0;

        // Hide ripple if rippleOpacity is 0.0 or less
        if (peakOpacity <= 0.0) return;

        if (layer == null)
        {
            // Fallback: still hold roll-up briefly
            BeginLaunchFeedbackHold();
            // Without an adorner layer, a 560 ms timer holds roll-up for roughly as long as the
            // visible ripple would.
            var fallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(560) };
            fallbackTimer.Tick += (s, e) => { fallbackTimer.Stop(); EndLaunchFeedbackHold(); };
            fallbackTimer.Start();
            LogMessage("ShowLaunchRipple: AdornerLayer not found; using fallback hold.");
            return;
        }

        var ripple = new LaunchRippleAdorner(adorned, rippleColor, 5, RIPPLE_START_RADIUS_DIP);
        // The hold is taken before the animations start, and the Alpha animation's Completed
        // handler releases it.
        BeginLaunchFeedbackHold();
        try { layer.Add(ripple); } catch { }

        ripple.Alpha = peakOpacity;

        // The ring grows over 300 ms; the fade runs 200 ms longer.
        var growDuration = TimeSpan.FromMilliseconds(300);
        // The fade runs 500 ms in total, so the ring stays visible for 200 ms after it reaches
        // full size.
        var fadeDuration = growDuration + TimeSpan.FromMilliseconds(200);

        var radiusAnim = new DoubleAnimation(RIPPLE_START_RADIUS_DIP, 120.0, new Duration(growDuration))
            { EasingFunction = RIPPLE_EASING, FillBehavior = FillBehavior.HoldEnd };
        ripple.BeginAnimation(LaunchRippleAdorner.RadiusProperty, radiusAnim);

        var alphaAnim = new DoubleAnimation(peakOpacity, 0.0, new Duration(fadeDuration))
            { EasingFunction = RIPPLE_EASING, FillBehavior = FillBehavior.Stop };
        alphaAnim.Completed += (_, __) =>
        {
      // The adorner is removed before the hold is released, so it is gone before the window can
      // roll up.
      try { layer.Remove(ripple); } catch { }
      EndLaunchFeedbackHold();
    };
        ripple.BeginAnimation(LaunchRippleAdorner.AlphaProperty, alphaAnim);
    }

    /// <summary>
    /// Make the icon bounce slightly (using ScaleTransform). Also handles wind-up (anticipation phase).
    /// </summary>
    private void BounceIcon(ScaleTransform scale)
    {
        // 90ms: contract to BOUNCE_SCALE_IN, 220ms: over-expand to BOUNCE_SCALE_OUT,
        // 320ms: settle back to 1.0.
        var bounceAnim = new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.Stop
        };
        bounceAnim.KeyFrames.Add(new EasingDoubleKeyFrame(BOUNCE_SCALE_IN, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90)), BOUNCE_EASE_IN));    // wind up tight
        bounceAnim.KeyFrames.Add(new EasingDoubleKeyFrame(BOUNCE_SCALE_OUT, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), BOUNCE_EASE_OUT)); // blast over-expand
        bounceAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320)), BOUNCE_EASE_OUT));   // settle to normal
        
        // Safety: force normal after animation completes
        bounceAnim.Completed += (_, __) => { try { scale.ScaleX = 1.0; scale.ScaleY = 1.0; } catch { } };
        
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounceAnim, HandoffBehavior.SnapshotAndReplace);

        // ScaleX and ScaleY each get their own clone of the animation.
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounceAnim.Clone(), HandoffBehavior.SnapshotAndReplace);
    }
    }
}
