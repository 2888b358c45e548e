/*
 * Rolls the dock window up to its collapsed titlebar height, reads the separator and cell margin
 * settings from comma-separated config strings, and restores the window height after a rebuild.
 * The two collapse methods share one pattern. They reset cell animations, stop if the window is
 * already collapsed, and claim a new animation sequence number. They then animate height, opacity
 * and (in one variant) scale with proportional durations, fade the content first for instant
 * styles, or snap straight to the collapsed layout. Every completion callback compares its
 * captured sequence number with _currentAnimationSequence, so a later collapse or expand silently
 * overrides it. Both variants leave currentAnimationState at Collapsed and re-arm
 * _reentryGateArmed once finished.
 */
using Path = System.IO.Path;
using WF = System.Windows.Forms;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Shell;
using System.Windows.Threading;


namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        
        // Collapses the window using accordion effect (only titlebar visible)
        private void CollapseWindowWithAccordion(bool animate = true)
        {
            // These two calls run before the already-collapsed check, so they happen on every
            // call, even when nothing else will.
            ResetAllCellAnimations();
            // Apply uncropped policy now so that when the window expands again,
            // the icon images appear at their true size immediately.
            ApplyUncroppedImagePolicy();
            // The collapsed height is read once here, so the animated, instant-fade and snap
            // branches all aim at the same target.
            var finalHeight = CollapsedHeight;

            // Nothing to do when already collapsed; otherwise arm the reentry gate.
            if (currentAnimationState == AnimationState.Collapsed)
            {
                return;
            }
            // The gate is armed before any animation starts and armed again in each completion
            // path below.
            _reentryGateArmed = true;

            // Get animation configuration (animate parameter controls whether to animate)
            string style;
            double speed;
            bool useFade;
            bool useAccordion;
            // The style and fade flag come from the shared config helper, while speed is read
            // separately from the rollupSpeed setting.
            GetAnimationConfig(out style, out useAccordion, out useFade);
            speed = GetDouble("rollupSpeed");
            // A style named "None" in any letter case turns animation off, the same as a speed of
            // zero or less.
            bool noneStyle = string.Equals(style, "None", StringComparison.OrdinalIgnoreCase);

            currentAnimationState = AnimationState.Collapsing;
            // Every animation started below captures this number. If an expand or another collapse
            // bumps the counter before a callback fires (say this call gets 5 and a later call
            // makes it 6), the callback with 5 does nothing.
            int groupSeq = ++_currentAnimationSequence;
            // While _winSpaceActive is set, the window ends fully opaque whatever windowOpacity
            // says.
            double targetWindowOpacity = _winSpaceActive ? 1.0 : GetDouble("windowOpacity");
            // The full expanded height is the reference range for proportional timing, so a window
            // that is only partly open collapses in a share of the full time.
            double fullExpandedHeight = ComputeExpandedTargetHeight();

            if (SlideIconsWithWindow && folderContentPanel != null)
            {
                // The content panel is anchored to the titlebar's edge and its clipping is turned
                // off, so the icons travel with that edge instead of being cut off. The translate
                // offset is reset so that no earlier slide offset remains.
                folderContentPanel.VerticalAlignment = titlebarAtBottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
                folderContentPanel.ClipToBounds = false;
                if (_contentTranslate != null) _contentTranslate.Y = 0;
            }

            // There are three paths: a full animation, a content fade followed by a snap for
            // instant styles, or an immediate snap.
            if (animate && speed > 0 && !noneStyle)
            {
                // PROPORTIONAL TIMING: duration scales with distance traveled.
                var easing = GetEasingFunction(style, EasingMode.EaseIn);

                // The current height, the target and the range from fullExpandedHeight down to
                // finalHeight are passed in, so the duration follows how much of the full collapse
                // is actually left.
                TimeSpan duration = ComputeProportionalTime(Height, finalHeight, fullExpandedHeight, finalHeight, speed);
                // The collapsed titlebar layout is applied only after the height animation ends,
                // so the layout does not jump while the window is still shrinking.
                AnimateHeight(finalHeight, duration, easing, groupSeq, () =>
                {
                    if (groupSeq == _currentAnimationSequence)
                    {
                        if (outerGridLayout != null)
                        {
                            if (titlebarAtBottom) SetTitleBottomLayoutForCollapsed();
                            else SetTitleTopLayoutForCollapsed();
                        }
                        // When fade is on, the separate opacity animations below set the final
                        // opacities, so they are set here only when fade is off.
                        if (!useFade)
                        {
                            Opacity = targetWindowOpacity;
                            if (contentBorder != null) contentBorder.Opacity = 0;
                        }
                        currentAnimationState = AnimationState.Collapsed;
                        // The window is sent to the bottom only when the alwaysOnTop setting is
                        // off.
                        if (!GetBool("alwaysOnTop"))
                        {
                            PushWindowToBottom();
                        }
                        _reentryGateArmed = true;
                    }
                });
                
                // Opacity animation
                if (useFade)
                {
                    var currentOpacity = Opacity;
                    var opacityEasing = GetEasingFunction(style, EasingMode.EaseIn);
                    // Opacity uses 1.0 as its full range, so when the window already sits at the
                    // target opacity the distance is zero.
                    var opacityDuration = ComputeProportionalTime(currentOpacity, targetWindowOpacity, 1.0, targetWindowOpacity, speed);

                    // A duration of zero or less skips building an animation, and the value is
                    // assigned directly.
                    if (opacityDuration <= TimeSpan.Zero)
                    {
                        Opacity = targetWindowOpacity;
                    }
                    else
                    {
                        var opacityAnim = new DoubleAnimation
                        {
                            To = targetWindowOpacity,
                            Duration = opacityDuration,
                            EasingFunction = CloneEasing(opacityEasing),
                            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                        };
                        // The same frame-rate cap is applied to every animation in this file.
                        opacityAnim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                        // On completion the final value is stored as a local value and the
                        // animation is removed. A held animation would otherwise keep overriding
                        // every later direct assignment to Opacity.
                        opacityAnim.Completed += (s, e) =>
                        {
                            if (groupSeq == _currentAnimationSequence)
                            {
                                Opacity = targetWindowOpacity;
                                BeginAnimation(Window.OpacityProperty, null);
                            }
                        };
                        // SnapshotAndReplace starts from the current animated value and replaces
                        // any running opacity animation, such as a half-finished expand.
                        BeginAnimation(Window.OpacityProperty, opacityAnim, HandoffBehavior.SnapshotAndReplace);
                    }
                }
                
                // The accordion effect squeezes the content vertically toward ACCORDION_MIN_SCALE,
                // timed over the range from 1.0 to that minimum.
                if (_accordionScale != null)
                {
                    var accordionEasing = GetEasingFunction(style, EasingMode.EaseIn);
                    double fromScale = _accordionScale.ScaleY;
                    TimeSpan scaleDuration = ComputeProportionalTime(fromScale, ACCORDION_MIN_SCALE, 1.0, ACCORDION_MIN_SCALE, speed);
                    if (scaleDuration <= TimeSpan.Zero)
                    {
                        _accordionScale.ScaleY = ACCORDION_MIN_SCALE;
                    }
                    else
                    {
                        var scaleAnim = new DoubleAnimation
                        {
                            To = ACCORDION_MIN_SCALE,
                            Duration = scaleDuration,
                            EasingFunction = CloneEasing(accordionEasing),
                            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                        };
                        scaleAnim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                        scaleAnim.Completed += (s, e) =>
                        {
                            if (groupSeq == _currentAnimationSequence)
                            {
                                _accordionScale.ScaleY = ACCORDION_MIN_SCALE;
                                // Removing the animation after the local value is set keeps ScaleY
                                // at the minimum while letting later code assign it directly.
                                _accordionScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                            }
                        };
                        _accordionScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim, HandoffBehavior.SnapshotAndReplace);
                    }

                    // Horizontal squeezing is added only when icons slide with the window, so that
                    // they shrink in both directions.
                    if (SlideIconsWithWindow)
                    {
                        double fromScaleX = _accordionScale.ScaleX;
                        TimeSpan scaleXDuration = ComputeProportionalTime(fromScaleX, ACCORDION_MIN_SCALE, 1.0, ACCORDION_MIN_SCALE, speed);
                        if (scaleXDuration <= TimeSpan.Zero)
                        {
                            _accordionScale.ScaleX = ACCORDION_MIN_SCALE;
                        }
                        else
                        {
                            var scaleXAnim = new DoubleAnimation
                            {
                                To = ACCORDION_MIN_SCALE,
                                Duration = scaleXDuration,
                                EasingFunction = CloneEasing(accordionEasing),
                                FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                            };
                            scaleXAnim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                            scaleXAnim.Completed += (s, e) =>
                            {
                                if (groupSeq == _currentAnimationSequence)
                                {
                                    _accordionScale.ScaleX = ACCORDION_MIN_SCALE;
                                    _accordionScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                                }
                            };
                            _accordionScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim, HandoffBehavior.SnapshotAndReplace);
                        }
                    }
                }

                // Fade content border with separate timing (useFade)
                if (useFade && contentBorder != null)
                {
                    // The content fade starts from whatever opacity the border has now, so a
                    // border that is already half faded gets a shorter fade to zero.
                    double fromContentOpacity = contentBorder.Opacity;
                    var contentEasing = GetEasingFunction(style, EasingMode.EaseIn);
                    TimeSpan contentDuration = ComputeProportionalTime(fromContentOpacity, 0.0, 1.0, 0.0, speed);
                    if (contentDuration <= TimeSpan.Zero)
                    {
                        contentBorder.Opacity = 0;
                    }
                    else
                    {
                        var contentAnim = new DoubleAnimation
                        {
                            To = 0,
                            Duration = contentDuration,
                            EasingFunction = CloneEasing(contentEasing),
                            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                        };
                        contentAnim.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                        contentAnim.Completed += (s, e) =>
                        {
                            if (groupSeq == _currentAnimationSequence)
                            {
                                contentBorder.Opacity = 0;
                                // The held fade is released after the local value of 0 is set, so
                                // a later expand can assign the border's opacity directly.
                                contentBorder.BeginAnimation(UIElement.OpacityProperty, null);
                            }
                        };
                        contentBorder.BeginAnimation(UIElement.OpacityProperty, contentAnim, HandoffBehavior.SnapshotAndReplace);
                    }
                }
            }
            else if (animate && useFade && IsInstantStyle(style) && contentBorder != null)
            {
                // Instant style with fade on: fade out the content with the
                // style's curve, then snap the window to collapsed.
                var instantFadeOutEasing = GetEasingFunction(style, EasingMode.EaseIn);
                // Only the content fades here. The height does not change until the fade's
                // callback snaps it, so the window keeps its size while its icons fade out.
                BeginContentFade(0.0, speed, instantFadeOutEasing, groupSeq, () =>
                {
                    // A later collapse or expand has taken over, so this stale fade leaves the
                    // window as it is.
                    if (groupSeq != _currentAnimationSequence) return;
                    if (outerGridLayout != null)
                    {
                        if (titlebarAtBottom) SetTitleBottomLayoutForCollapsed();
                        else SetTitleTopLayoutForCollapsed();
                    }
                    // No height animation was started on this path, so a direct assignment is
                    // enough to collapse the window.
                    Height = finalHeight;
                    Opacity = targetWindowOpacity;
                    currentAnimationState = AnimationState.Collapsed;
                    if (!GetBool("alwaysOnTop"))
                    {
                        PushWindowToBottom();
                    }
                    _reentryGateArmed = true;
                });
            }
            else
            {
                // No animation — snap window directly to collapsed state
                if (outerGridLayout != null)
                {
                    if (titlebarAtBottom) SetTitleBottomLayoutForCollapsed();
                    else SetTitleTopLayoutForCollapsed();
                }
                Height = finalHeight;
                Opacity = targetWindowOpacity;
                // The content border is hidden at once, because no fade runs on this path.
                if (contentBorder != null) contentBorder.Opacity = 0;
                currentAnimationState = AnimationState.Collapsed;
                if (!GetBool("alwaysOnTop"))
                {
                    PushWindowToBottom();
                }
                _reentryGateArmed = true;
            }
        }
        
        // Collapse window WITHOUT accordion
        private void CollapseWindowWithoutAccordion(bool animate = true)
        {
            // As in the accordion variant, cell animations are reset and the uncropped policy is
            // applied even when the window is already collapsed.
            ResetAllCellAnimations();
            // Apply uncropped policy now so that when the window expands again,
            // the icon images appear at their true size immediately.
            ApplyUncroppedImagePolicy();
            var finalHeight = CollapsedHeight;

            // Nothing to do when already collapsed; otherwise arm the reentry gate.
            if (currentAnimationState == AnimationState.Collapsed)
            {
                return;
            }
            _reentryGateArmed = true;

            // Get animation configuration (animate parameter controls whether to animate)
            string style;
            double speed;
            bool useFade;
            bool useAccordion;
            GetAnimationConfig(out style, out useAccordion, out useFade);
            speed = GetDouble("rollupSpeed");
            bool noneStyle = string.Equals(style, "None", StringComparison.OrdinalIgnoreCase);

            currentAnimationState = AnimationState.Collapsing;
            int groupSeq = ++_currentAnimationSequence;
            double targetWindowOpacity = _winSpaceActive ? 1.0 : GetDouble("windowOpacity");
            double fullExpandedHeight = ComputeExpandedTargetHeight();

            // Unlike the accordion variant, the content panel is always anchored to the bottom
            // here, whatever side the titlebar is on.
            if (SlideIconsWithWindow && folderContentPanel != null)
            {
                folderContentPanel.VerticalAlignment = VerticalAlignment.Bottom;
                folderContentPanel.ClipToBounds = false;
                if (_contentTranslate != null) _contentTranslate.Y = 0;
            }

            // The timing and branches match the accordion variant, but no scale transform is
            // animated, so only height and opacities change.
            if (animate && speed > 0 && !noneStyle)
            {
                // PROPORTIONAL TIMING: duration scales with distance traveled.
                var easing = GetEasingFunction(style, EasingMode.EaseIn);
                // The duration comes from the remaining height within the full
                // expanded-to-collapsed range.
                TimeSpan duration = ComputeProportionalTime(Height, finalHeight, fullExpandedHeight, finalHeight, speed);

                AnimateHeight(finalHeight, duration, easing, groupSeq, () =>
                {
                    if (groupSeq == _currentAnimationSequence)
                    {
                        if (outerGridLayout != null)
                        {
                            if (titlebarAtBottom) SetTitleBottomLayoutForCollapsed();
                            else SetTitleTopLayoutForCollapsed();
                        }
                        // When fade is on, the fades below set the opacities, so this callback
                        // changes them only when fade is off.
                        if (!useFade)
                        {
                            Opacity = targetWindowOpacity;
                            if (contentBorder != null) contentBorder.Opacity = 0;
                        }
                        currentAnimationState = AnimationState.Collapsed;
                        if (!GetBool("alwaysOnTop"))
                        {
                            PushWindowToBottom();
                        }
                        _reentryGateArmed = true;
                    }
                });
                
                if (useFade)
                {
                    var currentOpacity = Opacity;
                    var opacityEasing = GetEasingFunction(style, EasingMode.EaseIn);
                    TimeSpan opacityDuration = ComputeProportionalTime(currentOpacity, targetWindowOpacity, 1.0, targetWindowOpacity, speed);

                    if (opacityDuration <= TimeSpan.Zero)
                    {
                        Opacity = targetWindowOpacity;
                    }
                    else
                    {
                        var opacityAnimation = new DoubleAnimation
                        {
                            To = targetWindowOpacity,
                            Duration = opacityDuration,
                            EasingFunction = CloneEasing(opacityEasing),
                            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                        };
                        opacityAnimation.SetValue(Timeline.DesiredFrameRateProperty, ANIMATION_FRAME_RATE);
                        opacityAnimation.Completed += (s, e) =>
                        {
                            if (groupSeq == _currentAnimationSequence)
                            {
                                Opacity = targetWindowOpacity;
                                BeginAnimation(Window.OpacityProperty, null);
                            }
                        };
                        // SnapshotAndReplace hands over from any running opacity animation without
                        // a jump.
                        BeginAnimation(Window.OpacityProperty, opacityAnimation, HandoffBehavior.SnapshotAndReplace);
                    }
                }
                
                // Fade out the icon panel using the style's fade curve.
                if (useFade && contentBorder != null)
                {
                    var contentEasing = GetEasingFunction(style, EasingMode.EaseIn);
                    // The content fade runs with no completion callback, because the height
                    // animation's callback already applies the collapsed layout and state.
                    BeginContentFade(0.0, speed, contentEasing, groupSeq);
                }
            }
            else if (animate && useFade && IsInstantStyle(style) && contentBorder != null)
            {
                // Instant style with fade on: fade out the content with the
                // style's curve, then snap the window.
                var instantFadeOutEasing = GetEasingFunction(style, EasingMode.EaseIn);
                // The window stays at its current height while the content fades, and this
                // callback then snaps it collapsed.
                BeginContentFade(0.0, speed, instantFadeOutEasing, groupSeq, () =>
                {
                    // A newer sequence number means another collapse or expand has taken over, so
                    // nothing is changed.
                    if (groupSeq != _currentAnimationSequence) return;
                    if (outerGridLayout != null)
                    {
                        if (titlebarAtBottom) SetTitleBottomLayoutForCollapsed();
                        else SetTitleTopLayoutForCollapsed();
                    }
                    Height = finalHeight;
                    Opacity = targetWindowOpacity;
                    currentAnimationState = AnimationState.Collapsed;
                    if (!GetBool("alwaysOnTop"))
                    {
                        PushWindowToBottom();
                    }
                    _reentryGateArmed = true;
                });
            }
            else
            {
                // No animation — snap window directly to collapsed state
                if (outerGridLayout != null)
                {
                    if (titlebarAtBottom) SetTitleBottomLayoutForCollapsed();
                    else SetTitleTopLayoutForCollapsed();
                }
                // No animation is involved on this path, so height, opacity and state are set
                // directly.
                Height = finalHeight;
                Opacity = targetWindowOpacity;
                if (contentBorder != null) contentBorder.Opacity = 0;
                currentAnimationState = AnimationState.Collapsed;
                if (!GetBool("alwaysOnTop"))
                {
                    PushWindowToBottom();
                }
                _reentryGateArmed = true;
            }
        }
        
        /// <summary>
        /// Any nonzero fruitMode value counts as enabled.
        /// </summary>
        private bool FruitModeEnabled => fruitMode != 0;
        
        
        // Margins around separators (left, right, top, bottom - default 0,0,0,0)
        
        private void LoadSeparatorMarginsFromConfig()
        {
            try
            {
                // The setting is read as left, right, top and bottom in that order. An empty or
                // whitespace value gives zero on every side.
                var marginStr = GetString("separatorMargins");
                if (string.IsNullOrWhiteSpace(marginStr))
                {
                    SeparatorMarginLeft = SeparatorMarginRight = SeparatorMarginTop = SeparatorMarginBottom = 0;
                    return;
                }
                
                // Empty entries are removed, so positions shift. For "4,,x" the parts are "4" and
                // "x": left becomes 4, right fails to parse and becomes 0, and top and bottom are
                // missing and become 0. For ",5" left becomes 5.
                var parts = marginStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                double[] margins = new double[4] { 0, 0, 0, 0 };
                
                for (int i = 0; i < 4; i++)
                {
                    double val = 0;
                    // Parsing uses the invariant culture, so a decimal point is always ".".
                    // Entries after the fourth are ignored.
                    if (i < parts.Length && double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                    {
                        // Negative separator margins are clamped to 0, so "-3" gives 0.
                        margins[i] = Math.Max(0, val);
                    }
                    else
                    {
                        margins[i] = 0;
                    }
                }
                
                SeparatorMarginLeft = margins[0];
                SeparatorMarginRight = margins[1];
                SeparatorMarginTop = margins[2];
                SeparatorMarginBottom = margins[3];
            }
            catch
            {
                // Any exception resets all four separator margins to zero.
                SeparatorMarginLeft = SeparatorMarginRight = SeparatorMarginTop = SeparatorMarginBottom = 0;
            }
        }
        
        // Positive "windowOvershoot" values give the overshoot area height,
        // negative values give an extra height instead.
        private int OvershootAreaHeightCfg => Math.Max(0, GetInt("windowOvershoot"));
        /// <summary>
        /// Both properties come from one windowOvershoot setting, split by sign. A value of 12
        /// gives an area height of 12 and an extra height of 0, -8 gives 0 and 8, and 0 gives 0 for
        /// both.
        /// </summary>
        private int OvershootExtraHeightCfg => Math.Max(0, -GetInt("windowOvershoot"));
        
        private void LoadCellMarginsFromConfig()
        {
            try
            {
                // Cell margins default to 1 on every side when the setting is empty or whitespace.
                var marginStr = GetString("cellMargins");
                if (string.IsNullOrWhiteSpace(marginStr))
                {
                    CellMarginLeft = CellMarginTop = CellMarginRight = CellMarginBottom = 1;
                    return;
                }
                
                var parts = marginStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // A missing or unparseable entry becomes 1, even though a failed TryParse leaves
                // val at 0. For example, "2,-1" gives left 2, right -1, top 1 and bottom 1.
                double[] margins = new double[4] { 1, 1, 1, 1 };
                
                for (int i = 0; i < 4; i++)
                {
                    double val = 1;
                    if (i < parts.Length && double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                    {
                        // Allow negatives for cell margins
                        margins[i] = val;
                    }
                    else
                    {
                        margins[i] = 1;
                    }
                }
                
                // The order is left, right, top, bottom, the same as for separator margins.
                CellMarginLeft = margins[0];
                CellMarginRight = margins[1];
                CellMarginTop = margins[2];
                CellMarginBottom = margins[3];
            }
            catch
            {
                // Any exception falls back to margins of 1 on every side.
                CellMarginLeft = CellMarginTop = CellMarginRight = CellMarginBottom = 1;
            }
        }
        
        private void PostRebuildLayoutNudge()
        {
            try
            {
                // The window stays expanded when it is locked, already expanded, held open by the
                // WinSpace always-rollout option, or when the pointer is over the titlebar.
                bool shouldStayExpanded = windowLocked 
                    || currentAnimationState == AnimationState.Expanded 
                    || (_winSpaceActive && WinSpaceOptionAlwaysRollout) 
                    || (borderTitle != null && borderTitle.IsMouseOver);
                
                if (shouldStayExpanded)
                {
                    // The expanded size is reapplied after a rebuild, since the rebuilt content
                    // may need a different height.
                    ExpandWindowNow(true, true);
                }
                else
                {
                    // Any held height animation is cleared first. Otherwise its value would
                    // override the direct assignment to CollapsedHeight on the next line.
                    BeginAnimation(Window.HeightProperty, null);
                    Height = CollapsedHeight;
                }
                // The cell reset is queued at Loaded priority, so it runs after the rebuilt
                // content has gone through layout. Any error from it is swallowed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        ResetAllCellAnimations();
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // Failures are logged with their message only, and the window is left as it is.
                LogMessage("PostRebuildLayoutNudge error: " + ex.Message);
            }
        }
    }
}
