/*
 * Builds ready-to-start WPF animations with preset durations and easing, so callers only supply
 * endpoints and then apply the result to a dependency property themselves. Each call returns a new
 * animation object, and every duration parameter is in milliseconds.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolbeZa.Helpers
{
    public static class AnimationHelper
    {
        /// <summary>
        /// Animates from 0 to 1, which suits an opacity property; ease-in-out makes both ends of
        /// the fade gentle.
        /// </summary>
        public static DoubleAnimation FadeIn(double durationMs = 250)
        {
            return new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
        }

        /// <summary>
        /// Elastic ease-out overshoots the target once and then settles, which gives a single
        /// bounce into the target value; with the defaults the motion takes 500 ms.
        /// </summary>
        public static DoubleAnimation SpringReturn(double from, double to, double durationMs = 500)
        {
            return new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new ElasticEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Oscillations = 1,
                    Springiness = 8
                }
            };
        }

        public static ColorAnimation ColorTransition(Color from, Color to, double durationMs = 150)
        {
            return new ColorAnimation
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
        }

        /// <summary>
        /// Cubic ease-out slows down toward the target, so a scale from 0.9 to 1 moves fastest at
        /// the start.
        /// </summary>
        public static DoubleAnimation ScaleTransition(double from, double to, double durationMs = 250)
        {
            return new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
        }

        /// <summary>
        /// From is left unset, so the animation starts at the property's current animated value,
        /// and a new tilt can interrupt a running one without a jump.
        /// </summary>
        public static DoubleAnimation TiltAnimation(double to, double durationMs = 220)
        {
            return new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
        }
    }
}
