/*
 * Declares a lookless header control with a title, an optional icon object and an optional
 * template for that icon, all as dependency properties for its themed style to bind to. The
 * attributes on the wrappers only feed designer property grids.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Valrolor.UI;

public class PageHeader : ContentControl
{
	/// <summary>
	/// Defaults to an empty string, which matches the DefaultValue attribute on the wrapper, so
	/// designers treat an empty title as unchanged.
	/// </summary>
	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
		nameof(Title), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty));

	public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
		nameof(Icon), typeof(object), typeof(PageHeader), new PropertyMetadata(null));

	public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register(
		nameof(IconTemplate), typeof(DataTemplate), typeof(PageHeader), new PropertyMetadata(null));

	static PageHeader()
	{
		// Makes the control pick up the style keyed on PageHeader, which supplies its template;
		// without this line, the ContentControl style would be used.
		DefaultStyleKeyProperty.OverrideMetadata(typeof(PageHeader), new FrameworkPropertyMetadata(typeof(PageHeader)));
	}

	[Category("Données"), Description("Titre de la page, traduit par l'application."), DefaultValue("")]
	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	[Category("Apparence"), Description("Icône facultative de la page."), DefaultValue(null)]
	public object? Icon
	{
		get => GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	[Category("Apparence"), Description("Modèle facultatif de l'icône."), DefaultValue(null)]
	public DataTemplate? IconTemplate
	{
		get => (DataTemplate?)GetValue(IconTemplateProperty);
		set => SetValue(IconTemplateProperty, value);
	}
}
