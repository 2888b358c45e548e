/*
 * Animates a dock cell when the pointer enters or leaves it, and restores the cell afterwards.
 * ApplyHover scales the ScaleTransform stored in the cell's tag dictionary, then starts or stops
 * optional flip, spin, bob, tilt, lift and glow effects chosen by the bits in
 * CellAnimationConfig.Active. The tag dictionary is the shared per-cell state. It holds entries
 * put there by the caller (ScaleTransform, Overlay, __liftHost) and values cached here (effect
 * transforms, glow, hit pad, content target, one-shot flags, hover sequence, saved Z index).
 * HoverState records on the element itself whether the cell is hovered. Lift and RestoreZ raise
 * and then restore Panel.ZIndex around a hover, and Reset stops everything and returns the cell to
 * rest.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;

namespace IconDockWpf
{
    /// <summary>
    /// Whether a cell is in its hover (entered) state, kept on the cell itself.
    /// </summary>
    internal static class HoverState
    {
        /// <summary>
        /// Attached bool that defaults to false. It is stored on the element rather than in the
        /// tag. ApplyHover sets it true on every enter and false on an accepted leave, and Reset
        /// clears it.
        /// </summary>
        public static readonly DependencyProperty HoverActiveProperty =
            DependencyProperty.RegisterAttached("HoverActive", typeof(bool), typeof(HoverState), new PropertyMetadata(false));

        /// <summary>
        /// The unboxing cast cannot fail for this property, because its registered type is bool and
        /// it has a bool default.
        /// </summary>
        public static bool GetHoverActive(DependencyObject element) => (bool)element.GetValue(HoverActiveProperty);

        public static void SetHoverActive(DependencyObject element, bool value) => element.SetValue(HoverActiveProperty, value);
    }

    /// <summary>
    /// Keeps no per-cell state in fields. Everything a cell needs between calls lives in its tag
    /// dictionary, so one instance can serve many cells. The only shared field is the static hover
    /// sequence counter.
    /// </summary>
    internal sealed class MagnifyCellAnimationStyle : ICellAnimationStyle
    {
        public string Name => "Magnify";

        // -------------------------------
        // Debug instrumentation
        // -------------------------------
        private static long _hoverSeqCounter = 0;
        /// <summary>
        /// While this is false, DBG_Start and DBG_Leave return at once. No timestamp, pointer
        /// lookup or string building happens on the hover path.
        /// </summary>
        private static readonly bool EnableDebugLogging = false;   // ← silenced by default


        /// <summary>
        /// One call per pointer enter or leave. sizeIncreasePercentage is used as a fraction added
        /// to 1, so 0.25 gives a hover scale of 1.25. The steps run in a fixed order: hit pad,
        /// required scale transform, hover-state update, origin centering, effect layers, host
        /// scale, continuous effects, glow, then overlay. A later step can rely on the transforms
        /// an earlier step created.
        /// </summary>
        public void ApplyHover(
            FrameworkElement element,
            IDictionary<string, object> tag,
            bool entering,
            bool isGridMode,
            double sizeIncreasePercentage)
        {
            // Fast bail if required binder state is missing
            if (element == null || tag == null)
                return;

            // Required binder state
            EnsureTopHitPad(element, tag);  // dedicated top-level hit surface

            // Without the caller's ScaleTransform the method stops here. The hit pad above has
            // already been ensured, so the pad can exist even when no animation runs.
            if (!tag.TryGetValue("ScaleTransform", out var stObj) || !(stObj is ScaleTransform hostScale))
                return;

            // --- HoverState sync + Leave veto ---
            bool wasHover = HoverState.GetHoverActive(element);

            // Leave path. The leave is first checked against the element's own pointer state
            // before anything is undone.
            if (!entering)
            {
                // The bool result is not read here. The pointer point and the resolved host only
                // feed the leave log line.
                PointerInsideHost(element, tag, out var pRelLeave, out var hostLeave);

                // If WPF still reports the pointer over the element, the leave is ignored.
                // HoverState stays true, one-shot flags stay set, and no animation is reversed.
                if (SafeIsMouseOver(element))
                {
                    DBG_Leave(element, "LeaveSuppressed:StillOverElement", hostLeave, pRelLeave);
                    return;
                }

                // An accepted leave clears the hover flag and the one-shot gates, so the next
                // enter can fire one-shot flips and spins again.
                HoverState.SetHoverActive(element, false);
                ClearOneShotFlags(tag);

                DBG_Leave(element, "LeaveAccepted:NotOverElement", hostLeave, pRelLeave);
            }

            else
            {
                // Enter path. The hover flag is set before any animation starts.
                HoverState.SetHoverActive(element, true);

                // Each enter gets a new number from the process-wide counter. Interlocked keeps
                // the numbers unique even if calls come from several threads. The value is stored
                // in the tag as a long and read back by ReadHoverSeq only for the debug log.
                long seq = Interlocked.Increment(ref _hoverSeqCounter);
                tag["__hoverSeq"] = seq;
            }
            // --- end HoverState sync ---

            var bits = CellAnimationConfig.Active;

            // Host is the actual element under pointer (Border/Grid). We own WPF transforms on this host.
            var host = FindTransformOwner(element, hostScale) ?? element;

            // Content target (child that SHOULD receive Effect + overlay liveliness).
            var contentTarget = GetContentTarget(element, tag) ?? host;
            // A RenderTransformOrigin of exactly (0,0), which is the WPF default, is treated as
            // unset and moved to the center. Scale, flip and spin then pivot on the middle of the
            // content instead of its top-left corner. An origin set to (0,0) on purpose is
            // replaced as well.
            if (CellAnimationConfig.General.AutoCenterRenderTransformOriginIfUnset)
            {
                if (contentTarget.RenderTransformOrigin.X == 0.0 && contentTarget.RenderTransformOrigin.Y == 0.0)
                    contentTarget.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            // Same centering for the host. When host and content target are the same element, this
            // check sees 0.5 already and changes nothing.
            if (CellAnimationConfig.General.AutoCenterRenderTransformOriginIfUnset)
            {
                if (host.RenderTransformOrigin.X == 0.0 && host.RenderTransformOrigin.Y == 0.0)
                    host.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            // The flip, skew, spin, lift and bob layers go on the content target, not the host.
            // Their transforms come from the tag cache when it belongs to this target, otherwise
            // they are created.
            EnsureEffectLayers(
                contentTarget,
                tag,
                out ScaleTransform flipScale,
                out RotateTransform rotateZ,
                out TranslateTransform liftTrans,
                out TranslateTransform bobTrans,
                out SkewTransform tiltSkew);

            // Each flag tests one bit of the active set. The bits combine freely, so several
            // effects can run in the same hover.
            bool originalMagnifyEnabled = (bits & CellAnimationBits.ORIGINAL_MAGNIFY) != 0;
            bool popBounceEnabled = (bits & CellAnimationBits.POP_BOUNCE) != 0;
            bool jellyWobbleEnabled = (bits & CellAnimationBits.JELLY_WOBBLE) != 0;
            bool glowPulseEnabled = (bits & CellAnimationBits.GLOW_PULSE) != 0;

            bool flipY360Enabled = (bits & CellAnimationBits.FLIP_Y_360) != 0;
            bool flipX360Enabled = (bits & CellAnimationBits.FLIP_X_360) != 0;
            bool spinZEnabled = (bits & CellAnimationBits.SPIN_Z) != 0;
            bool bobEnabled = (bits & CellAnimationBits.BOB) != 0;
            bool tiltWobbleEnabled = (bits & CellAnimationBits.TILT_WOBBLE) != 0;
            bool liftTranslateEnabled = (bits & CellAnimationBits.LIFT_TRANSLATE) != 0;

            // ---------------------------
            // ORIGINAL MAGNIFY (host)
            // ---------------------------
            // For jelly wobble, stop/neutralize the HOST ScaleTransform immediately on leave so it cannot hold the wobble's end state.
            if (!entering && jellyWobbleEnabled)
            {
                // The shown values are read before the animations are cleared. Clearing makes
                // ScaleX and ScaleY fall back to their base values, so reading them afterwards
                // would lose the wobble's current size.
                double shownScaleX = hostScale.ScaleX, shownScaleY = hostScale.ScaleY;
                // Passing null removes every clock on the property, including the repeating wobble
                // and any magnify animation under it.
                hostScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                hostScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                if (!originalMagnifyEnabled)
                {
                    // This only snaps to 1.0 when magnify is off. With magnify on, the shown
                    // scale is kept, and the leave BeginScale below animates back to 1.0 from it.
                    hostScale.ScaleX = 1.0;
                    hostScale.ScaleY = 1.0;
                }
                else
                {
                    // The snapshot is written as the local value. The leave BeginScale below then
                    // animates from the size that was on screen instead of jumping to the old base
                    // value.
                    hostScale.ScaleX = shownScaleX;
                    hostScale.ScaleY = shownScaleY;
                }
            }

            // Negative increases are clamped to zero, so the enter target is never below 1.0. For
            // example, -0.1 gives a target of 1.0, and 0.25 gives 1.25.
            double increase = sizeIncreasePercentage;
            if (increase < 0) increase = 0;

            // On leave the target is always 1.0, whatever the increase.
            double target = entering ? (1.0 + increase) : 1.0;

            // Enter always replaces running scale animations, starting from the value currently
            // shown. Leave composes only when ComposeOnLeave is set; the new animation is then
            // added to the existing clocks instead of replacing them.
            HandoffBehavior handoff =
                entering ? HandoffBehavior.SnapshotAndReplace :
                    (CellAnimationConfig.OriginalMagnify.ComposeOnLeave ? HandoffBehavior.Compose : HandoffBehavior.SnapshotAndReplace);

            // With jelly wobble on, leave always replaces. The wobble repeats forever, and
            // composing onto it would keep its clocks running under the return-to-1 animation.
            if (!entering && jellyWobbleEnabled)
                handoff = HandoffBehavior.SnapshotAndReplace;

            // Magnify on: enter grows to the target and leave shrinks back to 1.0 with the
            // configured timings.
            if (originalMagnifyEnabled)
            {
                // Pop bounce applies only on enter. Leave always uses the plain eased BeginScale.
                if (entering && popBounceEnabled)
                {
                    BeginPopBounce(hostScale, target, handoff);
                }
                else
                {
                    // Enter and leave have separate durations in milliseconds and separate
                    // acceleration settings, chosen inside BeginScale by the same entering flag.
                    TimeSpan dur = TimeSpan.FromMilliseconds(entering ? CellAnimationConfig.OriginalMagnify.EnterMs : CellAnimationConfig.OriginalMagnify.LeaveMs);
                    BeginScale(hostScale, target, dur, entering, handoff);
                }
            }
            else
            {
                // Magnify off: enter leaves the host scale alone, but leave still animates it back
                // to 1.0. Any scale left by another effect, such as the wobble, is undone.
                if (!entering)
                {
                    TimeSpan dur = TimeSpan.FromMilliseconds(CellAnimationConfig.OriginalMagnify.LeaveMs);
                    BeginScale(hostScale, 1.0, dur, false, handoff);
                }
            }

            // JELLY_WOBBLE is continuous and composes onto the host scale.
            if (jellyWobbleEnabled && entering)
            {
                // Started after the magnify or pop animation and composed onto it. Its base size
                // is the same target, so the wobble centers on the hovered size.
                BeginWobble(hostScale, target, increase);
            }

            // ---------------------------
            // CONTINUOUS ANIMS (host / content)
            // ---------------------------
            long hoverSeq = ReadHoverSeq(tag);

            // One-shot gates are NOT semantic gates:
            // - If a continuous mode is enabled, we must be able to restart it later.
            // - One-shot only prevents multiple triggers within a single hover-sequence.
            bool fyContinuous = CellAnimationConfig.FlipY360.Continuous;
            // Continuous modes are read once per call. When false, the effect is a one-shot gated
            // by a flag in the tag.
            bool fxContinuous = CellAnimationConfig.FlipX360.Continuous;
            bool spZContinuous = CellAnimationConfig.SpinZ.Continuous;


            // Flip handling on enter. On leave, only the stop-and-reset branch below runs.
            if (entering)
            {
                // FLIP_Y_360
                if (flipY360Enabled)
                {
                    // Fires when the mode is continuous or the one-shot flag is not yet set.
                    // Example: in one-shot mode, the first enter runs the flip and sets the flag.
                    // An enter after a vetoed leave finds the flag still set and skips the flip,
                    // until an accepted leave or Reset clears it.
                    bool shotBefore = WasShot(tag, "__flipY_shot");
                    if (fyContinuous || !shotBefore)
                    {
                        string reason = fyContinuous ? "FlipY-Continuous" : "FlipY-OneShot-FirstEnter";
                        // Animates ScaleX of the shared flip layer. The X flip below uses ScaleY
                        // of the same layer, so both can run together.
                        BeginFlipY(flipScale);

                        if (!fyContinuous)
                            MarkShot(tag, "__flipY_shot");

                        // Writes a log line only when EnableDebugLogging is on.
                        DBG_Start("FLIP_Y_360", element, tag, entering, wasHover, isOverNow: true, continuous: fyContinuous,
                            shotBefore: shotBefore, hoverSeq: hoverSeq, reason: reason);
                    }
                }

                // FLIP_X_360
                if (flipX360Enabled)
                {
                    // Same gate as the Y flip, with its own flag, so the two one-shots are tracked
                    // separately.
                    bool shotBefore = WasShot(tag, "__flipX_shot");
                    if (fxContinuous || !shotBefore)
                    {
                        string reason = fxContinuous ? "FlipX-Continuous" : "FlipX-OneShot-FirstEnter";
                        // Animates ScaleY of the flip layer.
                        BeginFlipX(flipScale);

                        if (!fxContinuous)
                            MarkShot(tag, "__flipX_shot");

                        DBG_Start("FLIP_X_360", element, tag, entering, wasHover, isOverNow: true, continuous: fxContinuous,
                            shotBefore: shotBefore, hoverSeq: hoverSeq, reason: reason);
                    }
                }

                // When neither flip effect is enabled, ensure any prior flip state is reset.
                if (!flipY360Enabled && !flipX360Enabled)
                    ResetFlip(flipScale);
            }
            else
            {
                // Leave: If continuous, we must stop repeats to prevent lingering / roaming spin.
                if (fyContinuous)
                {
                    // This stop depends only on the Continuous setting, not on whether the flip
                    // bit is enabled. A one-shot flip is left to finish, and its Completed handler
                    // resets it.
                    flipScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    flipScale.ScaleX = 1.0;
                }

                // The X-axis flip lives on ScaleY, so that is the property cleared here.
                if (fxContinuous)
                {
                    flipScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    flipScale.ScaleY = 1.0;
                }
            }

            // SPIN_Z
            if (entering && spinZEnabled)
            {
                // Uses the same one-shot gate as the flips, with its own flag.
                bool shotBefore = WasShot(tag, "__spinZ_shot");
                if (spZContinuous || !shotBefore)
                {
                    string reason = spZContinuous ? "SpinZ-Continuous" : "SpinZ-OneShot-FirstEnter";
                    // Spins the rotate layer of the content target.
                    BeginSpinZ(rotateZ);

                    if (!spZContinuous)
                        MarkShot(tag, "__spinZ_shot");

                    // Logs the start of the spin when debug logging is on.
                    DBG_Start("SPIN_Z", element, tag, entering, wasHover, isOverNow: true, continuous: spZContinuous,
                        shotBefore: shotBefore, hoverSeq: hoverSeq, reason: reason);
                }
            }
            else if (!entering && spZContinuous)
            {
                // MUST clear repeats + reset angle. Otherwise it can keep running (and "roam") after mouse leaves.
                ResetSpinZ(rotateZ);
            }

            // The else branch runs on every call that does not start bob, on leave or when bob is
            // disabled. A bob left running from an earlier setting is stopped.
            if (entering && bobEnabled)
                BeginBob(bobTrans);
            else if (!entering || !bobEnabled)
                ResetBob(bobTrans);

            // Same rule as bob. Every call that does not start tilt resets both skew angles to 0.
            if (entering && tiltWobbleEnabled)
                BeginTilt(tiltSkew);
            else if (!entering || !tiltWobbleEnabled)
                ResetTilt(tiltSkew);

            // When enabled, lift animates in both directions. When disabled, leave snaps it to 0
            // and enter does nothing.
            if (liftTranslateEnabled)
                ApplyLiftTranslate(liftTrans, entering);
            else if (!entering)
                ResetLiftTranslate(liftTrans);

            // ---------------------------
            // GLOW_PULSE (content Effect)
            // ---------------------------
            if (glowPulseEnabled)
                ApplyGlow(contentTarget, tag, entering);
            else if (!entering)
                RemoveGlow(contentTarget, tag);

            // ---------------------------
            // Optional overlay liveliness
            // ---------------------------
            if (CellAnimationConfig.General.ToggleOverlayVisibility)
            {
                // Overlay is an optional caller-supplied entry. A missing key or a value that is
                // not a UIElement leaves it untouched.
                UIElement overlay = null;
                if (tag.TryGetValue("Overlay", out var ovObj))
                    overlay = ovObj as UIElement;

                if (overlay != null)
                {
                    // Shown while hovered and collapsed on an accepted leave.
                    overlay.Visibility = entering ? Visibility.Visible : Visibility.Collapsed;
                    // The overlay is made transparent to hit testing, so it cannot take pointer
                    // hits meant for the cell underneath.
                    overlay.IsHitTestVisible = false;
                }
            }
        }


        /// <summary>
        /// Raises the lift host above its siblings. The original ZIndex is saved only while
        /// __origZ_saved is not true, so repeated Lift calls keep the first value. Example: a cell
        /// at Z 3 with HoverLiftZ 1000 saves 3. A second Lift keeps 3 instead of saving 1000.
        /// </summary>
        public void Lift(FrameworkElement element, IDictionary<string, object> tag)
        {
            // A null tag is allowed here. The Z index is still raised, but nothing is saved for
            // RestoreZ to return to.
            if (element == null) return;

            // Prefer direct child of Panel (Z is Panel.ZIndex)
            FrameworkElement liftTarget = ResolveLiftHost(element, tag);

            // Store original Panel.ZIndex once per hover sequence (if binder didn't already store it)
            if (tag != null && !(tag.TryGetValue("__origZ_saved", out var savedObj) && savedObj is bool saved && saved))
            {
                // Read from the lift host, the same element RestoreZ writes back to.
                int origZ = Panel.GetZIndex(liftTarget);
                tag["__origZ"] = origZ;
                tag["__origZ_saved"] = true;
            }

            // Applied on every call, whether or not a value was saved this time.
            Panel.SetZIndex(liftTarget, CellAnimationConfig.OriginalMagnify.HoverLiftZ);
        }

        /// <summary>
        /// Stops every hover animation of a cell and puts it back at rest: scale 1, overlay
        /// hidden, effect layers and glow at zero, its earlier Z order, and no hover or one-shot
        /// flags.
        /// </summary>
        public void Reset(FrameworkElement element, IDictionary<string, object> tag)
        {
            // Unlike Lift, Reset needs the tag, because every layer it resets is found there.
            if (element == null || tag == null) return;

            // Animations are cleared before assigning, because a running animation would hide the
            // local value.
            if (tag.TryGetValue("ScaleTransform", out var stObj) && stObj is ScaleTransform st)
            {
                st.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                st.ScaleX = 1.0;
                st.ScaleY = 1.0;
            }
            // Each reset helper accepts null. A cell that was never hovered has no cached layers
            // and passes null here.
            ResetFlip(tag.TryGetValue("__flipScale", out var fs) ? fs as ScaleTransform : null);
            ResetSpinZ(tag.TryGetValue("__rotZ", out var rz) ? rz as RotateTransform : null);
            ResetBob(tag.TryGetValue("__bobTrans", out var bt) ? bt as TranslateTransform : null);
            ResetTilt(tag.TryGetValue("__tiltSkew", out var sk) ? sk as SkewTransform : null);
            ResetLiftTranslate(tag.TryGetValue("__liftTrans", out var lt) ? lt as TranslateTransform : null);
            // The glow is taken off the cached content target when there is one, otherwise off the
            // element itself.
            RemoveGlow(tag.TryGetValue("__contentTarget", out var ct) && ct is FrameworkElement contentTarget ? contentTarget : element, tag);
            if (tag.TryGetValue("Overlay", out var ov) && ov is UIElement overlay)
                overlay.Visibility = Visibility.Collapsed;
            ClearOneShotFlags(tag);
            // The Z index is touched only if Lift saved a value. A cell that was never lifted
            // keeps its current ZIndex.
            if (tag.ContainsKey("__origZ_saved"))
                RestoreZ(element, tag);
            // Cleared last, after all visuals are back at rest.
            HoverState.SetHoverActive(element, false);
        }

        /// <summary>
        /// Writes the saved ZIndex back to the lift host, or 0 when nothing valid was saved.
        /// Removing __origZ_saved lets the next Lift save a fresh value. The __origZ entry itself
        /// stays in the tag.
        /// </summary>
        public void RestoreZ(FrameworkElement element, IDictionary<string, object> tag)
        {
            if (element == null) return;

            FrameworkElement liftTarget = ResolveLiftHost(element, tag);

            // Fallback when the tag is null or holds no int under __origZ: the lift host ends at
            // ZIndex 0.
            int restore = 0;
            if (tag != null)
            {
                if (tag.TryGetValue("__origZ", out var zObj) && zObj is int zInt)
                    restore = zInt;

                if (tag.ContainsKey("__origZ_saved"))
                    tag.Remove("__origZ_saved");
            }

            Panel.SetZIndex(liftTarget, restore);
        }

        /// <summary>
        /// Uses the caller's __liftHost entry when it is a FrameworkElement. Otherwise it uses the
        /// ancestor whose parent is a Panel, because Panel.ZIndex only orders a panel's direct
        /// children.
        /// </summary>
        private static FrameworkElement ResolveLiftHost(FrameworkElement element, IDictionary<string, object> tag)
        {
            // If a binder stores an explicit lift host, prefer it.
            if (tag != null && tag.TryGetValue("__liftHost", out var hostObj))
            {
                // Values under __liftHost that are not FrameworkElements are ignored, and the
                // search falls back to the visual tree.
                if (hostObj is FrameworkElement fe)
                    return fe;
            }

            // Default: the ancestor that is a direct child of a Panel is the lift host.
            return FindDirectChildOfPanel(element) ?? element;
        }

        /// <summary>
        /// Walks up the visual tree and returns the first element whose visual parent is a Panel.
        /// Example: an Image inside a Border inside a StackPanel yields the Border. If no Panel is
        /// found, the original element comes back, so this never returns null.
        /// </summary>
        private static FrameworkElement FindDirectChildOfPanel(FrameworkElement element)
        {
            FrameworkElement cur = element;
            while (cur != null)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(cur);
                if (parent is Panel)
                    return cur;

                // A parent that is not a FrameworkElement ends the walk, and the method falls back
                // to the original element.
                cur = parent as FrameworkElement;
            }
            return element;
        }


        /// <summary>
        /// Puts a transparent, full-size Border with the highest ZIndex over the cell's lift host,
        /// and caches it in the tag as __hitPad. A Panel host gets the pad appended. A Border or
        /// ContentControl host has its content moved into a new Grid that also holds the pad. Any
        /// other host only gets a transparent background. The first three cases also record
        /// __contentTarget when it is not yet set.
        /// </summary>
        private static FrameworkElement EnsureTopHitPad(
     FrameworkElement element,
     IDictionary<string, object> tag)
        {
            // A cached pad is reused only while it is loaded. Otherwise a new pad is built below
            // on the current lift host.
            if (tag != null && tag.TryGetValue("__hitPad", out var padObj)
                && padObj is FrameworkElement existing && existing.IsLoaded)
            {
                // The top ZIndex and hit-test setting are reapplied on every call, in case
                // something changed them since the pad was made.
                Panel.SetZIndex(existing, int.MaxValue);
                existing.IsHitTestVisible = false;
                return existing;
            }

            // Candidate: direct child of the real panel (same as Lift host)
            FrameworkElement liftCandidate = FindDirectChildOfPanel(element) ?? element;

            // If that candidate is a Panel, we can safely append a pad at the end
            if (liftCandidate is Panel panel)
            {
                // A Transparent background rather than null makes the Border paint over its whole
                // area. Stretch alignment sizes it to the panel's layout slot.
                Border pad = new Border
                {
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(pad, int.MaxValue);

                // Appended as the last child. With ZIndex int.MaxValue it draws above every
                // sibling.
                panel.Children.Add(pad);

                if (tag != null)
                    tag["__hitPad"] = pad;
                // The panel's first child becomes the content target unless one is already
                // recorded. The pad is excluded, so a panel that was empty before gets no content
                // target.
                if (tag != null && !tag.ContainsKey("__contentTarget") && panel.Children.Count >= 1)
                {
                    if (panel.Children[0] is FrameworkElement fe0 && !ReferenceEquals(fe0, pad))
                        tag["__contentTarget"] = fe0;
                }

                return pad;
            }

            // Fallback: if candidate isn’t a panel, wrap it safely
            if (liftCandidate is Border b)
            {
                // The Border's single child is detached first, because a UIElement can have only
                // one parent and adding it to the Grid would otherwise fail.
                UIElement originalChild = b.Child;

                Grid grid = new Grid();
                if (originalChild != null)
                {
                    // Clearing Child releases the element so the Grid can take it.
                    b.Child = null;
                    grid.Children.Add(originalChild);
                    if (tag != null && !tag.ContainsKey("__contentTarget"))
                        tag["__contentTarget"] = originalChild as FrameworkElement;
                }

                Border pad = new Border
                {
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(pad, int.MaxValue);

                grid.Children.Add(pad);
                // The Grid holds the original child and the pad in the same cell, so the pad
                // covers the content.
                b.Child = grid;

                if (tag != null)
                    tag["__hitPad"] = pad;

                return pad;
            }

            if (liftCandidate is ContentControl cc)
            {
                // UIElement content is moved as is. Other non-null content, such as text or a data
                // object, is handled in the branch below.
                UIElement originalContent = cc.Content as UIElement;
                if (originalContent == null && cc.Content != null)
                {
                    // Text or a data object is kept: a presenter shows it with the control's template.
                    originalContent = new ContentPresenter { Content = cc.Content, ContentTemplate = cc.ContentTemplate, ContentTemplateSelector = cc.ContentTemplateSelector };
                    // The control's template and selector are cleared because they now belong to
                    // the presenter. Left in place, they would be applied to the new Grid.
                    cc.ContentTemplate = null;
                    cc.ContentTemplateSelector = null;
                }

                Grid grid = new Grid();
                if (originalContent != null)
                {
                    // Content is cleared before adding it to the Grid, so the element is not
                    // attached to two parents.
                    cc.Content = null;
                    grid.Children.Add(originalContent);
                    if (tag != null && !tag.ContainsKey("__contentTarget"))
                        tag["__contentTarget"] = originalContent as FrameworkElement;
                }

                Border pad = new Border
                {
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(pad, int.MaxValue);

                grid.Children.Add(pad);
                // The Grid replaces the control's content. The original content or presenter sits
                // under the pad.
                cc.Content = grid;

                if (tag != null)
                    tag["__hitPad"] = pad;

                return pad;
            }

            // Last resort: just backstop hit-testing on the candidate itself
            ApplyTransparentBackgroundIfPossible(liftCandidate);

            // In the last-resort case the candidate itself is cached and returned as the pad. A
            // later call then reuses it through the IsLoaded check and sets its ZIndex to
            // int.MaxValue.
            if (tag != null)
                tag["__hitPad"] = liftCandidate;

            return liftCandidate;
        }

        /// <summary>
        /// Gives a null background a Transparent brush, so empty areas of the element take hit
        /// tests. A background that is already set is kept. Elements that are not a Panel, Border
        /// or Control are left unchanged.
        /// </summary>
        private static void ApplyTransparentBackgroundIfPossible(FrameworkElement fe)
        {
            if (fe == null) return;

            if (fe is Panel p)
            {
                if (p.Background == null)
                    p.Background = Brushes.Transparent;

                p.IsHitTestVisible = true;
                return;
            }

            if (fe is Border b)
            {
                if (b.Background == null)
                    b.Background = Brushes.Transparent;

                b.IsHitTestVisible = true;
                return;
            }

            if (fe is Control c)
            {
                if (c.Background == null)
                    c.Background = Brushes.Transparent;

                c.IsHitTestVisible = true;
                return;
            }
        }

        /// <summary>
        /// Takes the pointer position relative to the lift host and tests it against the host's
        /// size. The test is half-open: a 64x64 host counts (63.9, 10) as inside and (64, 10) as
        /// outside. If Mouse.GetPosition throws, the point becomes NaN,NaN and the result is false.
        /// </summary>
        private static bool PointerInsideHost(
            FrameworkElement element,
            IDictionary<string, object> tag,
            out Point pRelative,
            out FrameworkElement host)
        {
            // The ?? fallback cannot trigger, because FindDirectChildOfPanel returns the element
            // when no panel child is found.
            host = FindDirectChildOfPanel(element) ?? element;

            try
            {
                pRelative = Mouse.GetPosition(host);
            }
            catch
            {
                pRelative = new Point(double.NaN, double.NaN);
                return false;
            }

            // The host's ActualWidth/Height is the geometry of "pointer is over what the user sees."
            return pRelative.X >= 0 && pRelative.Y >= 0
                   && pRelative.X < host.ActualWidth
                   && pRelative.Y < host.ActualHeight;
        }




        // ------------------------------------------------------------
        // Content target resolution (where WPF Effect should be applied)
        // ------------------------------------------------------------

        private static FrameworkElement GetContentTarget(FrameworkElement element, IDictionary<string, object> tag)
        {
            // Prefer explicit marking if previously stored
            if (tag != null && tag.TryGetValue("__contentTarget", out var ctObj))
            {
                // A cached target wins, including one recorded while building the hit pad. A null
                // or non-FrameworkElement entry falls through to the rules below.
                if (ctObj is FrameworkElement fe)
                    return fe;
            }

            // If element is Border and has child FrameworkElement, prefer child for Effect
            if (element is Border b && b.Child is FrameworkElement bc)
                return bc;

            // If element is ContentControl and has FrameworkElement content, prefer it for Effect
            if (element is ContentControl cc && cc.Content is FrameworkElement content)
                return content;

            // If element is a Panel with exactly one FrameworkElement child, that child is the robust Effect target
            if (element is Panel p && p.Children.Count == 1 && p.Children[0] is FrameworkElement pc)
                return pc;

            // Null tells the caller to apply effects to the transform host instead.
            return null;
        }

        /// <summary>
        /// Reads IsMouseOver, treating any exception as not over. A failed read therefore lets the
        /// leave go through.
        /// </summary>
        private static bool SafeIsMouseOver(FrameworkElement e)
        {
            try { return e.IsMouseOver; }
            catch
            {
                // If element isn't attached / render pass weirdness, treat as false
                return false;
            }
        }






        // ------------------------------------------------------------
        // Helpers (robust)
        // ------------------------------------------------------------

        private static FrameworkElement FindTransformOwner(FrameworkElement root, Transform t)
        {
            // Depth-first search, root first and then children in index order. It returns the
            // first element whose RenderTransform is t or directly contains t in a TransformGroup;
            // transforms in nested groups are not matched. Null means no owner was found, and the
            // caller uses the element.
            if (root == null || t == null) return null;

            // If root is a single transform itself
            var rt = root.RenderTransform;
            // Reference equality matters here: an equal but separate ScaleTransform elsewhere must
            // not match.
            if (ReferenceEquals(rt, t)) return root;

            // If root has a group, check inside the group
            if (rt is TransformGroup g)
            {
                var kids = g.Children;
                for (int i = 0; i < kids.Count; i++)
                {
                    if (ReferenceEquals(kids[i], t))
                        return root;
                }
            }

            // DFS visual tree
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                // Children that are not FrameworkElements become null and return null at the top
                // of the recursive call, so their subtrees are not searched.
                var child = VisualTreeHelper.GetChild(root, i) as FrameworkElement;
                var found = FindTransformOwner(child, t);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Returns the five effect layers for the target, reusing the ones cached in the tag only
        /// when __effTarget is the same element. Missing layers are created at rest and appended to
        /// the target's TransformGroup in a fixed order: flip, skew, rotate, lift, bob. A
        /// TransformGroup applies its children in order, so the translations act after the scale,
        /// skew and rotation.
        /// </summary>
        private static void EnsureEffectLayers(
            FrameworkElement targetElement,
            IDictionary<string, object> tag,
            out ScaleTransform flipScale,
            out RotateTransform rotateZ,
            out TranslateTransform liftTrans,
            out TranslateTransform bobTrans,
            out SkewTransform tiltSkew)
        {
            // Every out value starts as null, so a missing or mismatched cache leads to fresh
            // layers below.
            flipScale = null;
            rotateZ = null;
            liftTrans = null;
            bobTrans = null;
            tiltSkew = null;

            // (A) Prefer per-element cached layers if stored previously
            if (tag.TryGetValue("__effTarget", out var etObj))
            {
                var cached = etObj as FrameworkElement;
                // Layers cached for a different element are not reused. New ones are created for
                // this target, and the older ones stay on their previous element.
                if (ReferenceEquals(cached, targetElement))
                {
                    if (tag.TryGetValue("__flipScale", out var fsObj)) flipScale = fsObj as ScaleTransform;
                    if (tag.TryGetValue("__rotZ", out var rzObj)) rotateZ = rzObj as RotateTransform;
                    if (tag.TryGetValue("__liftTrans", out var ltObj)) liftTrans = ltObj as TranslateTransform;
                    if (tag.TryGetValue("__bobTrans", out var btObj)) bobTrans = btObj as TranslateTransform;
                    if (tag.TryGetValue("__tiltSkew", out var skObj)) tiltSkew = skObj as SkewTransform;
                }
            }

            // (B) Ensure TransformGroup exists on the content target
            var group = targetElement.RenderTransform as TransformGroup;
            if (group == null)
            {
                group = new TransformGroup();
                // A prior single transform, including WPF's default identity transform, becomes
                // the group's first child. It keeps applying before the effect layers.
                if (targetElement.RenderTransform != null && !(targetElement.RenderTransform is TransformGroup))
                    group.Children.Add(targetElement.RenderTransform);

                targetElement.RenderTransform = group;
            }

            // (C) Ensure individual transforms exist
            if (flipScale == null)
            {
                // Scale 1,1 is the resting value, so adding the layer does not change the look
                // until an animation starts.
                flipScale = new ScaleTransform(1.0, 1.0);
                group.Children.Add(flipScale);
                tag["__flipScale"] = flipScale;
            }

            if (tiltSkew == null)
            {
                // Zero skew is the resting value for the tilt layer.
                tiltSkew = new SkewTransform(0.0, 0.0);
                group.Children.Add(tiltSkew);
                tag["__tiltSkew"] = tiltSkew;
            }

            if (rotateZ == null)
            {
                // Angle 0 is the resting value for the spin layer.
                rotateZ = new RotateTransform(0.0);
                group.Children.Add(rotateZ);
                tag["__rotZ"] = rotateZ;
            }

            if (liftTrans == null)
            {
                // Zero offset; the lift layer only moves while lift is active.
                liftTrans = new TranslateTransform(0.0, 0.0);
                group.Children.Add(liftTrans);
                tag["__liftTrans"] = liftTrans;
            }

            if (bobTrans == null)
            {
                // The bob layer is kept separate from lift, so both Y offsets add up instead of
                // overwriting each other.
                bobTrans = new TranslateTransform(0.0, 0.0);
                group.Children.Add(bobTrans);
                tag["__bobTrans"] = bobTrans;
            }

            // Remember which element these layers were applied to
            tag["__effTarget"] = targetElement;
        }

        /// <summary>
        /// Animates both axes to the same target. From is left unset, so each animation starts from
        /// the value on screen; this is how a leave continues smoothly from a half-finished enter.
        /// Acceleration and deceleration ratios come from the enter or leave settings. WPF requires
        /// each ratio to be within 0 to 1 and their sum not to exceed 1.
        /// </summary>
        private void BeginScale(ScaleTransform st, double target, TimeSpan dur, bool entering, HandoffBehavior handoff)
        {
            var ax = new DoubleAnimation
            {
                To = target,
                Duration = dur,
                AccelerationRatio = entering ? CellAnimationConfig.OriginalMagnify.EnterAccel : CellAnimationConfig.OriginalMagnify.LeaveAccel,
                DecelerationRatio = entering ? CellAnimationConfig.OriginalMagnify.EnterDecel : CellAnimationConfig.OriginalMagnify.LeaveDecel
            };

            var ay = new DoubleAnimation
            {
                To = target,
                Duration = dur,
                AccelerationRatio = entering ? CellAnimationConfig.OriginalMagnify.EnterAccel : CellAnimationConfig.OriginalMagnify.LeaveAccel,
                DecelerationRatio = entering ? CellAnimationConfig.OriginalMagnify.EnterDecel : CellAnimationConfig.OriginalMagnify.LeaveDecel
            };

            // Separate animation objects are used per axis, so each property gets its own clock.
            st.BeginAnimation(ScaleTransform.ScaleXProperty, ax, handoff);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, ay, handoff);
        }

        /// <summary>
        /// Two keyframes per axis: grow past the target, then settle back. Example: EnterMs 150
        /// with TotalEnterMultiplier 2 gives 300 ms. OvershootAt 0.4 puts the peak at 120 ms. With
        /// a target of 1.2 and OvershootPct 0.1, the peak scale is 1.32.
        /// </summary>
        private void BeginPopBounce(ScaleTransform st, double target, HandoffBehavior handoff)
        {
            double totalDur = CellAnimationConfig.OriginalMagnify.EnterMs * CellAnimationConfig.PopBounce.TotalEnterMultiplier;
            // Keeps the duration at least 1 ms when the config values multiply to zero or below.
            if (totalDur < 1.0) totalDur = 1.0;

            // OvershootAt is clamped to 0..1, so the peak time always falls within the total
            // duration.
            TimeSpan overshootTime = TimeSpan.FromMilliseconds(totalDur * Clamp01(CellAnimationConfig.PopBounce.OvershootAt));
            TimeSpan endTime = TimeSpan.FromMilliseconds(totalDur);

            // Negative overshoot percentages are treated as zero, so the peak is never below the
            // target.
            double overshootScale = target * (1.0 + Math.Max(0.0, CellAnimationConfig.PopBounce.OvershootPct));

            // CircleEase out makes the pop fast at first and slow near the peak.
            CircleEase popEase = new CircleEase { EasingMode = EasingMode.EaseOut };
            // BackEase out goes a little past its end value before settling, which gives the final
            // keyframe a second, smaller bounce. A larger Amplitude gives a bigger bounce.
            BackEase backEase = new BackEase
            {
                Amplitude = Math.Max(0.0, CellAnimationConfig.PopBounce.BackEaseAmplitude),
                EasingMode = EasingMode.EaseOut
            };

            DoubleAnimationUsingKeyFrames ax = new DoubleAnimationUsingKeyFrames();
            // There is no keyframe at time zero, so the pop starts from the current scale.
            ax.KeyFrames.Add(new EasingDoubleKeyFrame(overshootScale, overshootTime, popEase));
            ax.KeyFrames.Add(new EasingDoubleKeyFrame(target, endTime, backEase));

            DoubleAnimationUsingKeyFrames ay = new DoubleAnimationUsingKeyFrames();
            ay.KeyFrames.Add(new EasingDoubleKeyFrame(overshootScale, overshootTime, popEase));
            ay.KeyFrames.Add(new EasingDoubleKeyFrame(target, endTime, backEase));

            st.BeginAnimation(ScaleTransform.ScaleXProperty, ax, handoff);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, ay, handoff);
        }

        /// <summary>
        /// Oscillates the scale around baseTarget forever, with X and Y in opposite phase so the
        /// shape squashes and stretches. Example: AmplitudePct 0.02 and increase 0.25 give amp
        /// 0.025. X then swings between 1.21875 and 1.28125 around 1.25. Both From and To are set,
        /// so the swing does not depend on the value underneath.
        /// </summary>
        private void BeginWobble(ScaleTransform st, double baseTarget, double increase)
        {
            // Wobble is "alive" feedback, amplitude tied to hover depth with a small floor.
            double amp = Math.Max(0.012, CellAnimationConfig.JellyWobble.AmplitudePct * (1.0 + increase));

            // Keeps the period at least 1 ms. AutoReverse doubles this into a full cycle.
            TimeSpan period = TimeSpan.FromMilliseconds(Math.Max(1.0, CellAnimationConfig.JellyWobble.PeriodMs));

            var ax = new DoubleAnimation
            {
                From = baseTarget * (1.0 - amp),
                To = baseTarget * (1.0 + amp),
                Duration = period,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = CellAnimationConfig.JellyWobble.Ease,
                BeginTime = TimeSpan.FromMilliseconds(Math.Max(0.0, CellAnimationConfig.JellyWobble.StartDelayMsX))
            };

            // Y runs from high to low while X runs from low to high. YAmplitudeScale stretches or
            // shrinks the Y swing, and negative values count as zero.
            var ay = new DoubleAnimation
            {
                From = baseTarget * (1.0 + amp * Math.Max(0.0, CellAnimationConfig.JellyWobble.YAmplitudeScale)),
                To = baseTarget * (1.0 - amp * Math.Max(0.0, CellAnimationConfig.JellyWobble.YAmplitudeScale)),
                Duration = period,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = CellAnimationConfig.JellyWobble.Ease,
                BeginTime = TimeSpan.FromMilliseconds(Math.Max(0.0, CellAnimationConfig.JellyWobble.StartDelayMsY))
            };

            // Composed, so the magnify or pop clocks on the same properties stay in place
            // underneath.
            st.BeginAnimation(ScaleTransform.ScaleXProperty, ax, HandoffBehavior.Compose);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, ay, HandoffBehavior.Compose);
        }

        /// <summary>
        /// Example: PeriodMs 800 places the keyframes at 0, 200, 400, 600 and 800 ms. When the
        /// config ease is null, a sine in-out ease is used.
        /// </summary>
        private void BeginFlipY(ScaleTransform flipScale)
        {
            // This is the Y-axis spin illusion: ScaleX goes 1 -> 0 -> -1 -> 0 -> 1.
            // Continuous mode can be forever; OneShot mode must WIN control and terminate deterministically.
            TimeSpan period = TimeSpan.FromMilliseconds(Math.Max(1.0, CellAnimationConfig.FlipY360.PeriodMs));
            TimeSpan begin = TimeSpan.FromMilliseconds(Math.Max(0.0, CellAnimationConfig.FlipY360.StartDelayMs));

            IEasingFunction flipEase = CellAnimationConfig.FlipY360.Ease ?? new SineEase { EasingMode = EasingMode.EaseInOut };

            // In one-shot mode the animation plays once, and FillBehavior.Stop drops its value
            // when it ends. In continuous mode it repeats until ApplyHover or ResetFlip clears it.
            var anim = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = begin,
                RepeatBehavior = CellAnimationConfig.FlipY360.Continuous ? RepeatBehavior.Forever : new RepeatBehavior(1.0),
                FillBehavior = CellAnimationConfig.FlipY360.Continuous ? FillBehavior.HoldEnd : FillBehavior.Stop
            };

            // The keyframe at time zero forces each pass to start from 1, whatever value was
            // showing before.
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0.0)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 0.25)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 0.50)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 0.75)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 1.00)), flipEase));

            if (!CellAnimationConfig.FlipY360.Continuous)
            {
                // The handler closes over this flip layer and puts ScaleX back to 1 after the
                // single pass.
                anim.Completed += (s, e) =>
                {
                    // Guarantee clean end-state, regardless of FillBehavior/handoff edge cases.
                    flipScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    flipScale.ScaleX = 1.0;
                };
            }

            // Replaces any earlier flip on ScaleX, so a new enter restarts the motion from the
            // first keyframe.
            flipScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Mirror of BeginFlipY, but it drives ScaleY with the FlipX360 settings. The two flips
        /// share one layer and never touch each other's property.
        /// </summary>
        private void BeginFlipX(ScaleTransform flipScale)
        {
            // This is the X-axis spin illusion: ScaleY goes 1 -> 0 -> -1 -> 0 -> 1.
            // Continuous mode can be forever; OneShot mode must WIN control and terminate deterministically.
            TimeSpan period = TimeSpan.FromMilliseconds(Math.Max(1.0, CellAnimationConfig.FlipX360.PeriodMs));
            TimeSpan begin = TimeSpan.FromMilliseconds(Math.Max(0.0, CellAnimationConfig.FlipX360.StartDelayMs));

            IEasingFunction flipEase = CellAnimationConfig.FlipX360.Ease ?? new SineEase { EasingMode = EasingMode.EaseInOut };

            var anim = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = begin,
                RepeatBehavior = CellAnimationConfig.FlipX360.Continuous ? RepeatBehavior.Forever : new RepeatBehavior(1.0),
                FillBehavior = CellAnimationConfig.FlipX360.Continuous ? FillBehavior.HoldEnd : FillBehavior.Stop
            };

            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0.0)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 0.25)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(-1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 0.50)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 0.75)), flipEase));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(period.TotalMilliseconds * 1.00)), flipEase));

            if (!CellAnimationConfig.FlipX360.Continuous)
            {
                anim.Completed += (s, e) =>
                {
                    // Clears the finished one-shot and leaves ScaleY at rest.
                    flipScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    flipScale.ScaleY = 1.0;
                };
            }

            flipScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Stops both flip axes and returns the layer to scale 1,1. A null layer is ignored, so
        /// cells without layers can be reset.
        /// </summary>
        private void ResetFlip(ScaleTransform flipScale)
        {
            if (flipScale == null) return;

            // Clear any continuous flip animations and snap back to base.
            flipScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            flipScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            flipScale.ScaleX = 1.0;
            flipScale.ScaleY = 1.0;
        }

        /// <summary>
        /// Turns the rotate layer by a full turn per period, from 0 to 360 degrees, or to -360 when
        /// Reverse is set. A full turn ends at the same visual angle, so repeats show no jump. A
        /// null ease from the config leaves the motion linear.
        /// </summary>
        private void BeginSpinZ(RotateTransform rotateZ)
        {
            TimeSpan period = TimeSpan.FromMilliseconds(Math.Max(1.0, CellAnimationConfig.SpinZ.PeriodMs));
            TimeSpan begin = TimeSpan.FromMilliseconds(Math.Max(0.0, CellAnimationConfig.SpinZ.StartDelayMs));

            double to = 360.0;
            // Reverse only changes the sign of the turn, not its size or timing.
            if (CellAnimationConfig.SpinZ.Reverse) to = -360.0;

            var anim = new DoubleAnimation
            {
                From = 0.0,
                To = to,
                Duration = period,
                BeginTime = begin,
                RepeatBehavior = CellAnimationConfig.SpinZ.Continuous ? RepeatBehavior.Forever : new RepeatBehavior(1.0),
                EasingFunction = CellAnimationConfig.SpinZ.Ease,
                FillBehavior = CellAnimationConfig.SpinZ.Continuous ? FillBehavior.HoldEnd : FillBehavior.Stop
            };

            if (!CellAnimationConfig.SpinZ.Continuous)
            {
                // After the single pass the animation is removed and the angle set to 0, so the
                // layer ends at rest.
                anim.Completed += (s, e) =>
                {
                    rotateZ.BeginAnimation(RotateTransform.AngleProperty, null);
                    rotateZ.Angle = 0.0;
                };
            }

            // Replaces any spin already running, so each enter restarts from 0.
            rotateZ.BeginAnimation(RotateTransform.AngleProperty, anim, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Removes the spin animation and sets the angle to 0. A null layer is ignored.
        /// </summary>
        private void ResetSpinZ(RotateTransform rotateZ)
        {
            if (rotateZ == null) return;

            // Clear continuous repeating + reset angle deterministically.
            rotateZ.BeginAnimation(RotateTransform.AngleProperty, null);
            rotateZ.Angle = 0.0;
        }

        /// <summary>
        /// PeriodMs is halved because AutoReverse plays each half twice, making one full
        /// up-and-down cycle last PeriodMs. Example: 1200 ms gives 600 ms per direction. The offset
        /// moves between -AmplitudePx and +AmplitudePx, and negative Y is upward in WPF.
        /// </summary>
        private void BeginBob(TranslateTransform bobTrans)
        {
            TimeSpan period = TimeSpan.FromMilliseconds(Math.Max(1.0, CellAnimationConfig.Bob.PeriodMs / 2.0));
            TimeSpan begin = TimeSpan.FromMilliseconds(Math.Max(0.0, CellAnimationConfig.Bob.StartDelayMs));

            double amp = CellAnimationConfig.Bob.AmplitudePx;

            var anim = new DoubleAnimation
            {
                From = -amp,
                To = amp,
                Duration = period,
                BeginTime = begin,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = CellAnimationConfig.Bob.Ease
            };

            // Replaces any running bob, so repeated enters do not stack offsets.
            bobTrans.BeginAnimation(TranslateTransform.YProperty, anim, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Stops the bob and sets the offset back to 0. A null layer is ignored.
        /// </summary>
        private void ResetBob(TranslateTransform bobTrans)
        {
            if (bobTrans == null) return;
            bobTrans.BeginAnimation(TranslateTransform.YProperty, null);
            bobTrans.Y = 0.0;
        }

        /// <summary>
        /// Uses the same half-period rule as bob. AngleX swings from -SkewXDeg to +SkewXDeg, and
        /// AngleY swings the opposite way. AngleY starts 60 ms after AngleX, so the two skews stay
        /// out of step and the motion looks like a wobble rather than a lean.
        /// </summary>
        private void BeginTilt(SkewTransform tiltSkew)
        {
            TimeSpan period = TimeSpan.FromMilliseconds(Math.Max(1.0, CellAnimationConfig.TiltWobble.PeriodMs / 2.0));
            TimeSpan begin = TimeSpan.FromMilliseconds(Math.Max(0.0, CellAnimationConfig.TiltWobble.StartDelayMs));

            double axAmp = CellAnimationConfig.TiltWobble.SkewXDeg;
            double ayAmp = CellAnimationConfig.TiltWobble.SkewYDeg;

            var ax = new DoubleAnimation
            {
                From = -axAmp,
                To = axAmp,
                Duration = period,
                BeginTime = begin,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = CellAnimationConfig.TiltWobble.Ease
            };

            // This animation is started with a fixed 60 ms extra delay over the configured start
            // delay.
            var ay = new DoubleAnimation
            {
                From = ayAmp,
                To = -ayAmp,
                Duration = period,
                BeginTime = TimeSpan.FromMilliseconds(begin.TotalMilliseconds + 60.0),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = CellAnimationConfig.TiltWobble.Ease
            };

            tiltSkew.BeginAnimation(SkewTransform.AngleXProperty, ax, HandoffBehavior.SnapshotAndReplace);
            tiltSkew.BeginAnimation(SkewTransform.AngleYProperty, ay, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Stops both skew animations and sets the angles to 0. A null layer is ignored.
        /// </summary>
        private void ResetTilt(SkewTransform tiltSkew)
        {
            if (tiltSkew == null) return;

            tiltSkew.BeginAnimation(SkewTransform.AngleXProperty, null);
            tiltSkew.BeginAnimation(SkewTransform.AngleYProperty, null);

            tiltSkew.AngleX = 0.0;
            tiltSkew.AngleY = 0.0;
        }

        /// <summary>
        /// Enter moves the content up by LiftPx and leave brings it back to 0, each with its own
        /// timing. Math.Abs makes the lift go upward even if the config value is negative. From is
        /// unset, so a leave during the enter continues from the current offset.
        /// </summary>
        private void ApplyLiftTranslate(TranslateTransform liftTrans, bool entering)
        {
            if (liftTrans == null) return;

            TimeSpan dur = TimeSpan.FromMilliseconds(entering ? CellAnimationConfig.LiftTranslate.EnterMs : CellAnimationConfig.LiftTranslate.LeaveMs);

            var ay = new DoubleAnimation
            {
                To = entering ? (-Math.Abs(CellAnimationConfig.LiftTranslate.LiftPx)) : 0.0,
                Duration = dur,
                AccelerationRatio = entering ? CellAnimationConfig.LiftTranslate.EnterAccel : CellAnimationConfig.LiftTranslate.LeaveAccel,
                DecelerationRatio = entering ? CellAnimationConfig.LiftTranslate.EnterDecel : CellAnimationConfig.LiftTranslate.LeaveDecel
            };

            liftTrans.BeginAnimation(TranslateTransform.YProperty, ay, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Stops the lift and snaps the offset to 0. A null layer is ignored.
        /// </summary>
        private void ResetLiftTranslate(TranslateTransform liftTrans)
        {
            if (liftTrans == null) return;
            liftTrans.BeginAnimation(TranslateTransform.YProperty, null);
            liftTrans.Y = 0.0;
        }

        /// <summary>
        /// Uses one DropShadowEffect per cell, cached in the tag, and attaches it to the element on
        /// every call. Enter fades blur and opacity up to the configured maximums; leave fades them
        /// to 0. With ShadowDepth 0 the shadow sits evenly around the element, giving a halo.
        /// </summary>
        private void ApplyGlow(FrameworkElement element, IDictionary<string, object> tag, bool entering)
        {
            // Store/reuse a DropShadowEffect so the Effect can animate cleanly.
            DropShadowEffect glow = null;

            // A null tag is allowed. A new effect is then built on every call, because there is
            // nowhere to keep it.
            if (tag != null && tag.TryGetValue("__glow", out var gObj))
                glow = gObj as DropShadowEffect;

            if (glow == null)
            {
                // A new glow starts at zero blur and opacity, so the first enter fades in from
                // nothing.
                glow = new DropShadowEffect
                {
                    Color = CellAnimationConfig.GlowPulse.GlowColor,
                    ShadowDepth = 0.0,
                    BlurRadius = 0.0,
                    Opacity = 0.0,
                    RenderingBias = RenderingBias.Performance
                };

                if (tag != null)
                    tag["__glow"] = glow;
            }
            else
            {
                // A reused glow takes the current config color, so color changes show on the next
                // hover.
                glow.Color = CellAnimationConfig.GlowPulse.GlowColor;
            }

            // Replaces whatever effect the element had before.
            element.Effect = glow;

            TimeSpan dur = TimeSpan.FromMilliseconds(entering ? CellAnimationConfig.GlowPulse.EnterMs : CellAnimationConfig.GlowPulse.LeaveMs);

            // Negative MaxBlur values are treated as zero.
            var blur = new DoubleAnimation
            {
                To = entering ? Math.Max(0.0, CellAnimationConfig.GlowPulse.MaxBlur) : 0.0,
                Duration = dur,
                AccelerationRatio = entering ? CellAnimationConfig.GlowPulse.EnterAccel : CellAnimationConfig.GlowPulse.LeaveAccel,
                DecelerationRatio = entering ? CellAnimationConfig.GlowPulse.EnterDecel : CellAnimationConfig.GlowPulse.LeaveDecel
            };

            // Opacity is clamped to 0..1, the valid range for an effect's opacity.
            var op = new DoubleAnimation
            {
                To = entering ? Clamp01(CellAnimationConfig.GlowPulse.MaxOpacity) : 0.0,
                Duration = dur,
                AccelerationRatio = entering ? CellAnimationConfig.GlowPulse.EnterAccel : CellAnimationConfig.GlowPulse.LeaveAccel,
                DecelerationRatio = entering ? CellAnimationConfig.GlowPulse.EnterDecel : CellAnimationConfig.GlowPulse.LeaveDecel
            };

            glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blur, HandoffBehavior.SnapshotAndReplace);
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, op, HandoffBehavior.SnapshotAndReplace);

            // With KeepEffectAttachedWhenHidden off, leave detaches the effect right after
            // starting the fade. The glow then disappears at once instead of fading.
            if (!entering && !CellAnimationConfig.GlowPulse.KeepEffectAttachedWhenHidden)
            {
                glow.BlurRadius = 0.0;
                glow.Opacity = 0.0;
                element.Effect = null;
            }
        }

        /// <summary>
        /// Acts only when the element's current effect is a DropShadowEffect. It stops the glow
        /// animations and zeros the values, then detaches the effect unless the config says to keep
        /// it.
        /// </summary>
        private void RemoveGlow(FrameworkElement element, IDictionary<string, object> tag)
        {
            var glow = element.Effect as DropShadowEffect;
            if (glow == null)
                return;

            // Animations are removed first. Otherwise they would keep their values and hide the
            // zeros set below.
            glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            glow.BlurRadius = 0.0;
            glow.Opacity = 0.0;

            if (!CellAnimationConfig.GlowPulse.KeepEffectAttachedWhenHidden)
                element.Effect = null;
        }

        /// <summary>
        /// Clamps a value to the 0..1 range; values inside it pass through unchanged.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }


        // -------------------------------
        // HoverSeq / OneShot helpers
        // -------------------------------
        private static long ReadHoverSeq(IDictionary<string, object> tag)
        {
            // Zero means there is no sequence. A stored sequence starts at 1, because the counter
            // is incremented before its first use.
            if (tag == null) return 0;
            if (tag.TryGetValue("__hoverSeq", out var seqObj))
            {
                // Only a boxed long is accepted; other types also read as 0.
                if (seqObj is long seq) return seq;
            }
            return 0;
        }

        /// <summary>
        /// A flag counts as set only when the key holds a boxed true. A missing key, null, or
        /// another type reads as false.
        /// </summary>
        private static bool WasShot(IDictionary<string, object> tag, string key)
        {
            if (tag == null) return false;

            if (tag.TryGetValue(key, out var flagObj))
            {
                if (flagObj is bool b) return b;
            }

            return false;
        }

        /// <summary>
        /// Writes the flag with the indexer, so marking an already-set flag simply overwrites it.
        /// </summary>
        private static void MarkShot(IDictionary<string, object> tag, string key)
        {
            if (tag == null) return;
            tag[key] = true;
        }

        /// <summary>
        /// Removes the three one-shot keys and leaves every other tag entry, such as cached layers,
        /// glow and saved Z, untouched.
        /// </summary>
        private static void ClearOneShotFlags(IDictionary<string, object> tag)
        {
            if (tag == null) return;

            // Allow OneShot to fire again on the next Enter cycle.
            // Keep this lightweight + only clear the specific One-shot gates.
            if (tag.ContainsKey("__flipY_shot")) tag.Remove("__flipY_shot");
            if (tag.ContainsKey("__flipX_shot")) tag.Remove("__flipX_shot");
            if (tag.ContainsKey("__spinZ_shot")) tag.Remove("__spinZ_shot");
        }

        // -------------------------------
        // Debug print helpers
        // -------------------------------
        private static string GetElementId(FrameworkElement e)
        {
            // Returns the element's Name when it has one, otherwise the type name plus hash code.
            // Hash codes can repeat, so the id is only a log aid.
            if (e == null) return "null";
            if (!string.IsNullOrEmpty(e.Name)) return e.Name;
            return e.GetType().Name + "#" + e.GetHashCode().ToString();
        }

        /// <summary>
        /// Builds one log line describing an effect start. It includes a timestamp, thread id, the
        /// gate decision, the hover sequence, the active bits, and the pointer position relative to
        /// the lift host. Nothing runs while EnableDebugLogging is false.
        /// </summary>
        private static void DBG_Start(
            string effect,
            FrameworkElement element,
            IDictionary<string, object> tag,
            bool entering,
            bool wasHover,
            bool isOverNow,
            bool continuous,
            bool shotBefore,
            long hoverSeq,
            string reason)
        {
            if (!EnableDebugLogging) return;

            long ts = Stopwatch.GetTimestamp();
            int thr = Thread.CurrentThread.ManagedThreadId;
            string id = GetElementId(element);

            // active bits snapshot
            string activeBits = CellAnimationConfig.Active.ToString();
            // The numeric form is logged next to the flag-name form, so combinations can be read
            // either way.
            uint activeBitsNum = (uint)CellAnimationConfig.Active;

            // Calls the same hit check used on leave. The point is NaN,NaN when the pointer
            // position could not be read.
            bool insideHost = PointerInsideHost(element, tag, out var pRel, out var host);

            MainWindow.LogMessage("[CellAnim]"
                + " ts=" + ts.ToString()
                + " thr=" + thr.ToString()
                + " effect=" + effect
                + " reason=" + reason
                + " entering=" + entering
                + " wasHover=" + wasHover
                + " insideHost=" + insideHost
                + " continuous=" + continuous
                + " shotBefore=" + shotBefore
                + " hoverSeq=" + hoverSeq
                + " activeBits=" + activeBits
                + " activeBitsNum=" + activeBitsNum
                + " elem=" + id
                + " mouse=(" + pRel.X.ToString("0.##") + "," + pRel.Y.ToString("0.##") + ")"
            );
        }

        /// <summary>
        /// Logs the leave decision, the pointer point, and the host's size. The host is never null
        /// here, because PointerInsideHost always resolves one.
        /// </summary>
        private static void DBG_Leave(
            FrameworkElement element,
            string reason,
            FrameworkElement host,
            Point p)
        {
            if (!EnableDebugLogging) return;

            long ts = Stopwatch.GetTimestamp();
            int thr = Thread.CurrentThread.ManagedThreadId;
            string id = GetElementId(element);

            string activeBits = CellAnimationConfig.Active.ToString();
            uint activeBitsNum = (uint)CellAnimationConfig.Active;

            MainWindow.LogMessage("[CellAnim]"
                + " ts=" + ts.ToString()
                + " thr=" + thr.ToString()
                + " effect=LEAVE"
                + " reason=" + reason
                + " activeBits=" + activeBits
                + " activeBitsNum=" + activeBitsNum
                + " elem=" + id
                + " mouse=(" + p.X.ToString("0.##") + "," + p.Y.ToString("0.##") + ")"
                + " hostSize=(" + host.ActualWidth.ToString("0.##") + "x" + host.ActualHeight.ToString("0.##") + ")"
            );
        }


    }
}
