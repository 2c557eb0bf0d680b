/*
 * Edits a postal address through separate fields for the address lines, postal code, city, region
 * and country, and rebuilds a PostalAddress from them on demand. Load fills the fields under a
 * loading flag, so the change handlers do not raise TextChanged for programmatic updates.
 */
#pragma warning disable WPF0041
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CoreToolKit.IO;
using CoreToolKit.Validation;

namespace Valrolor.UI;

public sealed partial class PostalAddressEditor : UserControl
{
	private bool loading;

	public event RoutedEventHandler? TextChanged;

	public PostalAddressEditor()
	{
		InitializeComponent();
		// The list starts with an empty entry that stands for no country, followed by every region
		// sorted by display name.
		country.ItemsSource = new[] { new Country(string.Empty, string.Empty) }.Concat(PhoneNumberService.Regions.Select(code =>
		{
			try { return new Country(code, new RegionInfo(code).DisplayName + " (" + code + ")"); }
			catch (ArgumentException) { return new Country(code, code); }
		}).OrderBy(static c => c.Name, StringComparer.CurrentCulture)).ToArray();
	}

	public void Load(PostalAddress? address, string legacyText)
	{
		loading = true;
		try
		{
			// Without a structured address, the legacy free text goes into the first line and the
			// other fields come from a default PostalAddress.
			var value = address ?? new PostalAddress { AddressLine1 = legacyText ?? string.Empty };
			line1.Text = value.AddressLine1; line2.Text = value.AddressLine2;
			postalCode.Text = value.PostalCode; city.Text = value.City; region.Text = value.Region;
			// Relies on ItemsSource always being a Country array, as set here and in the
			// constructor. An unknown stored code is appended with the code as its name so that it
			// can still be selected.
			var countries = ((Country[])country.ItemsSource).ToArray();
			if (!string.IsNullOrEmpty(value.CountryCode) && !countries.Any(item => item.Code == value.CountryCode))
				country.ItemsSource = countries.Concat(new[] { new Country(value.CountryCode, value.CountryCode) }).ToArray();
			country.SelectedValue = value.CountryCode;
		}
		finally { loading = false; }
	}

	/// <summary>
	/// Country falls back to an empty string when nothing is selected, and the result passes
	/// through Validate before it is returned.
	/// </summary>
	public PostalAddress GetAddress() => new PostalAddress
	{
		AddressLine1 = line1.Text, AddressLine2 = line2.Text, PostalCode = postalCode.Text,
		City = city.Text, Region = region.Text, CountryCode = country.SelectedValue as string ?? string.Empty
	}.Validate();

	private void OnTextChanged(object sender, TextChangedEventArgs e) => Changed();
	private void OnCountryChanged(object sender, SelectionChangedEventArgs e) => Changed();
	/// <summary>
	/// Both the text and selection handlers end up here, and nothing is raised while Load is
	/// filling the fields.
	/// </summary>
	private void Changed()
	{
		if (!loading) TextChanged?.Invoke(this, new RoutedEventArgs());
	}

	private sealed class Country(string code, string name)
	{
		public string Code { get; } = code;
		public string Name { get; } = name;
	}
}
