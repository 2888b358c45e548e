/*
 * Animates the window's roll-out and the launch feedback around the title icon. On a launch, an
 * adorner flies from the clicked tile to the title icon, then the title icon pops and the title
 * bar wave runs. Expanding picks the accordion or plain path from the animation config and
 * switches the outer grid rows for the title bar position. It then starts the height, window
 * opacity, content opacity and accordion scale animations together, each timed by the share of its
 * range still left to cover. Every expand takes a new _currentAnimationSequence number, and a
 * completion handler writes final values only while its number is still current;
 * currentAnimationState blocks repeated expands unless force is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        // --------------- HELPER: Fly icon to title (on launch) ----------------
        private void FlyIconToTitle(System.Windows.FrameworkElement sourceElement, System.Windows.Media.ImageSource iconSrc)
        {
            // Without a title icon target or an image to fly, nothing is shown, and the pop and
            // wave that the flight's completion would start don't run either.
            if (titleIconImage == null || iconSrc == null) return;

            // find adorner layer
            var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(this);
            // The window's own adorner layer is tried first; if it has none, the search starts
            // again from the window's content visual.
            if (layer == null)
            {
                // Try using the content visual
                var contentVisual = this.Content as System.Windows.Media.Visual;
                if (contentVisual != null)
                    layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(contentVisual);
            }

            // With no layer at all, the flight is only logged and skipped.
            if (layer == null)
            {
                LogMessage("FlyIconToTitle: AdornerLayer not found.");
                return;
            }

            // The adorner goes on the window's content element, since a layer drops every adorner
            // whose element is not under its decorator, and the window is above it.
            var contentElement = this.Content as UIElement;

            // --- Compute centers in content-element coordinates ---
            // Source center (center of the clicked tile)
            var srcCenterInContent = sourceElement.TranslatePoint(
                new System.Windows.Point(sourceElement.ActualWidth / 2.0, sourceElement.ActualHeight / 2.0),
                contentElement);

            // Title center
            if (titleIconImage.ActualWidth <= 0 || titleIconImage.ActualHeight <= 0)
            {
                // A title icon that has not been measured yet has no usable center, so the flight
                // is dropped rather than aimed at a zero-sized target.
                return;
            }

            // Both centers are translated into the content element's coordinates, the same space
            // in which the adorner's Left and Top are placed.
            var dstCenterInContent = titleIconImage.TranslatePoint(
                new System.Windows.Point(titleIconImage.ActualWidth / 2.0, titleIconImage.ActualHeight / 2.0),
                contentElement);

            // The start size is the tile's shorter side times FLY_TILE_SIZE_FACTOR, floored at 12
            // pixels; for example, a 64 by 48 tile with a factor of 0.5 gives max(12, 24) = 24.
            double fromSize = Math.Max(12, Math.Min(sourceElement.ActualWidth, sourceElement.ActualHeight) * FLY_TILE_SIZE_FACTOR);

            // The landing size is the title icon's shorter side, also floored at 12 pixels.
            double toSize = Math.Max(12, Math.Min(titleIconImage.ActualWidth, titleIconImage.ActualHeight) * 1.0);

            // create and add fly adorner at source top-left
            var fly = new LaunchFlyAdorner(contentElement, iconSrc, fromSize);
            // The adorner is created at fromSize and is only scaled afterwards, so its laid-out
            // size stays fixed for the whole flight.
            layer.Add(fly);

            // Each corner is a center minus half the size belonging to that end; a center of (100,
            // 80) with size 24 gives a corner at (88, 68).
            double fromLeft = srcCenterInContent.X - fromSize / 2.0;
            double fromTop = srcCenterInContent.Y - fromSize / 2.0;
            double toLeft = dstCenterInContent.X - toSize / 2.0;
            double toTop = dstCenterInContent.Y - toSize / 2.0;

            // These base values are what Left and Top return to once their FillBehavior.Stop
            // animations end.
            fly.Left = fromLeft;
            fly.Top = fromTop;

            // Left, top and scale each run for 480 ms, while the fade runs 240 ms longer, so the
            // fade's completion comes last of the four.
            var dur = TimeSpan.FromMilliseconds(480);

            var animLeft = new DoubleAnimation(fromLeft, toLeft, dur) { EasingFunction = FLY_EASING, FillBehavior = FillBehavior.Stop };
            var animTop = new DoubleAnimation(fromTop, toTop, dur) { EasingFunction = FLY_EASING, FillBehavior = FillBehavior.Stop };

            // scale toward the title icon size during flight
            double startScale = 1.0;
            // The scale is landing size over start size; a 24-pixel start landing on a 16-pixel
            // icon ends at 16 / 24 ≈ 0.67.
            double targetScale = toSize / fromSize;
            // Fall back to a fixed scale if the title icon size is (almost) 0
            if (toSize <= 0.01) targetScale = 0.7;
            var animScale = new DoubleAnimation(startScale, targetScale, dur) { EasingFunction = FLY_EASING, FillBehavior = FillBehavior.Stop };

            // fade out at the end
            var animOpacity = new DoubleAnimation(1.0, 0.0, dur + TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };

            // Cleanup and the follow-up effects hang only on the fade, since it is the longest of
            // the four animations.
            animOpacity.Completed += (_, __) =>
            {
                // Any error from removing the adorner is swallowed, so the pop and the wave still
                // run.
                try { layer.Remove(fly); } catch { }

                // Small pop effect on title icon after landing
                PopTitleIcon();

                // When the fly lands, run the title bar wave.
                try
                {
                    // Any exception from the wave is swallowed inside the completion handler.
                    TitlebarWaveAnimation();
                }
                catch { /* ignore if not available at this time */ }
            };

            // The four animations start back to back, each on its own property of the same
            // adorner.
            fly.BeginAnimation(LaunchFlyAdorner.LeftProperty, animLeft);
            fly.BeginAnimation(LaunchFlyAdorner.TopProperty, animTop);
            fly.BeginAnimation(LaunchFlyAdorner.ScaleProperty, animScale);
            fly.BeginAnimation(LaunchFlyAdorner.OpacityProperty, animOpacity);
        }

        /// <summary>
        /// Scales the title icon briefly up to TITLE_POP_SCALE and back to 1 around its center over
        /// 220 ms. If the icon has no ScaleTransform, a centered one is installed first.
        /// </summary>
        private void PopTitleIcon()
        {
            if (titleIconImage == null) return;

            // Any other render transform is replaced, not combined, so the icon loses it from here
            // on.
            if (titleIconImage.RenderTransform == null || !(titleIconImage.RenderTransform is System.Windows.Media.ScaleTransform))
            {
                titleIconImage.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                titleIconImage.RenderTransform = new System.Windows.Media.ScaleTransform(1.0, 1.0);
            }

            // The cast holds because the check above guarantees a ScaleTransform.
            var st = (System.Windows.Media.ScaleTransform)titleIconImage.RenderTransform;

            // Animate ScaleX
            var animX = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            // The key frames are a jump to 1.0 at 0 ms, an eased rise to TITLE_POP_SCALE by 100
            // ms, and an eased return to 1.0 at 220 ms.
            animX.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animX.KeyFrames.Add(new EasingDoubleKeyFrame(TITLE_POP_SCALE, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100)), TITLE_POP_EASE_OUT));
            animX.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), TITLE_POP_EASE_IO));
            
            // With FillBehavior.Stop, the scale falls back to its base value when the pop ends;
            // the handler pins that base at 1.0 so the icon settles at normal size.
            animX.Completed += (_, __) => {
                try {
                    st.ScaleX = 1.0;
                    st.ScaleY = 1.0;
                } catch { }
            };

            // With SnapshotAndReplace, a pop started during a running one takes over from the
            // current value instead of stacking on it.
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, animX, HandoffBehavior.SnapshotAndReplace);

            // Animate ScaleY (clone the animation to avoid shared reference issues in WPF)
            var animY = animX.Clone();
            // ScaleY runs the same key frames as ScaleX, so the pop is uniform in both directions.
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, animY, HandoffBehavior.SnapshotAndReplace);
        }


        /// <summary>
        /// Writes the message to the console, and an empty line for null.
        /// </summary>
        public static void LogMessage(string msg)
        {
            Console.WriteLine(msg ?? "");
        }

        // duration proportional to the remaining distance within the full range
        private TimeSpan ComputeProportionalTime(double current, double target, double fullStart, double fullEnd, double nominalSeconds)
        {
            // A nominal time of zero or less always means an instant change.
            if (nominalSeconds <= 0.0) return TimeSpan.Zero;
            double fullRange = Math.Abs(fullEnd - fullStart);
            // An empty range would divide by zero, so it is treated as instant.
            if (fullRange <= 0.000001) return TimeSpan.Zero;
            // The duration is the distance still to go as a share of the full range: current 0.4
            // and target 1.0 over 0..1 with 0.5 s nominal gives 0.6 / 1 × 0.5 = 0.3 s.
            double seconds = Math.Abs(target - current) / fullRange * nominalSeconds;
            // Anything below 0.1 ms becomes zero, so callers take their immediate path instead of
            // starting a tiny animation.
            if (seconds < 0.0001) return TimeSpan.Zero;
            return TimeSpan.FromSeconds(seconds);
        }

        // Detect "None/Instant" style
        private static bool IsInstantStyle(string baseStyle)
            => string.Equals(baseStyle, "None", StringComparison.OrdinalIgnoreCase)
            || string.Equals(baseStyle, "Instant", StringComparison.OrdinalIgnoreCase);

        // Clone an easing function safely
        private static IEasingFunction CloneEasing(IEasingFunction easing)
        {
            // Freezable easing functions are cloned, so each animation gets its own unfrozen copy;
            // anything else, including null, is returned unchanged.
            if (easing is System.Windows.Freezable f)
                return (IEasingFunction)f.Clone();
            return easing;
        }

        // Content fade (also used while collapsing)
        private void BeginContentFade(double targetOpacity, double nominalSeconds, IEasingFunction easing, int sequenceId)
        {
            // overload without onComplete → default null
            BeginContentFade(targetOpacity, nominalSeconds, easing, sequenceId, null);
        }
        /// <summary>
        /// Fades contentBorder's opacity toward the target, timed by how far it still has to move.
        /// onComplete runs when a still-current fade finishes, or right away when there is nothing
        /// to animate.
        /// </summary>
        private void BeginContentFade(double targetOpacity, double nominalSeconds, IEasingFunction easing, int sequenceId, Action onComplete)
        {
            // Without a content border the chain is kept going: onComplete still runs.
            if (contentBorder == null)
            {
                // nothing to fade; still allow chain to continue
                onComplete?.Invoke();
                return;
            }

            // Clamps the target into 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
            targetOpacity = targetOpacity < 0 ? 0 : (targetOpacity > 1 ? 1 : targetOpacity);

            double current = contentBorder.Opacity;
            // The full range is 0..1, so fading from 0.25 to 1 with 0.4 s nominal takes 0.75 × 0.4
            // = 0.3 s.
            var fadeTime = ComputeProportionalTime(current, targetOpacity, 0.0, 1.0, nominalSeconds);
            bool isFadingIn = targetOpacity > current + 0.000001;

            // Match accordion window expansion (no additional offset)
            var dur = TimeSpan.FromSeconds(fadeTime.TotalSeconds * (isFadingIn ? 1.0 : 1.0));
            // For a zero duration, any running opacity animation is removed first; otherwise it
            // would keep overriding the local value set next.
            if (dur <= TimeSpan.Zero)
            {
                contentBorder.BeginAnimation(UIElement.OpacityProperty, null);
                contentBorder.Opacity = targetOpacity;
                // continue chain immediately when 0 duration
                onComplete?.Invoke();
                return;
            }

            // No From is set, so the fade starts from whatever value the opacity currently shows,
            // even mid-animation.
            var anim = new DoubleAnimation()
            {
                To = targetOpacity,
                Duration = dur,
                EasingFunction = CloneEasing(easing),
                FillBehavior = FillBehavior.HoldEnd
            };
            anim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
            // A fade whose sequence was replaced by a later expand leaves opacity and onComplete
            // alone.
            anim.Completed += (s, e) =>
            {
                if (sequenceId == _currentAnimationSequence)
                {
                    // The final value is written as the local value before the animation is
                    // removed, so the opacity doesn't snap back to an older base value.
                    contentBorder.Opacity = targetOpacity;
                    contentBorder.BeginAnimation(UIElement.OpacityProperty, null);
                    onComplete?.Invoke();
                }
            };
            contentBorder.BeginAnimation(UIElement.OpacityProperty, anim, HandoffBehavior.SnapshotAndReplace);
        }

        // height of the expanded window
        private double ComputeExpandedTargetHeight()
        {
            // The content border's top and bottom thickness is added only to the fallback height.
            double borderExtra = (contentBorder != null
                ? contentBorder.BorderThickness.Top + contentBorder.BorderThickness.Bottom
                : 0.0);

            // The negated test also catches NaN, so an unset or non-positive windowExpandedHeight
            // falls back to title height plus borders, windowOvershoot and windowSeperation; for
            // example, 40 + 2 + 10 + 6 = 58.
            if (!(windowExpandedHeight > 0))
                return CollapsedHeight + borderExtra + GetInt("windowOvershoot") + GetInt("windowSeperation");

            return windowExpandedHeight;
        }

        // Accordion scale of the folder content when rolled up (the start of a roll-out).
        private const double ACCORDION_MIN_SCALE = 0.1;

        // Initialize accordion state so folder content is a very small bar initially
        private void InitializeAccordionState()
        {
            // Only the accordion flag is used here; the style and fade values are discarded.
            GetAnimationConfig(out string _, out bool accordionEnabled, out bool _);
            if (!accordionEnabled) return;

            // The scale is set directly, without animation, so the content starts as a bar at a
            // tenth of its height; the width shrinks too only when icons slide with the window.
            if (_accordionScale != null)
            {
                _accordionScale.ScaleY = ACCORDION_MIN_SCALE;
                _accordionScale.ScaleX = SlideIconsWithWindow ? ACCORDION_MIN_SCALE : 1.0;
            }
        }

        // Helper method to set up layout for new rollout (Star at top, windowSeperation as padding, titlebar at the bottom row)
        private void SetTitleBottomLayoutForExpanded()
        {
            // Expects the grid to have at least three row definitions, since rows 0 to 2 are
            // indexed directly.
            if (outerGridLayout != null)
            {
                // Row 0 holds the content
                outerGridLayout.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                // Row 1 is for windowSeperation - used for padding between title bar and content
                outerGridLayout.RowDefinitions[1].Height = new GridLength(GetInt("windowSeperation"), GridUnitType.Pixel);
                // Row 2 holds the titlebar
                outerGridLayout.RowDefinitions[2].Height = new GridLength(CollapsedHeight, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Gives the content and separation rows zero height, so only the title bar row,
        /// CollapsedHeight tall, keeps any space.
        /// </summary>
        private void SetTitleBottomLayoutForCollapsed()
        {
            if (outerGridLayout != null)
            {
                outerGridLayout.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Pixel);
                outerGridLayout.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                outerGridLayout.RowDefinitions[2].Height = new GridLength(CollapsedHeight, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// This mirrors the bottom layout: the title bar is in row 0, the separation in row 1, and
        /// the content fills the rest in row 2.
        /// </summary>
        private void SetTitleTopLayoutForExpanded()
        {
            if (outerGridLayout != null)
            {
                // Row 0 holds the titlebar (CollapsedHeight)
                outerGridLayout.RowDefinitions[0].Height = new GridLength(CollapsedHeight, GridUnitType.Pixel);
                // Row 1 holds the windowSeperation
                outerGridLayout.RowDefinitions[1].Height = new GridLength(GetInt("windowSeperation"), GridUnitType.Pixel);
                // Row 2 holds the content, which expands to fill available space
                outerGridLayout.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Only row 0, the title bar, keeps any height; the separation and content rows get none.
        /// </summary>
        private void SetTitleTopLayoutForCollapsed()
        {
            if (outerGridLayout != null)
            {
                outerGridLayout.RowDefinitions[0].Height = new GridLength(CollapsedHeight, GridUnitType.Pixel);
                outerGridLayout.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                outerGridLayout.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Pixel);
            }
        }

        // window grows via Height animation
        private void AnimateHeight(double targetHeight, TimeSpan duration, IEasingFunction easing, int sequenceId, Action completionCallback)
        {
            // A zero or negative duration sets the height at once and runs the callback
            // synchronously, with no sequence check.
            if (duration <= TimeSpan.Zero)
            {
                this.Height = targetHeight;
                completionCallback?.Invoke();
                return;
            }

            // While a height animation runs, Height reads its current animated value, so a new run
            // picks up from mid-flight.
            double startHeight = this.Height;
            var keyFrameAnimation = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                FillBehavior = FillBehavior.HoldEnd
            };

            // A start key frame at time zero pins the first value, and the eased end key frame
            // then moves from it to the target.
            var startKeyFrame = new LinearDoubleKeyFrame
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                Value = startHeight
            };
            keyFrameAnimation.KeyFrames.Add(startKeyFrame);

            var endKeyFrame = new EasingDoubleKeyFrame
            {
                KeyTime = KeyTime.FromTimeSpan(duration),
                Value = targetHeight,
                EasingFunction = CloneEasing(easing)
            };
            keyFrameAnimation.KeyFrames.Add(endKeyFrame);

            keyFrameAnimation.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
            keyFrameAnimation.Completed += (s, e) =>
            {
                // A completion from a superseded run does nothing, so its callback can't mark the
                // window Expanded after a newer expand or collapse has begun.
                if (sequenceId == _currentAnimationSequence)
                {
                    // Height is written before the animation is cleared, so the window doesn't
                    // jump back to its pre-animation base height.
                    this.Height = targetHeight;
                    this.BeginAnimation(FrameworkElement.HeightProperty, null);
                    completionCallback?.Invoke();
                }
            };
            this.BeginAnimation(FrameworkElement.HeightProperty, keyFrameAnimation, HandoffBehavior.SnapshotAndReplace);
        }

        // ========= ROLL STATE =========
        private enum AnimationState
        {
            Collapsed,
            Collapsing,
            Expanding,
            Expanded
        }

        // The window starts rolled up (the constructor sets Height to CollapsedHeight).
        private AnimationState currentAnimationState = AnimationState.Collapsed;
        // Bumped by every expand and collapse; completions of older runs compare against it and do nothing.
        private int _currentAnimationSequence = 0;

        // ========= EXPAND =========
        private void ExpandWindowNow(bool animate = true, bool force = false)
        {
            // Only the accordion flag picks the path; both paths read the full config again
            // themselves.
            GetAnimationConfig(out string _, out bool accordionEnabled, out bool _);
            if (accordionEnabled)
                ExpandWindowWithAccordion(animate, force);
            else
                ExpandWindowWithoutAccordion(animate, force);
        }

        /// <summary>
        /// Expands the window to its target height while the folder content grows from a thin bar,
        /// with all animations running in parallel. force restarts the expand even when the state
        /// is already Expanding or Expanded.
        /// </summary>
        private void ExpandWindowWithAccordion(bool animate = true, bool force = false)
        {
            ApplyUncroppedImagePolicy(); // keep the image policy

            double targetHeight = ComputeExpandedTargetHeight();

            // Without force, an expand that is already running or done is left alone, so repeated
            // calls don't restart the height animation.
            if (!force)
            {
                if (currentAnimationState == AnimationState.Expanded ||
                    currentAnimationState == AnimationState.Expanding)
                {
                    return;
                }
            }

            // Layout switch
            if (outerGridLayout != null)
            {
                // Rows are switched before the height starts growing, so the content row is
                // star-sized for the whole expand.
                if (titlebarAtBottom)
                    SetTitleBottomLayoutForExpanded();
                else
                    SetTitleTopLayoutForExpanded();
            }

            GetAnimationConfig(out string baseStyle, out bool accordionEnabled, out bool useFade);
            double nominalSeconds = GetDouble("rolloutSpeed");
            // Only the style name "None", in any case, counts as instant here; it removes the
            // height easing and stops the height from animating.
            bool isInstant = string.Equals(baseStyle, "None", StringComparison.OrdinalIgnoreCase);
            // The height animates only when the caller asks for it, rolloutSpeed is positive and
            // the style isn't None; otherwise it jumps straight to the target.
            bool shouldAnimate = animate && nominalSeconds > 0.0 && !isInstant;

            if (folderContentPanel != null)
            {
                // The scale is anchored at the edge next to the title bar: the bottom when the
                // title bar is at the bottom, the top otherwise. This way the content unfolds away from
                // it.
                folderContentPanel.RenderTransformOrigin = new System.Windows.Point(0.5, titlebarAtBottom ? 1.0 : 0.0);
                // With clipping off, content drawn beyond the panel's bounds is not cut off.
                folderContentPanel.ClipToBounds = false;
            }

            // Start values are reset only from the fully collapsed state; from Collapsing, each
            // animation continues from where the collapse left it.
            if (currentAnimationState == AnimationState.Collapsed)
            {
                if (useFade && contentBorder != null)
                {
                    // The running opacity animation is removed first, so the 0 set next is the
                    // value the content fade starts from.
                    contentBorder.BeginAnimation(UIElement.OpacityProperty, null);
                    contentBorder.Opacity = 0;
                }

                if (_accordionScale != null)
                {
                    // Both scale animations are cleared for the same reason before the start scale
                    // is written.
                    _accordionScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                    _accordionScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                    if (accordionEnabled)
                    {
                        _accordionScale.ScaleY = ACCORDION_MIN_SCALE;
                        _accordionScale.ScaleX = SlideIconsWithWindow ? ACCORDION_MIN_SCALE : 1.0;
                    }
                    else
                    {
                        _accordionScale.ScaleY = 1.0;
                        _accordionScale.ScaleX = 1.0;
                    }
                }
            }

            // if the fade is disabled, keep window at full opacity throughout
            if (!useFade)
            {
                // Without a fade, window, title border and content are set fully opaque, so the
                // content is visible from the first frame.
                this.Opacity = 1.0;
                if (borderTitle != null) borderTitle.Opacity = 1.0;
                if (contentBorder != null) contentBorder.Opacity = 1.0;
            }

            // The state and a new sequence number are set before any animation starts, so every
            // handler below captures groupSeq and all handlers from older runs are already stale.
            currentAnimationState = AnimationState.Expanding;
            int groupSeq = ++_currentAnimationSequence;

            // Easing for the height animation (none for the instant style)
            IEasingFunction heightEasing = isInstant
                ? null
                : GetEasingFunction(baseStyle, EasingMode.EaseOut);

            // Height starts immediately, regardless of useFade
            if (shouldAnimate)
            {
                // The duration uses the share of CollapsedHeight..target still to cover: with 40
                // collapsed, 240 target, 140 current and 0.4 s nominal, it is 100 / 200 × 0.4 =
                // 0.2 s.
                var heightDuration = ComputeProportionalTime(
                    this.Height, targetHeight,
                    CollapsedHeight, targetHeight,
                    nominalSeconds);

                // The state becomes Expanded only through this callback, which AnimateHeight skips
                // if a newer sequence has started.
                AnimateHeight(
                    targetHeight,
                    heightDuration,
                    heightEasing,
                    groupSeq,
                    () => { currentAnimationState = AnimationState.Expanded; }
                );
            }
            else
            {
                // On the instant path, the height and the state change together without animation.
                this.Height = targetHeight;
                currentAnimationState = AnimationState.Expanded;
            }

            // Window opacity fade only if useFade is true
            if (useFade)
            {
                // The animation is cleared first, so current reads the base opacity rather than a
                // frame of an earlier fade.
                this.BeginAnimation(UIElement.OpacityProperty, null);
                double current = this.Opacity;
                var ease = GetEasingFunction(baseStyle, EasingMode.EaseOut);

                // The window opacity is timed over the part of 0..1 still missing, so starting
                // from 0.5 with 0.4 s nominal takes 0.2 s.
                var opacityDuration = ComputeProportionalTime(current, 1.0, 0.0, 1.0, nominalSeconds);
                if (opacityDuration <= TimeSpan.Zero)
                {
                    // With nothing left to fade, the window and title border are set fully opaque
                    // directly.
                    this.Opacity = 1;
                    if (borderTitle != null) borderTitle.Opacity = 1;
                }
                else
                {
                    var anim = new DoubleAnimation()
                    {
                        To = 1.0,
                        Duration = opacityDuration,
                        EasingFunction = CloneEasing(ease),
                        FillBehavior = FillBehavior.HoldEnd
                    };
                    anim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                    anim.Completed += (s, e) =>
                    {
                        // Only the current sequence finishes the fade: it pins the window and
                        // title border to 1, then removes the animation.
                        if (groupSeq == _currentAnimationSequence)
                        {
                            this.Opacity = 1;
                            if (borderTitle != null) borderTitle.Opacity = 1;
                            this.BeginAnimation(UIElement.OpacityProperty, null);
                        }
                    };
                    this.BeginAnimation(UIElement.OpacityProperty, anim, HandoffBehavior.SnapshotAndReplace);
                }
            }

            // accordion vertical + horizontal (no fillers)
            if (_accordionScale != null)
            {
                var accordionEasing = GetEasingFunction(baseStyle, EasingMode.EaseOut);
                // ScaleY is timed over its own range 0.1..1, so from 0.55 with 0.4 s nominal it
                // takes 0.45 / 0.9 × 0.4 = 0.2 s.
                var scaleDuration = ComputeProportionalTime(_accordionScale.ScaleY, 1.0, ACCORDION_MIN_SCALE, 1.0, nominalSeconds);
                if (scaleDuration <= TimeSpan.Zero)
                {
                    _accordionScale.ScaleY = 1.0;
                }
                else
                {
                    var scaleAnim = new DoubleAnimation()
                    {
                        To = 1.0,
                        Duration = scaleDuration,
                        EasingFunction = CloneEasing(accordionEasing),
                        FillBehavior = FillBehavior.HoldEnd
                    };
                    scaleAnim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                    scaleAnim.Completed += (s, e) =>
                    {
                        if (groupSeq == _currentAnimationSequence)
                        {
                            // ScaleY is pinned to 1 before its animation is removed, so the
                            // content doesn't fall back to the bar height.
                            _accordionScale.ScaleY = 1.0;
                            _accordionScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                        }
                    };
                    _accordionScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnim, HandoffBehavior.SnapshotAndReplace);
                }

                // The width grows back only when icons slide with the window; otherwise ScaleX
                // keeps its current value.
                if (SlideIconsWithWindow)
                {
                    // ScaleX is timed over the same 0.1..1 range, so it finishes together with
                    // ScaleY whenever both start from the same value.
                    var scaleXDuration = ComputeProportionalTime(_accordionScale.ScaleX, 1.0, ACCORDION_MIN_SCALE, 1.0, nominalSeconds);
                    if (scaleXDuration <= TimeSpan.Zero)
                    {
                        _accordionScale.ScaleX = 1.0;
                    }
                    else
                    {
                        var scaleXAnim = new DoubleAnimation()
                        {
                            To = 1.0,
                            Duration = scaleXDuration,
                            // Same easing curve as ScaleY
                            EasingFunction = CloneEasing(accordionEasing),
                            FillBehavior = FillBehavior.HoldEnd
                        };
                        scaleXAnim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                        scaleXAnim.Completed += (s, e) =>
                        {
                            if (groupSeq == _currentAnimationSequence)
                            {
                                _accordionScale.ScaleX = 1.0;
                                _accordionScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                            }
                        };
                        _accordionScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleXAnim, HandoffBehavior.SnapshotAndReplace);
                    }
                }
            }

            // folder fade-in alongside the window expand
            if (useFade && contentBorder != null)
            {
                var easeFolder = GetEasingFunction(baseStyle, EasingMode.EaseOut);
                // The content fade runs in parallel with the height on the same sequence number,
                // so a later expand makes its completion do nothing.
                BeginContentFade(1.0, nominalSeconds, easeFolder, groupSeq);
            }

            // sliding-with-window property (no extra filler)
            if (SlideIconsWithWindow && folderContentPanel != null)
            {
                // The content is aligned to the title bar's side, so the icons come out from it,
                // and the translate offset is reset to zero.
                folderContentPanel.VerticalAlignment = titlebarAtBottom ? System.Windows.VerticalAlignment.Bottom : System.Windows.VerticalAlignment.Top;
                if (_contentTranslate != null)
                    _contentTranslate.Y = 0;
            }

        }

        /// <summary>
        /// Expands only the window height, plus the optional window and content fades, and leaves
        /// the accordion scale untouched.
        /// </summary>
        private void ExpandWindowWithoutAccordion(bool animate = true, bool force = false)
        {
            ApplyUncroppedImagePolicy();
            double targetHeight = ComputeExpandedTargetHeight();

            if (!force)
            {
                if (currentAnimationState == AnimationState.Expanded || currentAnimationState == AnimationState.Expanding)
                    return;
            }

            if (outerGridLayout != null)
            {
                if (titlebarAtBottom)
                    SetTitleBottomLayoutForExpanded();
                else
                    SetTitleTopLayoutForExpanded();
            }

            GetAnimationConfig(out string baseStyle, out _, out bool useFade);
            double nominalSeconds = GetDouble("rolloutSpeed");
            bool isInstant = string.Equals(baseStyle, "None", StringComparison.OrdinalIgnoreCase);
            bool shouldAnimate = animate && nominalSeconds > 0.0 && !isInstant;

            // The content opacity is reset to 0 only when expanding from fully collapsed, so its
            // fade starts from nothing.
            if (currentAnimationState == AnimationState.Collapsed && useFade && contentBorder != null)
            {
                contentBorder.BeginAnimation(UIElement.OpacityProperty, null);
                contentBorder.Opacity = 0;
            }

            // Easing for the height animation (none for the instant style)
            IEasingFunction heightEasing = isInstant
                ? null
                : GetEasingFunction(baseStyle, EasingMode.EaseOut);

            if (!useFade)
            {
                this.Opacity = 1.0;
                if (borderTitle != null) borderTitle.Opacity = 1.0;
                if (contentBorder != null) contentBorder.Opacity = 1.0;
            }

            currentAnimationState = AnimationState.Expanding;
            // The new sequence number makes every handler from an earlier run stale before the new
            // animations start.
            int groupSeq = ++_currentAnimationSequence;

            // height starts immediately
            if (shouldAnimate)
            {
                // This uses the same proportional timing as the accordion path, over
                // CollapsedHeight..target.
                var heightDuration = ComputeProportionalTime(
                    this.Height, targetHeight,
                    CollapsedHeight, targetHeight,
                    nominalSeconds);

                AnimateHeight(
                    targetHeight,
                    heightDuration,
                    heightEasing,
                    groupSeq,
                    () => { currentAnimationState = AnimationState.Expanded; }
                );
            }
            else
            {
                this.Height = targetHeight;
                currentAnimationState = AnimationState.Expanded;
            }

            // window opacity fade while expanding
            if (useFade)
            {
                // The animation is cleared before reading the opacity, so the fade starts from the
                // base value.
                this.BeginAnimation(UIElement.OpacityProperty, null);
                double current = this.Opacity;
                var ease = GetEasingFunction(baseStyle, EasingMode.EaseOut);

                var opacityDuration = ComputeProportionalTime(current, 1.0, 0.0, 1.0, nominalSeconds);
                if (opacityDuration <= TimeSpan.Zero)
                {
                    this.Opacity = 1;
                    if (borderTitle != null) borderTitle.Opacity = 1;
                }
                else
                {
                    var anim = new DoubleAnimation()
                    {
                        To = 1.0,
                        Duration = opacityDuration,
                        EasingFunction = CloneEasing(ease),
                        FillBehavior = FillBehavior.HoldEnd
                    };
                    anim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                    anim.Completed += (s, e) =>
                    {
                        if (groupSeq == _currentAnimationSequence)
                        {
                            this.Opacity = 1;
                            if (borderTitle != null) borderTitle.Opacity = 1;
                            this.BeginAnimation(UIElement.OpacityProperty, null);
                        }
                    };
                    this.BeginAnimation(UIElement.OpacityProperty, anim, HandoffBehavior.SnapshotAndReplace);
                }

            }
            else
            {
                // This repeats the !useFade reset above, after the height animation has been
                // started.
                this.Opacity = 1.0;
                if (borderTitle != null) borderTitle.Opacity = 1.0;
            }

            // folder content fade
            if (useFade && contentBorder != null)
            {
                var easeFolder = GetEasingFunction(baseStyle, EasingMode.EaseOut);
                // No onComplete is passed here; the fade's completion only pins the content
                // opacity to 1 while groupSeq is still current.
                BeginContentFade(1.0, nominalSeconds, easeFolder, groupSeq);
            }

            // Show icons at the outer area below the tile.
            if (SlideIconsWithWindow && folderContentPanel != null)
            {
                // Place icons BELOW the tile (in the windowSeperation area)
                folderContentPanel.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                // The translate offset is reset, so the panel sits right at its bottom alignment.
                if (_contentTranslate != null)
                    _contentTranslate.Y = 0;
            }
        }

        // Wrapper to decide path
        private void CollapseWindowNow(bool animate = true)
        {
            // The collapse path is chosen by the accordion flag alone, just as ExpandWindowNow
            // chooses its expand path.
            GetAnimationConfig(out string _, out bool accordionEnabled, out bool _);
            if (accordionEnabled)
                CollapseWindowWithAccordion(animate);
            else
                CollapseWindowWithoutAccordion(animate);
        }
    }
}
