/*
 * Hosts phone number entry through a country list and a number field, and keeps the read-only
 * IsValid and NormalizedNumber properties in step with the Text and RegionCode inputs. Both inputs
 * go through OnValueChanged, which may adopt the region detected from an international number,
 * recomputes the status and then raises the bubbling TextChanged event. Validation runs
 * PhoneNumberService.TryNormalize and also rejects an international number whose detected region
 * disagrees with the chosen one. Callers use TryGetValue at commit time to get the normalized
 * number and move focus to whichever field needs correcting.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CoreToolKit.Validation;
using Valrolor.Properties;

namespace Valrolor.UI;

public sealed partial class PhoneNumberBox : UserControl
{
	/// <summary>
	/// These read-only properties are written only through their keys inside UpdateStatus; outside
	/// code can read or bind to them but cannot set them.
	/// </summary>
	private static readonly DependencyPropertyKey IsValidPropertyKey = DependencyProperty.RegisterReadOnly(
		nameof(IsValid), typeof(bool), typeof(PhoneNumberBox), new PropertyMetadata(true));
	private static readonly DependencyPropertyKey NormalizedNumberPropertyKey = DependencyProperty.RegisterReadOnly(
		nameof(NormalizedNumber), typeof(string), typeof(PhoneNumberBox), new PropertyMetadata(string.Empty));

	public static readonly DependencyProperty IsValidProperty = IsValidPropertyKey.DependencyProperty;
	public static readonly DependencyProperty NormalizedNumberProperty = NormalizedNumberPropertyKey.DependencyProperty;

	/// <summary>
	/// Null is coerced to an empty string, so Text is never null.
	/// </summary>
	public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
		nameof(Text), typeof(string), typeof(PhoneNumberBox),
		new FrameworkPropertyMetadata(string.Empty,
			FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
			OnValueChanged,
			(_, value) => value as string ?? string.Empty));

	/// <summary>
	/// Coercion turns null into an empty string and upper-cases the code invariantly, so RegionCode
	/// always holds a non-null, upper-case string.
	/// </summary>
	public static readonly DependencyProperty RegionCodeProperty = DependencyProperty.Register(
		nameof(RegionCode), typeof(string), typeof(PhoneNumberBox),
		new FrameworkPropertyMetadata(string.Empty,
			FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
			OnValueChanged,
			(_, value) => (value as string ?? string.Empty).ToUpperInvariant()));

	public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent(
		nameof(TextChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PhoneNumberBox));

	private bool updating;

	[Category("Données"), Description("Numéro national ou international, sans pays implicite."), DefaultValue("")]
	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value ?? string.Empty);
	}

	[Category("Données"), Description("Code ISO du pays pour la saisie nationale."), DefaultValue("")]
	public string RegionCode
	{
		get => (string)GetValue(RegionCodeProperty);
		set => SetValue(RegionCodeProperty, value ?? string.Empty);
	}

	[Browsable(false)]
	public bool IsValid => (bool)GetValue(IsValidProperty);

	[Browsable(false)]
	public string NormalizedNumber => (string)GetValue(NormalizedNumberProperty);

	public event RoutedEventHandler TextChanged { add => AddHandler(TextChangedEvent, value); remove => RemoveHandler(TextChangedEvent, value); }

	public PhoneNumberBox()
	{
		InitializeComponent();
		// Choices are sorted by their label in the current culture, and each label begins with the
		// region code.
		country.ItemsSource = PhoneNumberService.Regions.Select(static code => new CountryChoice(code))
			.OrderBy(static c => c.Label, StringComparer.CurrentCulture).ToArray();
	}

	/// <summary>
	/// Refreshes the status first so the message matches the result. On failure, focus goes to the
	/// country list when no region is set and the number is not international, and otherwise to the
	/// number field.
	/// </summary>
	public bool TryGetValue(out string value)
	{
		var result = TryNormalize(out value);
		UpdateStatus();
		if (!result)
		{
			if (RegionCode.Length == 0 && !Text.TrimStart().StartsWith("+", StringComparison.Ordinal))
				country.Focus();
			else
				number.Focus();
		}
		return result;
	}

	private static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
	{
		var box = (PhoneNumberBox)sender;
		// The flag stops the nested call, caused by setting RegionCode below, from recomputing and
		// raising a second event. A null status means InitializeComponent has not yet assigned the
		// named elements, so nothing is done.
		if (box.updating || box.status is null) return;
		box.updating = true;
		try
		{
			// pull a valid fully-qualified value into the country so that it displays country and number
			if (args.Property == TextProperty && box.Text.TrimStart().StartsWith("+", StringComparison.Ordinal) &&
				PhoneNumberService.TryNormalize(box.Text, string.Empty, out _, out var detected) &&
				PhoneNumberService.Regions.Contains(detected))
				box.SetCurrentValue(RegionCodeProperty, detected);
			box.UpdateStatus();
		}
		finally { box.updating = false; }
		// The event is raised outside the guarded block, so one external change produces one event
		// even when it also changes RegionCode.
		box.RaiseEvent(new RoutedEventArgs(TextChangedEvent));
	}

	private void UpdateStatus()
	{
		var valid = TryNormalize(out var normalized);
		SetValue(IsValidPropertyKey, valid);
		// NormalizedNumber holds a value only while IsValid is true.
		SetValue(NormalizedNumberPropertyKey, valid ? normalized : string.Empty);
		// An unset region with a non-international number asks for a country; every other failure
		// reports an invalid phone.
		status.Text = IsValid ? string.Empty :
			RegionCode.Length == 0 && !Text.TrimStart().StartsWith("+", StringComparison.Ordinal) ?
				ResDataEntry.ChooseCountry : ResDataEntry.InvalidPhone;
		status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>
	/// Beyond the service's own check, an international number fails when RegionCode is set, the
	/// detected region is one of the listed regions and the two differ; an unlisted detected region
	/// is accepted.
	/// </summary>
	private bool TryNormalize(out string normalized) =>
		PhoneNumberService.TryNormalize(Text, RegionCode, out normalized, out var detected) &&
		(!Text.TrimStart().StartsWith("+", StringComparison.Ordinal) ||
		RegionCode.Length == 0 || !PhoneNumberService.Regions.Contains(detected) || RegionCode == detected);

	private sealed class CountryChoice(string code)
	{
		public string Code { get; } = code;
		/// <summary>
		/// The label reads code, calling code and localized country name; when RegionInfo rejects
		/// the code with ArgumentException, the code stands in for the name.
		/// </summary>
		public string Label { get; } = code + " +" + PhoneNumberService.GetCallingCode(code).ToString(CultureInfo.InvariantCulture) + " · " + (Region(code)?.DisplayName ?? code);
		private static RegionInfo? Region(string code) { try { return new RegionInfo(code); } catch (ArgumentException) { return null; } }
	}
}
