/*
 * Keeps per-OpcItem UI bookkeeping in a weak table and uses it to wire WPF elements to items:
 * BindTextBox shows a value, or a property path or array element inside it, in a TextBox and
 * writes edited text back on Tab; AttachControl runs a callback on Loaded and on value events;
 * AddControl tracks elements whose visibility sets the item's displayed flag. Every subscription
 * is stored with its handler so the matching Remove or Detach method can unsubscribe that exact
 * delegate. Unloading an element drops it from tracking, and disposing the item removes all its
 * elements and its state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Threading;
using static CoreToolKit.Com.OpcUa.OpcUaClient;
using CoreToolKit.Logging;
using CoreToolKit.Com.OpcUa.Resources;

namespace Valrolor.OPC_UA
{
	/// <summary>
	/// Centralise les opérations UI liées aux OpcItem (textboxes, visibilité, tracking de contrôles et
	/// cycle de vie) afin de mieux gérer les items qui peuvent ne pas avoir le temps de se monter.
	/// </summary>
	public static class OpcItemUiExtensions
	{
		/// <summary>
		/// Handlers and bindings for one item, each dictionary keyed by the element it was
		/// registered on so it can be unsubscribed later.
		/// </summary>
		private sealed class OpcItemUiState
		{
			/// <summary>
			/// Property path per bound TextBox; the value is null when the whole item value is
			/// shown.
			/// </summary>
			public Dictionary<TextBox, string> TextBoxBindings { get; } = new();

			public Dictionary<TextBox, OpcItem.ValueEventHandler> TextBoxUpdateHandlers { get; } = new();

			public Dictionary<TextBox, KeyEventHandler> TextBoxKeyHandlers { get; } = new();

			public Dictionary<TextBox, KeyboardFocusChangedEventHandler> TextBoxLostFocusHandlers { get; } = new();

			/// <summary>
			/// Elements whose IsVisible decides the item's displayed flag; a list kept free of
			/// duplicates by AddControl.
			/// </summary>
			public List<FrameworkElement> TrackedControls { get; } = new();

			public Dictionary<FrameworkElement, DependencyPropertyChangedEventHandler> VisibilityHandlers { get; } = new();

			public Dictionary<FrameworkElement, RoutedEventHandler> UnloadedHandlers { get; } = new();

			/// <summary>
			/// Keyed by element and callback together, so one element can carry several distinct
			/// callbacks and re-attaching the same pair replaces the earlier handlers.
			/// </summary>
			public Dictionary<(FrameworkElement element, Action setter), AttachControlHandlers> AttachControlHandlers { get; } = new();
		}

		/// <summary>
		/// Holds the four delegates subscribed by AttachControl so DetachControl can remove them;
		/// the two value handlers are null when that event was not requested.
		/// </summary>
		private sealed class AttachControlHandlers
		{
			public AttachControlHandlers(RoutedEventHandler loadedHandler, OpcItem.ValueEventHandler? valueChangedHandler, OpcItem.ValueEventHandler? valueReadHandler, RoutedEventHandler unloadedHandler)
			{
				LoadedHandler = loadedHandler;
				ValueChangedHandler = valueChangedHandler;
				ValueReadHandler = valueReadHandler;
				UnloadedHandler = unloadedHandler;
			}

			public RoutedEventHandler LoadedHandler { get; }

			public RoutedEventHandler UnloadedHandler { get; }

			public OpcItem.ValueEventHandler? ValueChangedHandler { get; }

			public OpcItem.ValueEventHandler? ValueReadHandler { get; }
		}

		/// <summary>
		/// Weakly keyed, so this table alone does not keep an item alive; entries are also removed
		/// explicitly when the item raises Disposing.
		/// </summary>
		private static readonly ConditionalWeakTable<OpcItem, OpcItemUiState> States = new();
		/// <summary>
		/// Shared by all bindings; set only while ManageFocus clears keyboard focus, to suppress
		/// the lost-focus refresh during that call.
		/// </summary>
		private static bool ignoreLostFocus = false;

		/// <summary>
		/// Relie une TextBox WPF à un <see cref="OpcItem"/> pour afficher et synchroniser sa valeur.
		/// </summary>
		public static void BindTextBox(
			this OpcItem item,
			TextBox textBox,
			string? propertyPath = null)
		{
			if (item is null)
				throw new ArgumentNullException(nameof(item));

			if (textBox is null)
				throw new ArgumentNullException(nameof(textBox));

			// Blank or whitespace paths are treated as no path, so the whole item value is
			// displayed and written.
			propertyPath = string.IsNullOrWhiteSpace(propertyPath) ? null : propertyPath;
			
			// Rebinding the same TextBox first unsubscribes the previous handlers, so events never
			// fire twice for one box.
			RemoveBindTextBox(item, textBox);

			OpcItemUiState state = GetOrCreateState(item);
			// Value changes may arrive off the UI thread; the update is run synchronously on the
			// TextBox's dispatcher at Render priority.
			OpcItem.ValueEventHandler valueChangedHandler = (_, _) =>
			{
				if (textBox.Dispatcher is not null)
				{
					textBox.Dispatcher.Invoke(() =>
						UpdateTextBox(item, textBox, propertyPath), DispatcherPriority.Render);
					return;
				}

				UpdateTextBox(item, textBox, propertyPath);
			};

			KeyEventHandler focusHandler = (_, args) =>
			{
				ManageFocus(item, textBox, args, propertyPath);
			};

			// Leaving the box redisplays the item value, discarding unsent typed text, unless
			// ManageFocus is the one moving focus.
			KeyboardFocusChangedEventHandler lostFocusHandler = (_, _) =>
			{
				if (!ignoreLostFocus)
					UpdateTextBox(item, textBox, propertyPath);
			};

			state.TextBoxBindings[textBox] = propertyPath!;
			state.TextBoxUpdateHandlers[textBox] = valueChangedHandler;
			state.TextBoxKeyHandlers[textBox] = focusHandler;
			state.TextBoxLostFocusHandlers[textBox] = lostFocusHandler;

			item.ValueChanged += valueChangedHandler;
			textBox.KeyDown += focusHandler;
			textBox.LostKeyboardFocus += lostFocusHandler;

			// The TextBox is also tracked as a display control, so its visibility drives the
			// item's displayed flag and unloading it removes the binding.
			item.AddControl((FrameworkElement)textBox);

			// Shows the current value right away instead of waiting for the next change.
			UpdateTextBox(item, textBox, propertyPath);
		}

		/// <summary>
		/// Supprime un lien entre une TextBox et un <see cref="OpcItem"/>.
		/// </summary>
		public static void RemoveBindTextBox(this OpcItem item, TextBox textBox)
		{
			if (item is null)
				throw new ArgumentNullException(nameof(item));

			if (textBox is null)
				return;

			// No state means nothing was ever bound for this item, so there is nothing to
			// unsubscribe.
			if (!TryGetState(item, out OpcItemUiState state))
				return;

			if (state.TextBoxUpdateHandlers.TryGetValue(textBox, out OpcItem.ValueEventHandler? valueChangedHandler))
			{
				item.ValueChanged -= valueChangedHandler;
				state.TextBoxUpdateHandlers.Remove(textBox);
			}

			if (state.TextBoxKeyHandlers.TryGetValue(textBox, out KeyEventHandler? focusHandler))
			{
				textBox.KeyDown -= focusHandler;
				state.TextBoxKeyHandlers.Remove(textBox);
			}

			if (state.TextBoxLostFocusHandlers.TryGetValue(textBox, out KeyboardFocusChangedEventHandler? lostFocusHandler))
			{
				textBox.LostKeyboardFocus -= lostFocusHandler;
				state.TextBoxLostFocusHandlers.Remove(textBox);
			}

			state.TextBoxBindings.Remove(textBox);
		}

		/// <summary>
		/// Enregistre un contrôle qui dépend visuellement du <see cref="OpcItem"/>.
		/// La visibilité et le cycle de vie du contrôle influencent <see cref="OpcItem.IsDisplayed"/>.
		/// </summary>
		public static void AddControl(this OpcItem item, Control control)
		{
			if (item is null)
				throw new ArgumentNullException(nameof(item));

			if (control is null)
				throw new ArgumentNullException(nameof(control));

			item.AddControl((FrameworkElement)control);
		}

		/// <summary>
		/// Enregistre un élément WPF qui dépend visuellement du <see cref="OpcItem"/>.
		/// </summary>
		public static void AddControl(this OpcItem item, FrameworkElement element)
		{
			if (item is null)
				throw new ArgumentNullException(nameof(item));

			if (element is null)
				throw new ArgumentNullException(nameof(element));

			OpcItemUiState state = GetOrCreateState(item);
			// Handlers are subscribed only on first registration; repeated calls just refresh the
			// displayed flag.
			if (!state.TrackedControls.Contains(element))
			{
				state.TrackedControls.Add(element);

				DependencyPropertyChangedEventHandler visibilityHandler = (_, _) => RefreshDisplayState(item);
				// sender is the unloaded element itself, so unloading removes it from tracking and
				// with it any TextBox binding and AttachControl callbacks.
				RoutedEventHandler unloadedHandler = (sender, _) => item.RemoveControl(sender);

				state.VisibilityHandlers[element] = visibilityHandler;
				state.UnloadedHandlers[element] = unloadedHandler;

				element.IsVisibleChanged += visibilityHandler;
				element.Unloaded += unloadedHandler;
			}

			// Recomputed on every call, since the new element may already be visible.
			RefreshDisplayState(item);
		}

		/// <summary>
		/// Retire un contrôle (<see cref="Control"/> ou <see cref="FrameworkElement"/>)
		/// du suivi de l'item.
		/// </summary>
		/// <param name="item">Item OPC concerné.</param>
		/// <param name="control">Contrôle à retirer.</param>
		public static void RemoveControl(this OpcItem item, object control)
		{
			if (item is null)
				throw new ArgumentNullException(nameof(item));

			if (!TryGetState(item, out OpcItemUiState state))
				return;

			// Objects that are not FrameworkElement still trigger a display refresh but change
			// nothing else.
			if (control is FrameworkElement element)
			{
				if (state.VisibilityHandlers.TryGetValue(element, out DependencyPropertyChangedEventHandler? visibilityHandler))
				{
					element.IsVisibleChanged -= visibilityHandler;
					state.VisibilityHandlers.Remove(element);
				}

				if (state.UnloadedHandlers.TryGetValue(element, out RoutedEventHandler? unloadedHandler))
				{
					element.Unloaded -= unloadedHandler;
					state.UnloadedHandlers.Remove(element);
				}

				// attachements automatiques (AttachControl / DetachControl)
				foreach ((FrameworkElement, Action) key in state.AttachControlHandlers.Keys.Where(key => key.Item1 == element).ToList())
					item.DetachControl(key.Item1, key.Item2);

				// Removed last so the refresh below no longer counts this element.
				state.TrackedControls.Remove(element);
			}

			if (control is TextBox textBox)
				item.RemoveBindTextBox(textBox);

			RefreshDisplayState(item, state);
		}

		/// <summary>
		/// Attache un élément WPF à un <see cref="OpcItem"/> générique (hors texte) afin de
		/// suivre les événements Loaded/Unloaded et de mettre en place un callback appelé
		/// lors de la réception d'une valeur.
		/// </summary>
		public static void AttachControl(
			this OpcItem item,
			FrameworkElement targetElement,
			Action actionOnTargetElement,
			bool setValueOnLoaded = true,
			bool onValueChanged = true,
			bool onValueReaded = false)
		{
			if (item is null)
				throw new ArgumentNullException(nameof(item));

			if (targetElement is null)
				throw new ArgumentNullException(nameof(targetElement));

			if (actionOnTargetElement is null)
				throw new ArgumentNullException(nameof(actionOnTargetElement));

			// désabonne l'élément s'il est déjà enregistré sur cette item (cas d'une ré-attache).
			item.DetachControl(targetElement, actionOnTargetElement);

			// Tracks the element for the displayed flag; AddControl ignores an element already
			// tracked.
			item.AddControl(targetElement);

			OpcItemUiState state = GetOrCreateState(item);
			(FrameworkElement, Action) keyAction = (targetElement, actionOnTargetElement);

			// Runs the callback each time the element is loaded, provided the item already has a
			// value.
			RoutedEventHandler loadedHandler = (_, _) =>
			{
				if (setValueOnLoaded && item.Value is not null)
					actionOnTargetElement();
			};

			OpcItem.ValueEventHandler? valueChangedHandler = null;
			if (onValueChanged)
			{
				// Queued asynchronously at Loaded priority on the element's dispatcher, so the
				// value event does not wait for the UI update.
				valueChangedHandler = (_, _) => targetElement.Dispatcher.BeginInvoke(actionOnTargetElement, DispatcherPriority.Loaded);
				item.ValueChanged += valueChangedHandler;
			}

			OpcItem.ValueEventHandler? valueReadHandler = null;
			if (onValueReaded)
			{
				valueReadHandler = (_, _) => targetElement.Dispatcher.BeginInvoke(actionOnTargetElement, DispatcherPriority.Loaded);
				item.ValueRead += valueReadHandler;
			}

			// Unloading removes all four handlers for this pair; re-attaching is needed if the
			// element is loaded again.
			RoutedEventHandler unloadedHandler = (_, _) => item.DetachControl(targetElement, actionOnTargetElement);

			state.AttachControlHandlers[keyAction] = new AttachControlHandlers(loadedHandler, valueChangedHandler, valueReadHandler, unloadedHandler);

			targetElement.Loaded += loadedHandler;
			targetElement.Unloaded += unloadedHandler;

			// An element already loaded will not raise Loaded again, so the initial callback is
			// run here instead.
			if (targetElement.IsLoaded && setValueOnLoaded && item.Value is not null)
				actionOnTargetElement();
		}

		/// <summary>
		/// Détache les callbacks d'un élément WPF préalablement attaché avec <see cref="AttachControl"/>.
		/// </summary>
		public static void DetachControl(
			this OpcItem item,
			FrameworkElement targetElement,
			Action actionOnTargetElement)
		{
			if (item is null)
				throw new ArgumentNullException(nameof(item));

			if (targetElement is null || actionOnTargetElement is null)
				return;

			if (!TryGetState(item, out OpcItemUiState state))
				return;

			(FrameworkElement, Action) keyAction = (targetElement, actionOnTargetElement);
			// The key matches only the same element with an equal delegate; a different Action
			// leaves the entry untouched.
			if (!state.AttachControlHandlers.TryGetValue(keyAction, out AttachControlHandlers? handlers))
				return;

			if (handlers.LoadedHandler is not null)
				targetElement.Loaded -= handlers.LoadedHandler;

			if (handlers.UnloadedHandler is not null)
				targetElement.Unloaded -= handlers.UnloadedHandler;

			if (handlers.ValueChangedHandler is not null)
				item.ValueChanged -= handlers.ValueChangedHandler;

			if (handlers.ValueReadHandler is not null)
				item.ValueRead -= handlers.ValueReadHandler;

			state.AttachControlHandlers.Remove(keyAction);
		}

		/// <summary>
		/// Items with no UI state have no visible control, so they are marked not displayed.
		/// </summary>
		private static void RefreshDisplayState(OpcItem item)
		{
			if (!TryGetState(item, out OpcItemUiState state))
			{
				item.SetDisplayed(false);
				return;
			}

			RefreshDisplayState(item, state);
		}

		private static void RefreshDisplayState(OpcItem item, OpcItemUiState state)
		{
			// The item counts as displayed while at least one tracked element is visible; zero
			// tracked elements gives false.
			bool anyControlVisible = state.TrackedControls.Count > 0
				&& state.TrackedControls.Any(control => control.IsVisible);

			item.SetDisplayed(anyControlVisible);
		}

		/// <summary>
		/// Formats the bound value with the current culture, empty for null, and writes it unless
		/// the user is editing.
		/// </summary>
		private static void UpdateTextBox(OpcItem item, TextBox textBox, string? propertyPath)
		{
			string text;
			object? valueForBinding = GetValueForBinding(item, propertyPath);
			if (valueForBinding is null)
				text = string.Empty;
			else if (valueForBinding is IFormattable formattable)
				text = formattable.ToString(null, CultureInfo.CurrentCulture);
			else
				text = valueForBinding.ToString() ?? string.Empty;

			// Skipped while the box has keyboard focus so incoming values do not overwrite text
			// being typed.
			if (textBox.IsKeyboardFocused)
				return;

			if(textBox.CheckAccess())
			{
				textBox.Text = text;
				return;
			}

			textBox.Dispatcher.Invoke(() => textBox.Text = text, DispatcherPriority.Render);
		}

		/// <summary>
		/// Tab writes the typed text into the item value by one of three routes (whole value, array
		/// element, nested property) and queues it for writing; Enter only drops focus.
		/// </summary>
		private static void ManageFocus(OpcItem item, TextBox textBox, KeyEventArgs keyEventArgs, string? propertyPath)
		{
			if (keyEventArgs.Key == Key.Tab)
			{
				try
				{
					if (string.IsNullOrEmpty(propertyPath))
					{
						// Conversion target is the server-declared type, else the runtime type of
						// the current value; with neither, the raw text is assigned.
						Type? targetType = item.ServerValueType ?? item.Value?.GetType();
						object? converted = targetType is not null
							? ConvertTextToTargetType(textBox.Text, targetType)
							: textBox.Text;
						item.Value = converted;
					} else if (Regex.IsMatch(propertyPath, @"\(.*\)$"))
					{
						// Same path resolution as GetValueForBinding: the array is the item value
						// itself when the path is only parentheses, such as "(3)", otherwise the
						// property before them.
						object? arrayValue = string.IsNullOrEmpty(Regex.Replace(propertyPath, @"\([^()]*\)", string.Empty))
							? item.Value
							: GetValueProperty(item.Value, Regex.Replace(propertyPath, @"\(.*\)$", string.Empty));
						if (arrayValue is Array array)
						{
							// The array element is replaced in place inside the existing value
							// object.
							int[] indexes = ExtractArrayIndexes(propertyPath);
							ApplyArrayValue(array, indexes, textBox.Text);
						}
					}
					else
					{
						SetValueProperty(item, propertyPath, textBox.Text);
					}
					// Queued in every branch; for array and property paths this is the whole
					// mutated value object.
					item.EnqueuePendingWriteValue(item.Value);
				}
				catch (Exception ex)
				{
					// Conversion and reflection failures are logged at Critical level instead of
					// propagating to the key handler.
					item.Binding.Logs.LogEvent(string.Format(CultureInfo.CurrentCulture, OpcUaClientResources.ErrorControlBindingUpdate, ex.Message), LogLevel.Critical);
				}
				finally
				{
					// ClearFocus raises LostKeyboardFocus synchronously; the flag stops that
					// handler from refreshing, and the single refresh happens just below.
					ignoreLostFocus = true;
					Keyboard.ClearFocus();
					ignoreLostFocus = false;

					// réaffiche la valeur OPC après validation pour que Tab reflète la valeur canonique.
					UpdateTextBox(item, textBox, propertyPath);
				}
			}
			else if (keyEventArgs.Key == Key.Enter)
			{
				// Enter writes nothing: losing focus makes the lost-focus handler redisplay the
				// item value.
				Keyboard.ClearFocus();
			}
		}

		/// <summary>
		/// Resolves the displayed value: e.g. "Data.Values(2,3)" strips "(2,3)", reads property
		/// chain Data.Values, then returns element [2,3] of that array.
		/// </summary>
		private static object? GetValueForBinding(OpcItem item, string? propertyPath)
		{
			if (string.IsNullOrEmpty(propertyPath))
			{
				return item.Value;
			}

			// If removing every parenthesised group leaves nothing, the path only indexes the item
			// value; the second pattern removes everything from the first '(' to a closing ')' at
			// the end.
			object? value = string.IsNullOrEmpty(Regex.Replace(propertyPath, @"\([^()]*\)", string.Empty))
				? item.Value
				: GetValueProperty(item.Value, Regex.Replace(propertyPath, @"\(.*\)$", string.Empty));

			if (value is Array array)
			{
				int[] indexes = ExtractArrayIndexes(propertyPath);
				return array.GetValue(indexes);
			}

			return value;
		}

		/// <summary>
		/// Walks a dot-separated chain of public properties; a missing property or a null along the
		/// way yields null rather than an exception.
		/// </summary>
		private static object? GetValueProperty(object? source, string propertyPath)
		{
			if (source is null || string.IsNullOrWhiteSpace(propertyPath))
				return source;

			string[] members = propertyPath.Split('.', StringSplitOptions.None);
			object? value = source;

			foreach (string member in members)
			{
				if (value is null)
					return null;

				PropertyInfo? property = value.GetType().GetProperty(member);
				if (property is null)
					return null;

				value = property.GetValue(value);
			}

			return value;
		}

		/// <summary>
		/// Walks all members but the last, then sets the last property on the object reached; any
		/// null or missing member makes the call do nothing.
		/// </summary>
		private static void SetValueProperty(OpcItem item, string? propertyPath, object? newValue)
		{
			if (item.Value is null || string.IsNullOrWhiteSpace(propertyPath))
				return;

			string[] members = propertyPath!.Split('.', StringSplitOptions.None);
			object? target = item.Value;

			for (int i = 0; i < members.Length - 1; i++)
			{
				if (target is null)
					return;

				PropertyInfo? intermediate = target.GetType().GetProperty(members[i]);
				if (intermediate is null)
					return;

				target = intermediate.GetValue(target);
			}

			if (target is null)
				return;

			string finalMember = members[^1];
			PropertyInfo? propertyInfo = target.GetType().GetProperty(finalMember);
			if (propertyInfo is null)
				return;

			// The value is turned back into text and converted to the final property's declared
			// type.
			object? converted = ConvertTextToTargetType(Convert.ToString(newValue, CultureInfo.CurrentCulture) ?? string.Empty, propertyInfo.PropertyType);
			propertyInfo.SetValue(target, converted);
		}

		/// <summary>
		/// Converts typed text to the target type; blank text gives null for nullable and reference
		/// types, an empty string for string, or the default value for other value types.
		/// </summary>
		private static object? ConvertTextToTargetType(string text, Type targetType)
		{
			// si la valeur est nulle côté serveur, on tolère null côté TextBox vide
			Type? nullableUnderlyingType = Nullable.GetUnderlyingType(targetType);
			Type underlyingType = nullableUnderlyingType ?? targetType;

			if (string.IsNullOrWhiteSpace(text))
			{
				if (nullableUnderlyingType is not null)
					return null;

				if (underlyingType == typeof(string))
					return string.Empty;

				if (!underlyingType.IsValueType)
					return null;

				// Default instance, e.g. 0 for int or false for bool.
				return Activator.CreateInstance(underlyingType);
			}

			try
			{
				// Numbers are taken from the first numeric run in the text; Convert.ChangeType
				// rounds for integer targets, so "12,7" with a comma culture gives 13 for an int.
				if (IsNumericType(underlyingType))
				{
					double? num = ExtractNumericValue(text);
					if (num == null)
						throw new InvalidOperationException(OpcUaClientResources.ErrorInvalidNumericInput);
					return Convert.ChangeType(num, underlyingType, CultureInfo.CurrentCulture);
				}

				// Enum names are matched case-insensitively; numeric strings are also accepted by
				// Enum.Parse.
				if (underlyingType.IsEnum)
					return Enum.Parse(underlyingType, text, ignoreCase: true);

				if (underlyingType == typeof(string))
					return text;

				return Convert.ChangeType(text, underlyingType, CultureInfo.CurrentCulture);
			}
			catch (Exception ex)
			{
				// Every failure, including the invalid numeric input above, surfaces as
				// InvalidOperationException with the original as inner exception.
				throw new InvalidOperationException(ex.Message, ex);
			}
		}

		/// <summary>
		/// Extrait la première valeur numérique rencontrée dans une chaîne,
		/// en utilisant le séparateur décimal de la culture courante.
		/// </summary>
		private static double? ExtractNumericValue(string input)
		{
			// récupère le séparateur décimal de la culture (ex : "," ou ".")
			string decimalSep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

			// regex : signe négatif optionnel (celui de la culture ou '-'), un ou plusieurs chiffres, suivi optionnellement d'un séparateur + chiffres
			string pattern = $@"((?:{Regex.Escape(CultureInfo.CurrentCulture.NumberFormat.NegativeSign)}|-)?\d+({Regex.Escape(decimalSep)}\d+)?)";

			// Example with a comma culture: "Temp -12,5 °C" matches "-12,5" and returns -12.5;
			// text with no digits returns null.
			var match = Regex.Match(input, pattern);

			if (match.Success && double.TryParse(match.Value, NumberStyles.Any, CultureInfo.CurrentCulture, out double value))
				return value;

			return null;
		}


		/// <summary>
		/// True only for the eleven integral and floating-point type codes; Boolean, Char and
		/// DateTime are excluded.
		/// </summary>
		private static bool IsNumericType(Type type)
		{
			TypeCode typeCode = Type.GetTypeCode(type);
			switch (typeCode)
			{
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return true;
				default:
					return false;
			}
		}

		private static void ApplyArrayValue(Array array, int[] indices, string text)
		{
			if (indices.Length == 0)
				return;

			// The conversion type is taken from the element currently stored, falling back to the
			// array's element type.
			Type targetType = array.GetValue(indices)?.GetType()
				?? array.GetType().GetElementType()
				?? typeof(object);

			object? converted = ConvertTextToTargetType(text, targetType);
			array.SetValue(converted, indices);
		}

		/// <summary>
		/// Collects integers from every parenthesised group in order, e.g. "Values(1, 2)(3)" gives
		/// [1, 2, 3]; surrounding spaces are accepted, and non-numeric text throws FormatException.
		/// </summary>
		private static int[] ExtractArrayIndexes(string propertyPath)
		{
			return Regex.Matches(propertyPath, @"\([^()]*\)")
				.Cast<Match>()
				.SelectMany(match => match.Value.Trim('(', ')').Split(',', StringSplitOptions.RemoveEmptyEntries))
				.Select(index => int.Parse(index, CultureInfo.InvariantCulture))
				.ToArray();
		}



		/// <summary>
		/// Creating state also subscribes to Disposing once per item, so the state is cleaned up
		/// with the item.
		/// </summary>
		private static OpcItemUiState GetOrCreateState(OpcItem item)
		{
			if (!States.TryGetValue(item, out OpcItemUiState? state))
			{
				state = new OpcItemUiState();
				States.Add(item, state);
				item.Disposing += ItemOnDisposing;
			}

			return state;
		}

		private static bool TryGetState(OpcItem item, out OpcItemUiState state)
		{
			return States.TryGetValue(item, out state!);
		}

		/// <summary>
		/// Removes every tracked element through RemoveControl, which unsubscribes the element,
		/// TextBox and AttachControl handlers, then forgets the item.
		/// </summary>
		private static void ItemOnDisposing(object? sender, EventArgs e)
		{
			if (sender is not OpcItem item)
				return;

			if (!States.TryGetValue(item, out OpcItemUiState? state))
				return;

			// Iterates over a copy because RemoveControl removes from TrackedControls.
			foreach (FrameworkElement control in state.TrackedControls.ToList())
				item.RemoveControl(control);

			States.Remove(item);
			item.Disposing -= ItemOnDisposing;
		}

		public delegate void Setter();
	}
}
