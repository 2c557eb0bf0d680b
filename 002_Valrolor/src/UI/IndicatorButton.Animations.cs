/*
 * Builds, starts and stops the three storyboards that drive the ring blink and the rotation of the
 * firefly or solid-arc spot. Each storyboard has an Ensure method that builds it once or retargets
 * it, plus a Start and a Stop. Start and Stop act only after the matching Ensure has stored a
 * storyboard and, for rotations, a target element. The storyboards and targets are fields shared
 * with the appearance code, whose refresh calls these methods. Stopping the blink also resets the
 * ring opacities and shadow to the steady on or off state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Valrolor.UI
{
    public partial class IndicatorButton
    {
        /// <summary>
        /// Stops every storyboard and drops all storyboards and targets. The next Ensure call then
        /// rebuilds them against the parts found by the latest template application rather than
        /// elements from an earlier template.
        /// </summary>
        private void PrepareStoryboards()
        {
            StopBlinkStoryboard();
            StopFireflyStoryboard();
            StopSolidStoryboard();

            blinkStoryboard = null;
            fireflyStoryboard = null;
            solidRotateStoryboard = null;
            fireflyStoryboardTarget = null;
            solidStoryboardTarget = null;
        }

        /// <summary>
        /// Rebuilds the blink cycle on each call. When either ring part is missing, it stops and
        /// discards the blink storyboard, so StartBlinkStoryboard then does nothing.
        /// </summary>
        private void EnsureBlinkStoryboard(TimeSpan interval, Brush activeBrush, Brush inactiveBrush)
        {
            FrameworkElement onElement = ringOn;
            if (onElement == null)
            {
                StopBlinkStoryboard();
                blinkStoryboard = null;
                return;
            }

            FrameworkElement offElement = ringOff;
            if (offElement == null)
            {
                StopBlinkStoryboard();
                blinkStoryboard = null;
                return;
            }

            // A zero or negative interval falls back to 30 ms so the animations get a usable
            // duration. This includes the default zero of BlinkInterval, which is not clamped
            // until a value is set.
            if (interval <= TimeSpan.Zero)
            {
                interval = TimeSpan.FromMilliseconds(30);
            }

            // Removing any running opacity animation first lets the local values below take
            // effect, since an animated value takes precedence over a local one.
            onElement.BeginAnimation(UIElement.OpacityProperty, null);
            offElement.BeginAnimation(UIElement.OpacityProperty, null);
            onElement.Opacity = 1;
            offElement.Opacity = 0;

            var onFadeIn = new DoubleAnimation
            {
                To = 1,
                From = 0,
                Duration = interval
            };
            Storyboard.SetTarget(onFadeIn, onElement);
            Storyboard.SetTargetProperty(onFadeIn, new PropertyPath(UIElement.OpacityProperty));

            // Starts two intervals into the cycle, so the on ring stays fully visible for one
            // interval between fading in and fading out.
            var onFadeOut = new DoubleAnimation
            {
                To = 0,
                From = 1,
                Duration = interval,
                BeginTime = interval + interval
            };
            Storyboard.SetTarget(onFadeOut, onElement);
            Storyboard.SetTargetProperty(onFadeOut, new PropertyPath(UIElement.OpacityProperty));

            var offFadeOut = new DoubleAnimation
            {
                To = 0,
                From = 1,
                Duration = interval
            };
            Storyboard.SetTarget(offFadeOut, offElement);
            Storyboard.SetTargetProperty(offFadeOut, new PropertyPath(UIElement.OpacityProperty));

            var offFadeIn = new DoubleAnimation
            {
                To = 1,
                From = 0,
                Duration = interval,
                BeginTime = interval + interval
            };
            Storyboard.SetTarget(offFadeIn, offElement);
            Storyboard.SetTargetProperty(offFadeIn, new PropertyPath(UIElement.OpacityProperty));

            // Serves only timing: it starts at three intervals and has a key frame one interval
            // later, which stretches the storyboard to four intervals before it repeats. With 500
            // ms, the on ring fades in while the off ring fades out over 0 to 500 ms. Both hold
            // until 1000 ms, swap back over 1000 to 1500 ms, and the cycle ends at 2000 ms.
            var holdTag = new ObjectAnimationUsingKeyFrames
            {
                BeginTime = interval + interval + interval
            };
            holdTag.KeyFrames.Add(new DiscreteObjectKeyFrame("hold", KeyTime.FromTimeSpan(TimeSpan.Zero)));
            holdTag.KeyFrames.Add(new DiscreteObjectKeyFrame("hold2", KeyTime.FromTimeSpan(interval)));
            Storyboard.SetTarget(holdTag, offElement);
            Storyboard.SetTargetProperty(holdTag, new PropertyPath(FrameworkElement.TagProperty));

            // The storyboard object is kept between calls and only its children are replaced, so a
            // repeated call leaves no stale animations behind.
            blinkStoryboard ??= new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever,
                FillBehavior = FillBehavior.HoldEnd
            };
            blinkStoryboard.Children.Clear();
            blinkStoryboard.Children.Add(onFadeIn);
            blinkStoryboard.Children.Add(offFadeOut);
            blinkStoryboard.Children.Add(onFadeOut);
            blinkStoryboard.Children.Add(offFadeIn);
            blinkStoryboard.Children.Add(holdTag);

            // The ring shadow is made fully opaque while blinking. It may be frozen, so a
            // modifiable instance is fetched first.
            if (ringShadowEffect != null)
            {
                DropShadowEffect effect = EnsureMutableEffect(ringShadowEffect);
                effect.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                effect.Opacity = 1;
            }
        }

        private void StartBlinkStoryboard()
        {
            if (blinkStoryboard == null)
            {
                return;
            }

            // Beginning as controllable with this control as owner is what later allows
            // GetCurrentState and Stop to be called with the same owner.
            blinkStoryboard.Begin(this, true);
        }

        private void StopBlinkStoryboard()
        {
            if (blinkStoryboard != null)
            {
                try
                {
                    // Only an active clock is stopped. An InvalidOperationException from querying
                    // or stopping is ignored so the ring reset below still runs, which happens
                    // even when no storyboard exists.
                    ClockState currentState = blinkStoryboard.GetCurrentState(this);
                    if (currentState == ClockState.Active)
                    {
                        blinkStoryboard.Stop(this);
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            ResetRingBlinkState();
        }

        /// <summary>
        /// Clears the opacity animations on both rings and sets their opacities from IsLightOn: the
        /// on ring is 1 and the off ring 0 when lit, the reverse otherwise. The shadow colour comes
        /// from the configured brush, or the default when none is set. Only rings that are Shape
        /// instances are touched.
        /// </summary>
        private void ResetRingBlinkState()
        {
            if (ringOn is Shape onShape)
            {
                onShape.BeginAnimation(UIElement.OpacityProperty, null);
                onShape.Opacity = IsLightOn ? 1 : 0;
            }

            if (ringOff is Shape offShape)
            {
                offShape.BeginAnimation(UIElement.OpacityProperty, null);
                offShape.Opacity = IsLightOn ? 0 : 1;
            }

            if (ringShadowEffect != null)
            {
                DropShadowEffect effect = EnsureMutableEffect(ringShadowEffect);
                effect.BeginAnimation(DropShadowEffect.OpacityProperty, null);

                Brush fallbackBrush = IsLightOn ? LightOnBrush ?? Controls.IndicatorButtonBrushes.DefaultOnBrush
                                                : LightOffBrush ?? Controls.IndicatorButtonBrushes.DefaultOffBrush;
                UpdateRingShadowAppearance(fallbackBrush, IsLightOn);
            }
        }

        /// <summary>
        /// A null target clears the stored target, which makes Start and Stop do nothing, but keeps
        /// any existing storyboard.
        /// </summary>
        private void EnsureFireflyStoryboard(FrameworkElement target, TimeSpan period)
        {
            if (target == null)
            {
                fireflyStoryboardTarget = null;
                return;
            }

            fireflyStoryboardTarget = target;
            // Resolving the path may add a RotateTransform to the target, so it runs before the
            // animation is targeted.
            PropertyPath rotationPath = GetFireflyRotationPath(target);

            if (fireflyStoryboard == null)
            {
                var rotationAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = new Duration(period),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Storyboard.SetTarget(rotationAnimation, target);
                Storyboard.SetTargetProperty(rotationAnimation, rotationPath);

                fireflyStoryboard = new Storyboard();
                fireflyStoryboard.Children.Add(rotationAnimation);
            }
            else
            {
                // On later calls the existing animations are retargeted and given the new period
                // instead of building a new storyboard.
                foreach (DoubleAnimation animation in fireflyStoryboard.Children.OfType<DoubleAnimation>())
                {
                    animation.Duration = new Duration(period);
                    Storyboard.SetTarget(animation, target);
                    Storyboard.SetTargetProperty(animation, rotationPath);
                }
            }
        }

        private void StartFireflyStoryboard()
        {
            if (fireflyStoryboardTarget != null)
            {
                // Begin and Stop must use the same element, which is why both read
                // fireflyStoryboardTarget.
                fireflyStoryboard?.Begin(fireflyStoryboardTarget, true);
            }
        }

        private void StopFireflyStoryboard()
        {
            if (fireflyStoryboardTarget != null && fireflyStoryboard != null)
            {
                fireflyStoryboard.Stop(fireflyStoryboardTarget);
            }
        }

        private void EnsureSolidStoryboard(FrameworkElement target, TimeSpan period)
        {
            if (target == null)
            {
                solidStoryboardTarget = null;
                return;
            }

            solidStoryboardTarget = target;

            // Any other transform, including a TransformGroup, is replaced by a plain
            // RotateTransform centred on the element, which the fixed property path below
            // requires.
            if (target.RenderTransform is not RotateTransform)
            {
                target.RenderTransformOrigin = new Point(0.5, 0.5);
                target.RenderTransform = new RotateTransform(0);
            }

            PropertyPath rotationPath = new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)");
            if (solidRotateStoryboard == null)
            {
                // By 360 adds a full turn relative to the angle at the start, rather than
                // restarting from zero.
                var rotationAnimation = new DoubleAnimation
                {
                    By = 360,
                    Duration = new Duration(period),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Storyboard.SetTarget(rotationAnimation, target);
                Storyboard.SetTargetProperty(rotationAnimation, rotationPath);

                solidRotateStoryboard = new Storyboard();
                solidRotateStoryboard.Children.Add(rotationAnimation);
            }
            else
            {
                foreach (DoubleAnimation animation in solidRotateStoryboard.Children.OfType<DoubleAnimation>())
                {
                    animation.Duration = new Duration(period);
                    Storyboard.SetTarget(animation, target);
                    Storyboard.SetTargetProperty(animation, rotationPath);
                }
            }
        }

        private void StartSolidStoryboard()
        {
            if (solidStoryboardTarget != null)
            {
                solidRotateStoryboard?.Begin(solidStoryboardTarget, true);
            }
        }

        private void StopSolidStoryboard()
        {
            if (solidStoryboardTarget != null && solidRotateStoryboard != null)
            {
                solidRotateStoryboard.Stop(solidStoryboardTarget);
            }
        }

        /// <summary>
        /// Returns a property path to a rotation angle on the target, creating the rotation if
        /// needed and centring the transform origin. Inside a TransformGroup, the first
        /// RotateTransform is used, or a new one is appended, and its index goes into the path. For
        /// example, a group holding a scale and a translate gets an appended rotation at index 2.
        /// Without a group, any non-rotate transform is replaced.
        /// </summary>
        private static PropertyPath GetFireflyRotationPath(FrameworkElement target)
        {
            if (target.RenderTransform is TransformGroup group)
            {
                RotateTransform? rotate = group.Children.OfType<RotateTransform>().FirstOrDefault();
                if (rotate == null)
                {
                    rotate = new RotateTransform(0);
                    group.Children.Add(rotate);
                }

                int rotateIndex = group.Children.IndexOf(rotate);
                target.RenderTransformOrigin = new Point(0.5, 0.5);

                string path = $"(UIElement.RenderTransform).(TransformGroup.Children)[{rotateIndex}].(RotateTransform.Angle)";
                return new PropertyPath(path);
            }

            if (target.RenderTransform is not RotateTransform)
            {
                target.RenderTransform = new RotateTransform(0);
            }

            target.RenderTransformOrigin = new Point(0.5, 0.5);
            return new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)");
        }

        private void StopRotationStoryboards()
        {
            StopFireflyStoryboard();
            StopSolidStoryboard();
        }
    }
}
