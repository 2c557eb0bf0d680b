namespace Valrolor.UI;

using Valrolor.Converters;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

/// <summary>
/// Control for entering numeric values in a text box with optional limits by keyboard or script.
/// </summary>
/// <remarks>
/// Allows for setting a range of values, with optional locking to those limits. If the value is out of bounds, the text box will be highlighted.
/// Supports different types of numeric inputs (integer or decimal).
/// </remarks>
public class TextBoxNumeric: TextBox
{
    private ToolTip toolTipInfo;
    private readonly SolidColorBrush originalColor;
    private DispatcherTimer timer;
    private EventHandler timerTickHandler;
    private bool applyThreshold;
    private bool textControlLockEvent;
    private bool inputAvailable;

    /// <summary>
    /// Gets or sets whether to preserve the decimal text with optional unit.
    /// The parent must validate the bounds. 
    /// It's for handling the parent must handle the validation of the bounds..
    /// </summary>
    [Category("Comportement")]
    [Description("Conserve le texte décimal exact ; le consommateur valide les limites sans conversion double.")]
    [DefaultValue(false)]
    public bool PreserveDecimalText
    {
        get => (bool)GetValue(PreserveDecimalTextProperty);
        set => SetValue(PreserveDecimalTextProperty, value);
    }

    /// <summary>
    /// Identifies the Valrolor.UI.TextBoxNumeric.PreserveDecimalText dependency property.
    /// </summary>
    /// <value>bool</value>
    public static readonly DependencyProperty PreserveDecimalTextProperty = DependencyProperty.Register(
            nameof(PreserveDecimalText),
            typeof(bool),
            typeof(TextBoxNumeric),
            new PropertyMetadata(false, OnPreserveDecimalTextChanged));

    /// <summary>
    /// Gets or sets the lower bound of the numeric input.
    /// </summary>
    [Category("Paramètres")]
    [Description("Obtient ou définit la limite inférieure pour la saisie numérique.")]
    public double LowerBound
    {
        get => (double)GetValue(LowerBoundProperty);
        set => SetValue(LowerBoundProperty, value);
    }

    /// <summary>
    /// Gets or sets the upper bound of the numeric input.
    /// </summary>
    [Category("Paramètres")]
    [Description("Obtient ou définit la limite supérieure pour la saisie numérique.")]
    public double UpperBound
    {
        get => (double)GetValue(UpperBoundProperty);
        set => SetValue(UpperBoundProperty, value);
    }

    /// <summary>
    /// Gets or sets the color used to highlight invalid input.
    /// </summary>
    [Category("Paramètres")]
    [Description("Obtient ou définit la couleur utilisée pour la surbrillance des entrées invalides.")]
    public Color HighlightColor
    {
        get => (Color)GetValue(HighlightColorProperty);
        set => SetValue(HighlightColorProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the highlight persists after validation.
    /// </summary>
    [Category("Paramètres")]
    [Description("Obtient ou définit si la surbrillance doit persister après la validation.")]
    public bool StayInHighlight
    {
        get => (bool)GetValue(StayInHighlightProperty);
        set => SetValue(StayInHighlightProperty, value);
    }

    /// <summary>
    /// Gets or sets whether only integer values are allowed.
    /// </summary>
    [Category("Paramètres")]
    [Description("Détermine si seules les valeurs entières sont autorisées.")]
    public bool IsInteger
    {
        get => (bool)GetValue(IsIntegerProperty);
        set => SetValue(IsIntegerProperty, value);
    }

    /// <summary>
    /// Gets or sets the unit displayed after the numeric value.
    /// </summary>
    [Category("Paramètres")]
    [Description("Obtient ou définit l&apos;unité de mesure affichée avec la valeur numérique.")]
    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    /// <summary>
    /// Gets or sets whether values are locked to the defined bounds.
    /// </summary>
    [Category("Paramètres")]
    [Description("Verrouille les valeurs dans les limites définies si activé.")]
    public bool LockValueToThreshold
    {
        get => (bool)GetValue(LockValueToThresholdProperty);
        set => SetValue(LockValueToThresholdProperty, value);
    }

    /// <summary>
    /// Gets or sets the current numeric value of the control.
    /// </summary>
    [Category("Paramètres")]
    [Description("Obtient ou définit la valeur numérique actuelle du contrôle.")]
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Gets or sets the format string used to display the numeric value.
    /// </summary>
    [Category("Paramètres")]
    [Description("Obtient ou définit le format de chaîne utilisé pour afficher la valeur numérique.")]
    public string StringFormat
    {
        get => (string)GetValue(StringFormatProperty);
        set => SetValue(StringFormatProperty, value);
    }

    public static readonly DependencyProperty LowerBoundProperty = DependencyProperty.Register(
            nameof(LowerBound),
            typeof(double),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(0d,
                (sender,args) => ((TextBoxNumeric)sender).OnLowerBoundChanged((double)args.OldValue,(double)args.NewValue)));

    public static readonly DependencyProperty UpperBoundProperty = DependencyProperty.Register(
            nameof(UpperBound),
            typeof(double),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(0d,
                (sender,args) => ((TextBoxNumeric)sender).OnUpperBoundChanged((double)args.OldValue,(double)args.NewValue)));

    public static readonly DependencyProperty HighlightColorProperty = DependencyProperty.Register(
            nameof(HighlightColor),
            typeof(Color),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(default(Color)));

    public static readonly DependencyProperty StayInHighlightProperty = DependencyProperty.Register(
            nameof(StayInHighlight),
            typeof(bool),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty IsIntegerProperty = DependencyProperty.Register(
            nameof(IsInteger),
            typeof(bool),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
            nameof(Unit),
            typeof(string),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata("",
                (sender,args) => ((TextBoxNumeric)sender).OnUnitChanged((string)args.OldValue,(string)args.NewValue)));

    public static readonly DependencyProperty LockValueToThresholdProperty = DependencyProperty.Register(
            nameof(LockValueToThreshold),
            typeof(bool),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(double.NaN,
                (sender,args) => ((TextBoxNumeric)sender).OnValueChanged((double)args.OldValue,(double)args.NewValue)));

    public static readonly DependencyProperty StringFormatProperty = DependencyProperty.Register(
            nameof(StringFormat),
            typeof(string),
            typeof(TextBoxNumeric),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Parses the text as a decimal according to the culture's decimal separators and grouping separators.
    /// </summary>
    /// <param name="text">The text to parse.</param>
    /// <param name="culture">The culture defining the decimal and grouping separators.</param>
    /// <param name="value">The parsed decimal value if successful; otherwise, zero.</param>
    /// <returns>True if the parsing is successful; otherwise, false.</returns>
    public static bool TryReadDecimalText(string text,CultureInfo culture,out decimal value)
    {
        // A null culture throws, while null text is read as empty.
        if (culture == null) throw new ArgumentNullException(nameof(culture));
        return DecimalTextConverter.TryRead(
            NormalizeDecimalText(text ?? string.Empty,culture),
            culture,out value);
    }

    private static string NormalizeDecimalText(string text,CultureInfo culture)
    {
        // Both ',' and '.' become the culture's decimal separator, so either key works in any
        // region. For example, in fr-FR "1.5" becomes "1,5". A comma typed as a grouping mark also
        // becomes a decimal separator.
        return text
            .Replace(",",culture.NumberFormat.NumberDecimalSeparator)
            .Replace(".",culture.NumberFormat.NumberDecimalSeparator);
    }

    private static void OnPreserveDecimalTextChanged(DependencyObject source,DependencyPropertyChangedEventArgs args)
    {
        var control = (TextBoxNumeric)source;
        control.StopTimer();
        control.applyThreshold = false;
        // inputAvailable becomes true only when the mode is switched on and the current text
        // already reads as a decimal. Switching the mode off leaves it false until the next text
        // change.
        control.inputAvailable = (bool)args.NewValue && TextBoxNumeric.TryReadDecimalText(control.Text,CultureInfo.CurrentCulture,out _);
    }

    private void InsertDecimalText(string text)
    {
        var insert = NormalizeDecimalText(text,CultureInfo.CurrentCulture);
        // Validation runs on the whole text as it would look after the edit, not on the inserted
        // piece alone.
        var candidate = this.Text.Remove(this.SelectionStart,this.SelectionLength).Insert(this.SelectionStart,insert);
        var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // One leading sign is allowed and stripped before the checks. A lone sign or a lone
        // separator therefore passes, so partial input can be typed.
        var sign = candidate.StartsWith("-",StringComparison.Ordinal)
                   || candidate.StartsWith("+",StringComparison.Ordinal) ? candidate.Substring(1) : candidate;
        var digits = sign.Replace(separator,string.Empty);
        if((IsInteger && sign.Contains(separator))
           || sign.IndexOf(separator,StringComparison.Ordinal) != sign.LastIndexOf(separator,StringComparison.Ordinal)) return;
        foreach(var ch in digits)
            if(ch < '0' || ch > '9') return;
        // The caret target is taken before SelectedText changes the selection. Select then
        // collapses the caret to just after the inserted text.
        var selectionAfter = this.SelectionStart + insert.Length;
        this.SelectedText = insert;
        this.Select(selectionAfter,0);
    }

    private void OnDecimalTextPasting(object sender,DataObjectPastingEventArgs args)
    {
        // Outside preserve mode, paste is left to the default TextBox behaviour.
        if(!PreserveDecimalText) return;
        if(args.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            var pasted = args.DataObject.GetData(DataFormats.UnicodeText) as string;
            if(pasted != null && TryReadDecimalText(pasted,CultureInfo.CurrentCulture,out _)) InsertDecimalText(pasted.Trim());
        }
        // In this mode the paste is always cancelled. Accepted text goes in through
        // InsertDecimalText, so the same rules apply as for typing.
        args.CancelCommand();
    }

    private void OnLowerBoundChanged(double oldValue,double newValue)
    {
        if(newValue > this.UpperBound)
        {
            // Writing the old value back re-enters this callback with a value that is already
            // within range. Both bounds default to 0, so when raising both above zero, UpperBound
            // must be set before LowerBound or the new lower bound is reverted.
            this.LowerBound = oldValue;
        }
        else
        {
            this.UpdateToolTip();
        }
    }

    private void OnUpperBoundChanged(double oldValue,double newValue)
    {
        if(newValue < this.LowerBound)
        {
            // Writing the old value back re-enters this callback. Both bounds default to 0, so
            // when lowering both below zero, LowerBound must be set before UpperBound or the new
            // upper bound is reverted.
            this.UpperBound = oldValue;
        }
        else
        {
            this.UpdateToolTip();
        }
    }

    /// <summary>
    /// Gets a value indicating whether the current input state from the TextBoxNumeric control is available.
    /// </summary>
    /// <value>bool</value>
    /// <remarks>
    /// Use this property to check if a valid text value ​​without Limit threshold of a TextBoxNumeric
    /// </remarks>
    public bool InputAvailable
    {
        get => inputAvailable;
    }
    #region OnCangedEvent

    private void OnUnitChanged(string oldValue,string newValue)
    {
        // In preserve mode the unit is not inserted into the text.
        if(PreserveDecimalText) return;
        // The flag keeps OnTextChanged from reparsing while the unit text is swapped.
        textControlLockEvent = true;
        if(string.IsNullOrEmpty(oldValue))
        {
            FormatTextWithUnit();
        }
        else
        {
            // The old unit is replaced wherever it occurs in the text, not only at the end.
            this.Text = this.Text.Replace(oldValue,newValue);
        }

        textControlLockEvent = false;
    }

    private void OnValueChanged(double oldValue,double newValue)
    {
        // In preserve mode Value is never pushed into the text, and the text never updates Value.
        if(PreserveDecimalText) return;
        var oldStrSansUnitAndVirgule = this.CleanText(this.Text);
        var newStrAvecUnit = "";
        if(!string.IsNullOrEmpty(this.StringFormat))
        {
            newStrAvecUnit = ((double)newValue).ToString(this.StringFormat,CultureInfo.CurrentCulture);
        }
        else
        {
            newStrAvecUnit = newValue.ToString(CultureInfo.CurrentCulture);
        }

        if(!double.IsNaN(newValue))
        {
            // si le text a changé mais pas le valeur double
            // ou si le valeur double a changé
            // on met à jour le text mais ne touche pas au champ value sinon des boucles infinies
            if(string.IsNullOrEmpty(oldStrSansUnitAndVirgule) ||
               (double.TryParse(oldStrSansUnitAndVirgule,out var oldWithoutUnitValue) &&
                oldWithoutUnitValue != newValue))
            {
                var oldSelectionStart = this.CaretIndex;
                this.Text = newStrAvecUnit + this.Unit;
                this.CaretIndex = oldSelectionStart;
            }
        }
    }

    #endregion OnCangedEvent

    /// <summary>
    /// Initializes a new instance of the TextBoxNumeric class.
    /// </summary>
    /// <remarks>
    /// By default, the text box is not locked to the upper and lower limits, allowing the user to enter any value.
    /// The text box is color-coded to red by default to indicate an incorrect value.
    /// </remarks>
    public TextBoxNumeric()
    {
        // This is captured in the constructor, before any style or template sets Foreground. Both
        // highlight animations fade from and back to this colour.
        originalColor = (SolidColorBrush)Foreground;
        // This is a local value, so it takes precedence over a style setter for HighlightColor.
        this.HighlightColor = Colors.Red;

        this.InputScope = new InputScope
        {
            Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } }
        };
        this.PreviewTextInput += this.OnPreviewTextInput;   //Control managing varies keyboards. Methods of validation by text numeric
        DataObject.AddPastingHandler(this,this.OnDecimalTextPasting);
        this.TextChanged += this.OnTextChanged;
        this.Loaded += (s,e) =>
        {
            if(this.toolTipInfo == null) return;
            // The tooltip opens 2 px below the bottom edge of the box.
            this.toolTipInfo.VerticalOffset = this.ActualHeight + 2;
        };

        this.SizeChanged += (s,e) =>
        {
            if(this.toolTipInfo == null) return;
            this.toolTipInfo.VerticalOffset = this.ActualHeight + 2;
        };
        this.PreviewKeyDown += this.OnPreviewKeyDown;
        // OnPreviewKeyDown was subscribed first, so it runs first; when it handles Enter to snap
        // the value, this handler is skipped for that key.
        this.PreviewKeyDown += this.OnKeyDown;
        this.PreviewMouseDown += this.OnMouseDown;
        this.LostFocus += (s,e) =>
        {
            // The value is snapped on leaving the box only when an out-of-range entry is pending.
            if(this.applyThreshold)
            {
                this.AdjustValueToThreshold();
            }
        };
    }

    /// <summary>
    /// Manages the keyboard key press event. For decimal point. 
    /// Delete, Back space, Arrow left and right. 
    /// </summary>
    private void OnKeyDown(object sender,KeyEventArgs e)
    {
        if(PreserveDecimalText) return;
        var currentText = this.Text;
        if(e.Key == Key.Decimal
           || e.Key == Key.OemComma
           || e.Key == Key.OemPeriod)
        {
            if(!IsInteger)
            {
                var decimalSeparator = NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator;
                var decimalPointIndex = currentText.IndexOf(decimalSeparator);
                if(decimalPointIndex >= 0)
                {
                    // Pressing the separator key when one already exists jumps the caret past it
                    // instead of inserting a second one.
                    this.CaretIndex = decimalPointIndex + 1;
                    e.Handled = true;
                }
            }
        }

        // Once the caret reaches the unit suffix, or on Delete, it is parked just before the unit.
        // Editing keys are swallowed there so the unit cannot be erased.
        var caretInUnit = this.CaretIndex > (currentText.Length - this.Unit.Length);
        if(this.CaretIndex >= (currentText.Length - this.Unit.Length) || e.Key == Key.Delete)
        {
            this.CaretIndex = (currentText.Length >= this.Unit.Length)
                              ? (currentText.Length - this.Unit.Length) : 0;

            e.Handled = (e.Key == Key.Back && caretInUnit)
                        || e.Key == Key.Left
                        || e.Key == Key.Right
                        || e.Key == Key.Delete;
        }
    }

    /// <summary>
    /// Manages the key press event when clicking on the TextBox to modify the cursor position.
    /// </summary>
    private void OnMouseDown(object sender,MouseButtonEventArgs e)
    {
        if(PreserveDecimalText) return;
        if(e.LeftButton == MouseButtonState.Pressed)
        {
            var unitLen = String.IsNullOrEmpty(this.Unit) ? 0 : this.Unit.Length;
            // A click inside the unit, or on an unfocused box, parks the caret before the unit.
            // Handling the event stops the default click from moving it back.
            if(this.CaretIndex > (this.Text.Length - unitLen) || !this.IsFocused)
            {
                this.Focus();
                this.CaretIndex = (this.Text.Length >= unitLen) ?
                    (this.Text.Length - unitLen) : 0;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Manages keyboard events, allows entry of numbers and a decimal point, etc.
    /// </summary>
    /// <remarks>
    /// Click on COM and period button changes the decimal point in Fr regional settings as well.
    /// </remarks>
    private void OnPreviewTextInput(object sender,TextCompositionEventArgs e)
    {
        if(PreserveDecimalText)
        {
            this.InsertDecimalText(e.Text);
            e.Handled = true;
            return;
        }
        // validate keyboard characters
        if(e.Text.Length != 1)
        {
            e.Handled = true;
            return;
        }
        var carInput = char.Parse(e.Text);

        var separateurPointDeVirgule = NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator;
        // lock point
        if(carInput == ',' || carInput == '.')
        {
            // vide le text et valide la saisie du noveau
            if((!IsInteger && this.Text.Contains(separateurPointDeVirgule)) || IsInteger)
            {
                e.Handled = true;
                return;
            }
        }

        // add point de virgule
        if(carInput == ',' || carInput == '.')
        {
            if(!IsInteger && !this.Text.Contains(separateurPointDeVirgule))
            {
                var oldPosCarret = this.CaretIndex;
                // The text is built by hand so that '.' and ',' both produce the local separator.
                // The caret is then moved past it.
                this.Text = this.Text.Insert(this.CaretIndex,separateurPointDeVirgule);
                this.CaretIndex = oldPosCarret + 1;
                e.Handled = true;
                return;
            }
        }

        // validation with a out put use preview to false
        e.Handled = this.IsKeyNotNumeric(ref carInput,this.IsInteger);
    }

    /// <summary>
    /// Manage the event of changing the content of the input text
    /// </summary>
    private void OnTextChanged(object sender,TextChangedEventArgs e)
    {
        var newInputnumericValue = 0.0;

        if(PreserveDecimalText)
        {
            this.inputAvailable = TextBoxNumeric.TryReadDecimalText(this.Text,CultureInfo.CurrentCulture,out _);
            return;
        }

        // The unit formatting below sets Text again. The flag stops that nested TextChanged from
        // parsing and validating a second time.
        if(textControlLockEvent) return;
        this.textControlLockEvent = true;        // lock event
        // Non-empty text that fails to parse becomes NaN and is flagged as invalid. Empty text
        // reads as 0, and that 0 is what gets range-checked and stored in Value.
        if(!double.TryParse(this.CleanText(this.Text),out newInputnumericValue)
           && !string.IsNullOrEmpty(this.CleanText(this.Text)))
            newInputnumericValue = double.NaN;

        if((!string.IsNullOrEmpty(this.CleanText(this.Text)) && double.IsNaN(newInputnumericValue)) ||
           ((this.LowerBound != this.UpperBound) && (newInputnumericValue < this.LowerBound || newInputnumericValue > this.UpperBound)))
        {
            this.ApplyHighlight();
            // The highlight fades after 5 seconds, but inputAvailable stays false until the text
            // becomes valid.
            this.StartTimer();
            this.inputAvailable = false;
            if(this.LockValueToThreshold)
            {
                // The value is snapped on Enter or on losing focus, not while the user is typing.
                this.applyThreshold = true;
            }
        }
        else
        {
            this.applyThreshold = false;
            this.ClearValue(ForegroundProperty);
            this.toolTipInfo?.IsOpen = false;
            var oldStrSansUnitAndVirgule = "";
            if(!string.IsNullOrEmpty(this.StringFormat))
            {
                oldStrSansUnitAndVirgule = this.Value.ToString(this.StringFormat,CultureInfo.CurrentCulture);
            }
            else
            {
                oldStrSansUnitAndVirgule = this.Value.ToString(CultureInfo.CurrentCulture);
            }

            // Value is written only when its formatted form differs from the cleaned text. This
            // keeps OnValueChanged from rewriting the text while the user types. For example, in
            // fr-FR with unit "mm", Value 12.5 and text "12,5mm" clean to the same "12,5", so
            // nothing is written.
            if(oldStrSansUnitAndVirgule != this.CleanText(this.Text))
            {
                // This raises OnValueChanged. It leaves the text alone because the parsed text
                // already equals the new value.
                this.Value = newInputnumericValue;
            }

            this.inputAvailable = true;
        }

        // The unit is re-appended after each edit so that it stays at the end.
        if(!double.IsNaN(newInputnumericValue))
        {
            if(!string.IsNullOrEmpty(this.Unit))
            {
                this.FormatTextWithUnit();
            }
        }

        this.textControlLockEvent = false;    // unlock event
    }

    private void OnPreviewKeyDown(object sender,KeyEventArgs e)
    {
        if(e.Key == Key.Enter)
        {
            if(this.applyThreshold)
            {
                this.AdjustValueToThreshold();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Returns the cleaned text of the current control.
    /// </summary>
    /// <remarks>
    /// Removes the unit and the decimal point of the en-EN culture; replaces this decimal separator with the appropriate decimal separator for the culture.
    /// Removes the last decimal point in the text if it is empty. If the decimal separator is a dot, it is replaced by a comma.
    /// </remarks>
    /// <returns>The cleaned text.</returns>
    private string CleanText(string Value)
    {
        // The unit is removed first so it cannot reach the parser. For example, in fr-FR with unit
        // "mm", "1 234.5_mm" becomes "1234,5".
        var s = String.IsNullOrEmpty(this.Unit) ? Value : Value.Replace(this.Unit,"");
        if(s.EndsWith(NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator)
           || s.EndsWith(NumberFormatInfo.InvariantInfo.NumberDecimalSeparator))
        {
            // A trailing separator is dropped so that partial input such as "12," parses as 12.
            s = s.Substring(0,s.Length - 1);
        }

        if(s.Contains(NumberFormatInfo.InvariantInfo.NumberDecimalSeparator))
            s = s.Replace(NumberFormatInfo.InvariantInfo.NumberDecimalSeparator,NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
        s = s.Replace(" ","");
        s = s.Replace("_","");
        return s;
    }

    /// <summary>
    /// Initializes the ToolTip content of the TextBoxNumeric control, including the lower and upper bounds,
    /// and sets the placement target and placement mode.
    /// </summary>
    private void InitializeToolTip()
    {
        if(this.toolTipInfo == null)
        {
            this.toolTipInfo = new ToolTip();
        }

        this.toolTipInfo.Content = $"Limites : {LowerBound} - {UpperBound}";
        this.toolTipInfo.PlacementTarget = this;
        this.toolTipInfo.Placement = PlacementMode.RelativePoint;
        this.ToolTip = toolTipInfo;
    }

    /// <summary>
    /// Checks if the key pressed is a non-numeric key. Returns true if the key pressed is not a number, comma or period, or if the key pressed is a hyphen and
    /// the text box already contains a hyphen or the cursor is not at the start of the text.
    /// </summary>
    /// <param name="keyboard">The key pressed.</param>
    /// <param name="isInteger">If true, the value must be an integer and the key pressed must not be a point or a comma.</param>
    /// <returns>True if the key pressed is not a number and the requirements are met, false otherwise.</returns>
    private bool IsKeyNotNumeric(ref char keyboard,bool isInteger)
    {
        // Only the first character of the separator is compared.
        var keyBoard = NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator[0];
        if(keyboard == ',' || keyboard == '.')
        {
            keyboard = keyBoard;
        }

        if(!char.IsDigit(keyboard) && keyboard != keyBoard &&
           keyboard != '-' && keyboard != '_')
        {
            return true;
        }

        if(keyboard == '-')
        {
            // A minus sign is allowed only once and only at the very start.
            if(this.Text.Contains("-") || this.SelectionStart != 0)  //SelectionStart.start not vierge SelectionStart.finish similair length. 
            {
                return true;
            }
        }

        //Useful if IsInteger
        return keyboard == keyBoard && isInteger;
    }

    /// <summary>
    /// Highlights the text box in the highlight color and shows the tooltip with the lower and upper bounds.
    /// </summary>
    private void ApplyHighlight()
    {
        var myAnimation = new ColorAnimation(this.HighlightColor,
            TimeSpan.FromSeconds(0.5));
        // A fresh brush starting from the original colour is needed because a shared or frozen
        // Foreground brush cannot be animated.
        this.Foreground = new SolidColorBrush(originalColor.Color);
        this.Foreground.BeginAnimation(SolidColorBrush.ColorProperty,myAnimation);
        if(this.toolTipInfo is { })
            this.toolTipInfo.Content = $"Limites : {LowerBound} - {UpperBound}";
        if(this.toolTipInfo is { })
            this.toolTipInfo.IsOpen = true;
    }

    /// <summary>
    /// Resets the highlight of the text box by changing the foreground color to the original color
    /// and hiding the tooltip.
    /// </summary>
    private void ResetHighlight()
    {
        var myAnimation = new ColorAnimation(
            this.originalColor.Color,
            TimeSpan.FromSeconds(0.5));
        // Animating a frozen brush throws. After ClearValue the Foreground may be a frozen default
        // brush, so the fade back is skipped in that case.
        if(!this.Foreground.IsFrozen && !this.Foreground.IsSealed)
        {
            this.Foreground.BeginAnimation(SolidColorBrush.ColorProperty,myAnimation);
        }

        if(this.toolTipInfo is { })
            this.toolTipInfo.IsOpen = false;
    }

    /// <summary>
    /// Starts the timer to reset the text box's highlight after a specified duration.
    /// </summary>
    private void StartTimer()
    {
        // Stopping first means only one timer is live, and each new invalid entry restarts the
        // 5-second countdown.
        this.StopTimer();
        timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
        this.timerTickHandler = (s,e) => { this.StopTimer(); this.ResetHighlight(); };
        timer.Tick += this.timerTickHandler;
        timer.Start();
    }

    /// <summary>
    /// Stops the timer that highlights the text box and detaches the timer's tick handler.
    /// </summary>
    /// <remarks>
    /// Used when the text box is no longer in focus or the user has finished entering text.
    /// </remarks>
    private void StopTimer()
    {
        if(this.timer is { })
        {
            this.timer.Stop();
            // The handler is detached so a stopped timer no longer keeps a reference to this
            // control.
            timer.Tick -= this.timerTickHandler;
        }
    }

    /// <summary>
    /// Formats the text of the TextBoxNumeric with the Unit property, inserting it at the end if
    /// not already present.
    /// </summary>
    /// <remarks>If the text does not already end with the Unit, it is inserted and the selection
    /// start is adjusted.</remarks>
    private void FormatTextWithUnit()
    {
        if(string.IsNullOrEmpty(this.Text))
        {
            return;
        }

        if(!this.Text.EndsWith(this.Unit))
        {
            // The text is rebuilt from the cleaned number, so the unit ends up only once, at the
            // end.
            this.Text = this.CleanText(this.Text) + this.Unit;

            // The caret is placed before the unit so that typing continues in the number.
            this.SelectionStart = (this.Text.Length >= this.Unit.Length) ?
                (this.Text.Length - this.Unit.Length) : 0;
        }
    }

    /// <summary>
    /// Updates the tooltip content for the TextBoxNumeric control, including the lower and upper bounds,
    /// and also sets the placement target and placement mode.
    /// </summary>
    private void UpdateToolTip()
    {
        if(LowerBound != UpperBound)
        {
            // The tooltip is created only when a real range exists.
            if(toolTipInfo == null)
            {
                this.InitializeToolTip();
            }
        }
        else if(LowerBound == 0 && UpperBound == 0)
        {
            // The tooltip is dropped only when both bounds are zero. Equal non-zero bounds keep
            // any existing one.
            this.toolTipInfo = null;
        }

        if(this.toolTipInfo is { })
            this.toolTipInfo.Content = $"Limites : {LowerBound} - {UpperBound}";
    }

    /// <summary>
    /// If the value is above the upper limit, set the value to the upper limit.
    /// Otherwise, set the value to the lower limit.
    /// </summary>
    private void AdjustValueToThreshold()
    {
        // The snap looks at the entered text. Anything that is not above UpperBound goes to
        // LowerBound. Setting Text re-enters OnTextChanged, which updates Value and appends the
        // unit.
        this.Text = double.TryParse(this.CleanText(this.Text),out var entered) && entered > this.UpperBound ? this.UpperBound.ToString() : this.LowerBound.ToString();
    }
}
