/*
 * Turns a LightPreset and an ON/OFF state into a brush for the indicator button. Each request
 * builds a text key from the preset name and state, and TryGetBrush resolves it through a
 * dictionary that is loaded once, on first use, and left empty if loading fails. ApplyPreset asks
 * for both halves together and, if only one half resolves, completes the pair with the White
 * default; only when neither resolves does it build the coded gradients. The None preset is read
 * as White on every path.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Automation.Peers;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Valrolor.Properties;


namespace Valrolor.Controls
{
    /// <summary>
    /// Provides WPF resource brushes used by <see cref="IndicatorButton"/>.
    /// </summary>
    /// <remarks>
    /// Brushes are looked up in a dedicated resource dictionary, then in the application resources,
    /// and cloned for each call; coded gradients are used as a fallback.
    /// </remarks>
    public static class IndicatorButtonBrushes
    {
        /// <summary>
        /// Pack URI of the brush dictionary inside the Valrolor assembly; only LoadBrushResources
        /// reads it, so a wrong path leaves the dictionary empty and lookups fall through to
        /// application resources or coded gradients.
        /// </summary>
        private const string BrushDictionaryUri =
            "pack://application:,,,/Valrolor;component/Dictionaries/IndicatorButtonBrushes.xaml";

        /// <summary>
        /// Slot 0 takes the preset's enum name and slot 1 takes On or Off, so Red in the ON state
        /// becomes IndicatorButton.LightPreset.Red.On; XAML keys must match this text exactly.
        /// </summary>
        private const string ResourceKeyFormat = "IndicatorButton.LightPreset.{0}.{1}";

        /// <summary>
        /// Lazy defers parsing the XAML until the first brush lookup and keeps the result for later
        /// calls; because LoadBrushResources catches its own exceptions, Value yields a dictionary
        /// rather than throwing.
        /// </summary>
        private static readonly Lazy<ResourceDictionary> BrushResourceDictionary =
            new Lazy<ResourceDictionary>(LoadBrushResources);

        /// <summary>
        /// Gets the default ON brush.
        /// </summary>
        public static Brush DefaultOnBrush => GetPresetBrush(LightPreset.White, isOn: true);

        /// <summary>
        /// Gets the default OFF brush.
        /// </summary>
        public static Brush DefaultOffBrush => GetPresetBrush(LightPreset.White, isOn: false);

        /// <summary>
        /// Apply a preset by assigning the suitable ON/OFF brushes.
        /// </summary>
        public static void ApplyPreset(LightPreset preset, out Brush on, out Brush off)
        {
            // None skips the pair lookup and goes straight to the two White defaults, each of
            // which resolves on its own.
            if (preset == LightPreset.None)
            {
                on = DefaultOnBrush;
                off = DefaultOffBrush;
                return;
            }

            // TryGetBrushPair returns false only when neither key resolved, leaving both outs
            // null, so the fallback pair overwrites them; a partial match never reaches this
            // branch.
            if (!TryGetBrushPair(preset, out on, out off))
            {
                (on, off) = CreatePresetFallbackPair(preset);
            }
        }

        /// <summary>
        /// Gets a preset brush by state.
        /// </summary>
        /// <param name="preset">The related preset.</param>
        /// <param name="isOn">true for ON, otherwise false.</param>
        /// <returns>A brush instance dedicated to this call.</returns>
        public static Brush GetPresetBrush(LightPreset preset, bool isOn)
        {
            // None has no resource keys or gradients of its own, so it is read as White.
            if (preset == LightPreset.None)
            {
                preset = LightPreset.White;
            }

            if (TryGetBrush(GetResourceKey(preset, isOn), out var brush))
            {
                return brush;
            }

            // The coded pair is built whole and the unused half discarded; each call creates new
            // brushes, so callers on this path never share an instance.
            var (on, off) = CreatePresetFallbackPair(preset);
            return isOn ? on : off;
        }

        private static bool TryGetBrushPair(LightPreset preset, out Brush on, out Brush off)
        {
            LightPreset resolvedPreset = preset == LightPreset.None ? LightPreset.White : preset;
            string onKey = GetResourceKey(resolvedPreset, isOn: true);
            string offKey = GetResourceKey(resolvedPreset, isOn: false);
            // TryGetBrush sets the out brush to null before looking, so a miss leaves null here
            // until a branch below replaces it.
            bool hasOn = TryGetBrush(onKey, out on!);
            bool hasOff = TryGetBrush(offKey, out off!);

            if (hasOn && hasOff)
            {
                return true;
            }

            // A half-defined preset is completed with the White default for the missing state, not
            // with that preset's coded gradient, and the method still reports success.
            if (hasOn && !hasOff)
            {
                off = DefaultOffBrush;
                return true;
            }

            if (!hasOn && hasOff)
            {
                on = DefaultOnBrush;
                return true;
            }

            return false;
        }

        private static string GetResourceKey(LightPreset preset, bool isOn)
        {
            string suffix = isOn ? "On" : "Off";
            // Invariant culture keeps the key text independent of the user's locale; a named enum
            // value formats as its member name.
            return string.Format(
                CultureInfo.InvariantCulture,
                ResourceKeyFormat,
                preset,
                suffix);
        }

        private static bool TryGetBrush(string key, out Brush brush)
        {
            brush = null!;

            try
            {
                ResourceDictionary dictionary = BrushResourceDictionary.Value;
                // The dedicated dictionary is checked first, so its entries win over same-named
                // application resources; a key holding something other than a Brush counts as a
                // miss.
                if (dictionary.Contains(key) && dictionary[key] is Brush resourceBrush)
                {
                    brush = CloneBrush(resourceBrush);
                    return true;
                }

                // Application.Current is null when no WPF Application object exists, and the
                // application lookup is then skipped.
                if (Application.Current != null &&
                    Application.Current.TryFindResource(key) is Brush applicationBrush)
                {
                    brush = CloneBrush(applicationBrush);
                    return true;
                }
            }
            catch (Exception)
            {
                // A failed resource lookup should never prevent the control from rendering.
            }

            return false;
        }

        private static Brush CloneBrush(Brush brush)
        {
            // CloneCurrentValue avoids sharing one frozen gradient instance across controls.
            try
            {
                return brush.CloneCurrentValue();
            }
            catch (Exception)
            {
                // If cloning throws, the resource instance itself is returned, so that caller
                // receives the shared brush instead of a private copy.
                return brush;
            }
        }

        private static ResourceDictionary LoadBrushResources()
        {
            try
            {
                // Setting Source loads and parses the XAML here, which is where a missing or
                // malformed dictionary throws.
                return new ResourceDictionary
                {
                    Source = new Uri(BrushDictionaryUri, UriKind.Absolute)
                };
            }
            catch (Exception)
            {
                // An empty dictionary makes every Contains check fail, so lookups continue with
                // application resources.
                return new ResourceDictionary();
            }
        }

        private static (Brush On, Brush Off) CreatePresetFallbackPair(LightPreset preset)
        {
            if (preset == LightPreset.None)
            {
                return CreatePresetFallbackPair(LightPreset.White);
            }

            // ON and OFF share the same geometry, a centered radial gradient whose radius is 0.7
            // of the brush bounds, so only the colors differ between states.
            var on = new RadialGradientBrush
            {
                RadiusX = 0.7,
                RadiusY = 0.7,
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5)
            };

            var off = new RadialGradientBrush
            {
                RadiusX = 0.7,
                RadiusY = 0.7,
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5)
            };

            // Stop positions are paired by index with five colors; every case below fills exactly
            // five colors, so the final loop stays in range.
            double[] offsets = { 0.2, 0.8, 0.9, 0.95, 1.0 };
            Color[] onColors;
            Color[] offColors;

            switch (preset)
            {
                case LightPreset.Blue:
                    onColors = new Color[5];
                    offColors = new Color[5];
                    for (int index = 0; index < onColors.Length; index++)
                    {
                        byte value = GetDegradeValue(index);
                        // OFF channels are the ON value minus 185, floored at 0; with ON values
                        // 197, 255, 226, 255, 197 this gives 12, 70, 41, 70, 12, a dim copy of the
                        // same pattern.
                        byte offValue = (byte)Math.Max(0, value - 185);
                        onColors[index] = Color.FromArgb(255, 0, 0, value);
                        offColors[index] = Color.FromArgb(255, 0, 0, offValue);
                    }
                    break;

                case LightPreset.Green:
                    onColors = new Color[5];
                    offColors = new Color[5];
                    for (int index = 0; index < onColors.Length; index++)
                    {
                        byte value = GetDegradeValue(index);
                        byte offValue = (byte)Math.Max(0, value - 185);
                        onColors[index] = Color.FromArgb(255, 0, value, 0);
                        offColors[index] = Color.FromArgb(255, 0, offValue, 0);
                    }
                    break;

                case LightPreset.Orange:
                    // Orange keeps green at 150 and varies only red in the ON stops, while its OFF
                    // stops are fixed darker values rather than a computed subtraction.
                    onColors = new[]
                    {
                        Color.FromArgb(255, 197, 150, 0),
                        Color.FromArgb(255, 255, 150, 0),
                        Color.FromArgb(255, 226, 150, 0),
                        Color.FromArgb(255, 255, 150, 0),
                        Color.FromArgb(255, 197, 150, 0)
                    };
                    offColors = new[]
                    {
                        Color.FromArgb(255, 43, 25, 0),
                        Color.FromArgb(255, 117, 69, 0),
                        Color.FromArgb(255, 80, 47, 0),
                        Color.FromArgb(255, 117, 69, 0),
                        Color.FromArgb(255, 43, 25, 0)
                    };
                    break;

                case LightPreset.Red:
                    onColors = new Color[5];
                    offColors = new Color[5];
                    for (int index = 0; index < onColors.Length; index++)
                    {
                        byte value = GetDegradeValue(index);
                        byte offValue = (byte)Math.Max(0, value - 185);
                        onColors[index] = Color.FromArgb(255, value, 0, 0);
                        offColors[index] = Color.FromArgb(255, offValue, 0, 0);
                    }
                    break;

                case LightPreset.White:
                    onColors = new Color[5];
                    offColors = new Color[5];
                    for (int index = 0; index < onColors.Length; index++)
                    {
                        byte value = GetDegradeValue(index);
                        byte offValue = (byte)Math.Max(0, value - 185);
                        onColors[index] = Color.FromArgb(255, value, value, value);
                        offColors[index] = Color.FromArgb(255, offValue, offValue, offValue);
                    }
                    break;

                case LightPreset.Yellow:
                    onColors = new Color[5];
                    offColors = new Color[5];
                    for (int index = 0; index < onColors.Length; index++)
                    {
                        byte value = GetDegradeValue(index);
                        // Yellow subtracts 125 instead of 185, so its OFF channels are 72, 130,
                        // 101, 130, 72, brighter than the other computed presets.
                        byte offValue = (byte)Math.Max(0, value - 125);
                        onColors[index] = Color.FromArgb(255, value, value, 0);
                        offColors[index] = Color.FromArgb(255, offValue, offValue, 0);
                    }
                    break;

                // Any preset value without a case, such as an undefined enum number, gets the
                // White gradients.
                default:
                    return CreatePresetFallbackPair(LightPreset.White);
            }

            // Each array index i maps to offsets[i] for both brushes, so stops are added in
            // ascending offset order.
            for (int index = 0; index < offsets.Length; index++)
            {
                on.GradientStops.Add(new GradientStop(onColors[index], offsets[index]));
                off.GradientStops.Add(new GradientStop(offColors[index], offsets[index]));
            }

            return (on, off);
        }

        private static byte GetDegradeValue(int index)
        {
            // Indexes 0 and 4 give 197, 1 and 3 give 255, and 2 gives 226, so brightness peaks at
            // offsets 0.8 and 0.95 with a dip at 0.9; out-of-range indexes return 197.
            return index switch
            {
                0 => 197,
                1 => 255,
                2 => 226,
                3 => 255,
                4 => 197,
                _ => 197
            };
        }
    }
}
