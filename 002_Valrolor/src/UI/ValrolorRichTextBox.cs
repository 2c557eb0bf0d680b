/*
 * A WPF control that wraps a RichTextBox supplied by its template and keeps that editor's
 * FlowDocument in step with a two-way bindable Rtf string. Until the template provides the editor,
 * documents are held in pendingDocument and handed over by AttachEditor; DetachEditor hands them
 * back when the template is replaced. Edits set rtfDirty, and Commit writes the serialized
 * document to Rtf on focus loss or after a programmatic load, with the synchronizing flag stopping
 * that write from reloading the editor through OnRtfChanged. Typing and pasting are checked
 * against MaximumCharacters, and feedback goes to the read-only StatusMessage. Formatting helpers
 * read or apply selection properties and raise FormattingChanged so toolbars can refresh.
 */
using Valrolor.Controls;
using Valrolor.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using CoreToolKit.IO;

namespace Valrolor.UI;

/// <summary>
/// Rich text editor used by Valrolor fields. The RichTextBox is supplied by the control template,
/// keeping ControlTemplate themes correctly scoped, while UI behavior remains in this class.
/// </summary>
[TemplatePart(Name = PartEditor, Type = typeof(RichTextBox))]
public class ValrolorRichTextBox : Control
{
    /// <summary>
    /// OnApplyTemplate looks the editor up by this name; if the part is missing or is not a
    /// RichTextBox, editor stays null and the selection, formatting and commit operations return
    /// early.
    /// </summary>
    public const string PartEditor = "PART_Editor";
    /// <summary>
    /// Null until a template part is attached, and again after DetachEditor.
    /// </summary>
    private RichTextBox? editor;
    /// <summary>
    /// Holds a document that was set or read while no editor existed; AttachEditor installs it and
    /// clears this field.
    /// </summary>
    private FlowDocument? pendingDocument;
    /// <summary>
    /// synchronizing is true while the control itself swaps the editor document or writes Rtf, so
    /// OnEditorTextChanged and OnRtfChanged ignore those changes; rtfDirty means the editor holds
    /// edits not yet written to Rtf; statusLocked keeps text changes from clearing the status
    /// during a paste fallback.
    /// </summary>
    private bool synchronizing, rtfDirty, statusLocked;
    /// <summary>
    /// Only OnApplyTemplate sets this key; other code can read Editor but not assign it.
    /// </summary>
    private static readonly DependencyPropertyKey EditorPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Editor), typeof(RichTextBox), typeof(ValrolorRichTextBox), new PropertyMetadata());
    private static readonly DependencyPropertyKey StatusMessagePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(StatusMessage), typeof(string), typeof(ValrolorRichTextBox), new PropertyMetadata(""));
    public static readonly DependencyProperty EditorProperty = EditorPropertyKey.DependencyProperty;
    public static readonly DependencyProperty StatusMessageProperty = StatusMessagePropertyKey.DependencyProperty;
    /// <summary>
    /// The coercion turns null into "", so Rtf is never null; with the PropertyChanged trigger a
    /// binding source receives each value Commit writes straight away.
    /// </summary>
    public static readonly DependencyProperty RtfProperty = DependencyProperty.Register(nameof(Rtf), typeof(string),
        typeof(ValrolorRichTextBox), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
        OnRtfChanged, (_, value) => value as string ?? "") { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly),
        typeof(bool), typeof(ValrolorRichTextBox), new PropertyMetadata(false, OnIsReadOnlyChanged));
    public static readonly DependencyProperty AcceptsTabProperty = DependencyProperty.Register(nameof(AcceptsTab),
        typeof(bool), typeof(ValrolorRichTextBox), new PropertyMetadata(false, OnAcceptsTabChanged));
    /// <summary>
    /// A negative value fails validation, so SetValue throws instead of storing it.
    /// </summary>
    public static readonly DependencyProperty MaximumCharactersProperty = DependencyProperty.Register(nameof(MaximumCharacters),
        typeof(int), typeof(ValrolorRichTextBox), new PropertyMetadata(0), value => (int)value >= 0);
    public static readonly DependencyProperty IsSpellCheckEnabledProperty = DependencyProperty.Register(nameof(IsSpellCheckEnabled),
        typeof(bool), typeof(ValrolorRichTextBox), new PropertyMetadata(false, OnIsSpellCheckEnabledChanged));
    public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent(nameof(TextChanged),
        RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ValrolorRichTextBox));
    public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(nameof(SelectionChanged),
        RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ValrolorRichTextBox));

    /// <summary>
    /// Plain CLR event, not routed; raised after selection, text, document, template and read-only
    /// changes so toolbars can query GetFormattingState.
    /// </summary>
    public event EventHandler? FormattingChanged;
    public event RoutedEventHandler? TextChanged { add => AddHandler(TextChangedEvent, value); remove => RemoveHandler(TextChangedEvent, value); }
    public event RoutedEventHandler? SelectionChanged { add => AddHandler(SelectionChangedEvent, value); remove => RemoveHandler(SelectionChangedEvent, value); }
    [Browsable(false)] public RichTextBox? Editor => (RichTextBox?)GetValue(EditorProperty);
    [Browsable(false)]
    public FlowDocument Document
    {
        get
        {
            // Forcing the template lets a read before Loaded still reach the live editor document
            // when a template is available.
            if (editor is null) ApplyTemplate();
            if (editor is not null) return editor.Document;
            // Caching the blank document makes repeated reads return the same instance, which
            // AttachEditor later installs in the editor.
            return pendingDocument ??= CreateBlankDocument();
        }
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            // Marks the content as uncommitted but does not write Rtf; the public loaders call
            // Commit right after, otherwise Rtf updates on the next focus loss.
            if (editor is not null) { SetEditorDocument(value); rtfDirty = true; }
            else pendingDocument = value;
        }
    }
    [Browsable(false)] public TextSelection? Selection => editor?.Selection;
    [Category("Données"), Description("Contenu au format RTF, mis à jour à la perte du focus. Une chaîne vide représente un document vide."), DefaultValue("")]
    public string Rtf { get => (string)GetValue(RtfProperty); set => SetValue(RtfProperty, value); }
    [Category("Comportement"), Description("Interdit la modification du contenu tout en autorisant la sélection et la copie."), DefaultValue(false)]
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    [Category("Comportement"), Description("Si vrai, la touche Tab insère une tabulation dans le texte."), DefaultValue(false)]
    public bool AcceptsTab { get => (bool)GetValue(AcceptsTabProperty); set => SetValue(AcceptsTabProperty, value); }
    [Category("Comportement"), Description("Nombre maximal de caractères à la saisie et au collage ; zéro signifie sans limite."), DefaultValue(0)]
    public int MaximumCharacters { get => (int)GetValue(MaximumCharactersProperty); set => SetValue(MaximumCharactersProperty, value); }
    [Category("Comportement"), Description("Active la vérification orthographique de la zone de texte."), DefaultValue(false)]
    public bool IsSpellCheckEnabled { get => (bool)GetValue(IsSpellCheckEnabledProperty); set => SetValue(IsSpellCheckEnabledProperty, value); }
    [Browsable(false)] public string StatusMessage => (string)GetValue(StatusMessageProperty);

    static ValrolorRichTextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ValrolorRichTextBox),
            new FrameworkPropertyMetadata(typeof(ValrolorRichTextBox)));
    }

    public ValrolorRichTextBox()
    {
        // Theme fallbacks wait for Loaded so that styles and template values have been applied
        // before Background and BorderBrush are tested for null.
        Loaded += OnControlLoaded;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Detaching first releases the old editor's handlers and moves its document into
        // pendingDocument, so AttachEditor reinstalls the same content in the new editor.
        DetachEditor();
        RichTextBox? templateEditor = GetTemplateChild(PartEditor) as RichTextBox;
        if (templateEditor is not null) AttachEditor(templateEditor);
        // Written even when the part is absent, so Editor becomes null rather than keeping the old
        // editor.
        SetValue(EditorPropertyKey, templateEditor);
        RaiseFormattingChanged();
    }

    /// <summary>
    /// False both when no editor is attached and when the editor refuses focus.
    /// </summary>
    public bool FocusEditor() => editor?.Focus() == true;
    /// <summary>Returns plain text without the final RichTextBox artifact.</summary>
    public string GetText()
    {
        // The range text ends with a line break after the last paragraph; a single paragraph "ab"
        // yields "ab\r\n", which the next line trims to "ab". Only one trailing pair is removed.
        string text = new TextRange(Document.ContentStart, Document.ContentEnd).Text;
        return text.EndsWith("\r\n", StringComparison.Ordinal) ? text[..^2] : text;
    }
    /// <summary>Replaces the document with plain text.</summary>
    public void SetText(string text) { Document = CreatePlainDocument(text ?? ""); Commit(); }
    /// <summary>Returns the sanitized RTF form, or an empty string for a blank document.</summary>
    public string GetRtf()
    {
        FlowDocument document = Document;
        // A fresh document with one empty paragraph returns "", matching the empty Rtf. Two empty
        // paragraphs give trimmed text "\r\n" and two blocks, so they are serialized.
        if (document.Blocks.Count <= 1 && GetText().Length == 0) return "";
        return RichTextSanitizer.SaveRtf(document);
    }
    /// <summary>Loads sanitized RTF; an empty value loads a blank document.</summary>
    public void LoadRtf(string? rtf)
    {
        // Parse exceptions reach the caller here, unlike LoadFromRtfValue, which catches them for
        // bound values.
        FlowDocument document = string.IsNullOrEmpty(rtf) ? CreateBlankDocument() : RichTextSanitizer.ParseRtf(rtf!);
        Document = document;
        Commit();
    }
    public void LoadContent(RichTextContent? content, string legacyText)
    {
        // Zero becomes int.MaxValue so Validate always receives a positive bound.
        int limit = MaximumCharacters > 0 ? MaximumCharacters : int.MaxValue;
        // Legacy plain text is used only when no structured content is given; the control's
        // FontSize is passed on to the converter.
        RichTextContent safe = (content ?? RichTextContent.FromText(legacyText)).Validate(limit);
        Document = RichTextContentConverter.ToDocument(safe, FontSize);
        Commit();
    }
    public RichTextContent GetContent()
    {
        int limit = MaximumCharacters > 0 ? MaximumCharacters : int.MaxValue;
        // The control's Foreground is passed with the document so the converter has the current
        // text color.
        return RichTextContentConverter.FromDocument(Document, Foreground).Validate(limit);
    }
    /// <summary>Clears the document completely and commits the empty value.</summary>
    public void Clear() { Document = CreateBlankDocument(); Commit(); }
    /// <summary>Pushes the current document to RtfProperty without reloading it, preventing TextChanged loops.</summary>
    public void Commit()
    {
        // Without an editor nothing is written; AttachEditor later sets rtfDirty for the pending
        // document, so the next focus loss commits it.
        if (editor is null) return;
        rtfDirty = false;
        // OnRtfChanged sees this flag and skips reparsing, so the editor is not replaced by a
        // document rebuilt from its own output.
        synchronizing = true;
        try { SetCurrentValue(RtfProperty, GetRtf()); }
        finally { synchronizing = false; }
    }

    /// <summary>
    /// Removes every handler that AttachEditor adds, so a replaced template part no longer reacts
    /// to input or paste.
    /// </summary>
    private void DetachEditor()
    {
        if (editor is null) return;
        editor.SelectionChanged -= OnEditorSelectionChanged;
        editor.TextChanged -= OnEditorTextChanged;
        editor.LostKeyboardFocus -= OnEditorLostKeyboardFocus;
        editor.PreviewTextInput -= OnEditorPreviewTextInput;
        DataObject.RemovePastingHandler(editor, OnPasting);
        pendingDocument = editor.Document;
        // A FlowDocument can belong to only one RichTextBox at a time; giving the old editor a
        // fresh document frees the saved one for the next editor.
        editor.Document = new FlowDocument();
        editor = null;
    }

    private void AttachEditor(RichTextBox newEditor)
    {
        editor = newEditor;
        editor.AllowDrop = false;
        // Copies the current property values because the change callbacks only reach an editor
        // that is already attached.
        editor.AcceptsTab = AcceptsTab;
        editor.IsReadOnly = IsReadOnly;
        editor.IsInactiveSelectionHighlightEnabled = true;
        SpellCheck.SetIsEnabled(editor, IsSpellCheckEnabled);
        // The default accessible name is applied only when the template left the name empty.
        if (string.IsNullOrEmpty(AutomationProperties.GetName(editor)))
            AutomationProperties.SetName(editor, ResRichTextBox.EditorName);
        editor.SelectionChanged += OnEditorSelectionChanged;
        editor.TextChanged += OnEditorTextChanged;
        editor.LostKeyboardFocus += OnEditorLostKeyboardFocus;
        editor.PreviewTextInput += OnEditorPreviewTextInput;
        DataObject.AddPastingHandler(editor, OnPasting);
        // A pending document wins over Rtf and is marked dirty because Rtf does not describe it
        // yet; otherwise the editor is built from the current Rtf.
        if (pendingDocument is not null)
        {
            SetEditorDocument(pendingDocument);
            pendingDocument = null;
            rtfDirty = true;
        }
        else LoadFromRtfValue(Rtf);
    }

    private void SetEditorDocument(FlowDocument document)
    {
        // Any TextChanged raised during the swap is ignored, so loading neither sets rtfDirty nor
        // raises the control's TextChanged.
        synchronizing = true;
        try { editor!.Document = document; }
        finally { synchronizing = false; }
        RaiseFormattingChanged();
    }

    private void LoadFromRtfValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            SetEditorDocument(CreateBlankDocument());
            ReportStatus("");
            return;
        }
        try
        {
            // A value that is not recognized as RTF is shown as plain text, one paragraph per
            // line.
            FlowDocument document = RichTextSanitizer.LooksLikeRtf(value) ? RichTextSanitizer.ParseRtf(value) :
                CreatePlainDocument(value);
            SetEditorDocument(document);
            ReportStatus("");
        }
        catch (Exception error) when (IsRtfError(error))
        {
            // The control intentionally lets page callers bind RTF directly. Invalid markup must not
            // be converted to an empty document, because the next commit would destroy unusable input.
            Logger.TraceSource.TraceEvent(TraceEventType.Warning, 0, "[ValrolorRichTextBox] Valeur Rtf refusée : {0}", error);
            // The current document is kept; only a missing or block-less one is replaced by a
            // blank document so the editor stays usable. rtfDirty is not changed here.
            if (editor!.Document is null || editor.Document.Blocks.Count == 0) SetEditorDocument(CreateBlankDocument());
            ReportStatus(ResRichTextBox.InvalidRtf);
        }
    }

    /// <summary>
    /// Exceptions of other types are not caught by LoadFromRtfValue or OnPasting and propagate.
    /// </summary>
    private static bool IsRtfError(Exception error) => error is ArgumentException or IOException or FormatException or
        InvalidOperationException or NotSupportedException or XamlParseException;

    /// <summary>
    /// The single empty paragraph gives the caret a place to sit; the padding matches
    /// CreatePlainDocument.
    /// </summary>
    private FlowDocument CreateBlankDocument() => new(new Paragraph()) { PagePadding = new Thickness(8) };

    private FlowDocument CreatePlainDocument(string text)
    {
        FlowDocument document = new() { PagePadding = new Thickness(8) };
        // CRLF and lone CR are folded to LF before splitting, so "a\r\nb\rc" becomes three
        // paragraphs; a trailing newline adds a final empty paragraph.
        foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            document.Blocks.Add(new Paragraph(new Run(line)));
        return document;
    }

    /// <summary>Keeps paste feedback stable through the clipboard TextChanged/SelectionChanged notifications.</summary>
    private void LockStatusDuringPaste()
    {
        statusLocked = true;
        // The lock lasts until the dispatcher reaches Background priority, after the notifications
        // queued by the paste insertion.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => statusLocked = false));
    }

    private void ReportStatus(string message)
    {
        // Skips the write when the message is unchanged.
        if (!string.Equals(StatusMessage, message, StringComparison.Ordinal))
            SetValue(StatusMessagePropertyKey, message);
    }
    private void RaiseFormattingChanged() => FormattingChanged?.Invoke(this, EventArgs.Empty);
    private void ApplyThemeFallbacks()
    {
        // Foreground is set in the same branch so the text color pairs with the system window
        // background; an explicit Foreground is replaced only when Background is unset.
        if (Background is null)
        {
            SetCurrentValue(BackgroundProperty, SystemColors.WindowBrush);
            SetCurrentValue(ForegroundProperty, SystemColors.WindowTextBrush);
        }
        if (BorderBrush is null) SetCurrentValue(BorderBrushProperty, SystemColors.ControlDarkBrush);
    }

    private static void OnRtfChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ValrolorRichTextBox control = (ValrolorRichTextBox)d;
        // Ignores Commit's own writes and values set before an editor exists; AttachEditor reads
        // Rtf then if no document is pending.
        if (control.synchronizing || control.editor is null) return;
        control.LoadFromRtfValue((string?)e.NewValue);
    }

    private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ValrolorRichTextBox control = (ValrolorRichTextBox)d;
        // The value is also copied when an editor attaches, so a change made before the template
        // is not lost.
        if (control.editor is not null) control.editor.IsReadOnly = (bool)e.NewValue;
        // Raised even without an editor because read-only state affects toolbar availability.
        control.RaiseFormattingChanged();
    }

    private static void OnAcceptsTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ValrolorRichTextBox control = (ValrolorRichTextBox)d;
        if (control.editor is not null) control.editor.AcceptsTab = (bool)e.NewValue;
    }

    private static void OnIsSpellCheckEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ValrolorRichTextBox control = (ValrolorRichTextBox)d;
        if (control.editor is not null) SpellCheck.SetIsEnabled(control.editor, (bool)e.NewValue);
    }

    private void OnControlLoaded(object sender, RoutedEventArgs e) => ApplyThemeFallbacks();
    private void OnEditorSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Re-raised with this control as source so bubbling handlers see the wrapper, not the
        // inner RichTextBox.
        RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
        RaiseFormattingChanged();
    }

    private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // Changes made by SetEditorDocument are skipped so programmatic loads are not treated as
        // user edits.
        if (synchronizing) return;
        rtfDirty = true;
        // While a paste fallback holds the lock, its status survives the insertion's text change.
        if (!statusLocked) ReportStatus("");
        RaiseEvent(new RoutedEventArgs(TextChangedEvent, this));
        RaiseFormattingChanged();
    }

    private void OnEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Commit here instead of inside TextChanged so typing/formatting remains responsive
        // and the RTF source binding updates only when the user moves away.
        if (rtfDirty) Commit();
    }

    private void OnEditorPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // No limit or a read-only editor leaves input untouched.
        if (MaximumCharacters <= 0 || editor!.IsReadOnly) return;
        // With a limit of 10, nine characters and an empty selection, typing "a" gives 10 and
        // passes; the next key gives 11, so e.Handled blocks the insertion.
        if (CanInsert(e.Text.Length)) return;
        e.Handled = true;
        ReportStatus(string.Format(CultureInfo.CurrentUICulture, ResRichTextBox.PasteTooLong, MaximumCharacters));
    }

    /// <summary>Returns toolbar/menu active states for the current selection.</summary>
    public RichTextFormattingState GetFormattingState()
    {
        // Without an editor every flag keeps its default value.
        var state = new RichTextFormattingState();
        if (editor is null) return state;
        TextSelection selection = editor.Selection;
        // For a selection with mixed values GetPropertyValue returns
        // DependencyProperty.UnsetValue, which fails the type tests below, so the flag stays
        // false.
        object? weight = selection.GetPropertyValue(TextElement.FontWeightProperty);
        object? style = selection.GetPropertyValue(TextElement.FontStyleProperty);
        object? decorations = selection.GetPropertyValue(Inline.TextDecorationsProperty);
        object? variants = selection.GetPropertyValue(Typography.VariantsProperty);
        object? baseline = selection.GetPropertyValue(Inline.BaselineAlignmentProperty);
        object? alignment = selection.GetPropertyValue(Block.TextAlignmentProperty);
        object? family = selection.GetPropertyValue(TextElement.FontFamilyProperty);
        object? size = selection.GetPropertyValue(TextElement.FontSizeProperty);
        // SemiBold (600) counts as bold, Medium (500) does not.
        state.IsBold = weight is FontWeight fontWeight && fontWeight.ToOpenTypeWeight() >= 600;
        state.IsItalic = style is FontStyle fontStyle && (fontStyle == FontStyles.Italic || fontStyle == FontStyles.Oblique);
        state.IsUnderline = HasDecoration(decorations, TextDecorationLocation.Underline);
        state.IsStrikethrough = HasDecoration(decorations, TextDecorationLocation.Strikethrough);
        // Either typography variants or baseline alignment can mark subscript, since both ways of
        // expressing it are checked.
        state.IsSubscript = variants is FontVariants fontVariants && fontVariants == FontVariants.Subscript ||
            baseline is BaselineAlignment alignmentValue && alignmentValue == BaselineAlignment.Subscript;
        state.IsSuperscript = variants is FontVariants superscriptVariants && superscriptVariants == FontVariants.Superscript ||
            baseline is BaselineAlignment superscriptBaseline && superscriptBaseline == BaselineAlignment.Superscript;
        if (alignment is TextAlignment textAlignment) state.Alignment = textAlignment;
        if (family is FontFamily fontFamily) state.FontFamilyName = fontFamily.Source;
        if (size is double fontSize) state.FontSize = fontSize;
        // Only the start paragraph's direct parent is examined, so a list is recognized when that
        // paragraph sits directly in a ListItem.
        Paragraph? paragraph = selection.Start.Paragraph;
        ListItem? item = paragraph?.Parent as ListItem;
        List? list = item?.Parent as List;
        if (list is not null)
        {
            // Marker styles outside both sets, such as None, leave both flags false.
            state.IsBulletList = IsBulletMarker(list.MarkerStyle);
            state.IsNumberList = IsNumberMarker(list.MarkerStyle);
        }
        return state;
    }
    /// <summary>Applies a text color to the current selection.</summary>
    public void ApplyTextColor(Brush brush) => ApplyToSelection(TextElement.ForegroundProperty, brush);
    /// <summary>Applies a highlight color to the current selection.</summary>
    public void ApplyHighlight(Brush brush) => ApplyToSelection(TextElement.BackgroundProperty, brush);
    public void ApplyFontFamily(FontFamily family)
    {
        if (family is null) throw new ArgumentNullException(nameof(family));
        ApplyToSelection(TextElement.FontFamilyProperty, family);
    }
    public void ApplyFontSize(double size)
    {
        // NaN is tested separately because both range comparisons are false for NaN and would let
        // it through.
        if (double.IsNaN(size) || size is < RichTextSanitizer.MinimumFontSize or > RichTextSanitizer.MaximumFontSize) throw new ArgumentOutOfRangeException(nameof(size), size, "La taille doit être comprise entre 4 et 200.");
        ApplyToSelection(TextElement.FontSizeProperty, size);
    }
    public void ToggleStrikethrough()
    {
        if (editor is null || IsReadOnly) return;
        TextSelection selection = editor.Selection;
        object? current = selection.GetPropertyValue(Inline.TextDecorationsProperty);
        bool active = HasDecoration(current, TextDecorationLocation.Strikethrough);
        // Decorations other than strikethrough are carried into a new collection; underline plus
        // strike becomes underline, underline alone becomes underline plus strike.
        TextDecorationCollection updated = [];
        // With mixed decorations current is UnsetValue, so the whole selection receives
        // strikethrough alone and loses its other decorations.
        if (current is TextDecorationCollection decorations)
            foreach (TextDecoration item in decorations.Where(item => item.Location != TextDecorationLocation.Strikethrough)) updated.Add(item);
        if (!active) updated.Add(TextDecorations.Strikethrough[0]);
        selection.ApplyPropertyValue(Inline.TextDecorationsProperty, updated);
    }
    public void ClearFormatting()
    {
        if (editor is null || IsReadOnly) return;
        DependencyProperty[] properties = [TextElement.FontWeightProperty, TextElement.FontStyleProperty, TextElement.FontFamilyProperty,
            TextElement.FontSizeProperty, TextElement.ForegroundProperty, TextElement.BackgroundProperty, Inline.TextDecorationsProperty,
            Inline.BaselineAlignmentProperty, Typography.VariantsProperty];
        // Clearing to UnsetValue removes these character properties; block properties such as
        // alignment are left as they are.
        foreach (DependencyProperty property in properties)
            editor.Selection.ApplyPropertyValue(property, DependencyProperty.UnsetValue);
    }
    private void ApplyToSelection(DependencyProperty property, object? value)
    {
        if (editor is null || IsReadOnly) return;
        // Null becomes UnsetValue so the property is cleared on the selection.
        editor.Selection.ApplyPropertyValue(property, value ?? DependencyProperty.UnsetValue);
    }

    private static bool HasDecoration(object? decorations, TextDecorationLocation location) =>
        decorations is TextDecorationCollection collection && collection.Any(decoration => decoration.Location == location);
    private static bool IsBulletMarker(TextMarkerStyle marker) => marker is TextMarkerStyle.Disc or TextMarkerStyle.Circle or
        TextMarkerStyle.Square or TextMarkerStyle.Box;
    private static bool IsNumberMarker(TextMarkerStyle marker) => marker is TextMarkerStyle.Decimal or TextMarkerStyle.UpperRoman or
        TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerLatin;

    /// <summary>Replaces the current selection with fully sanitized RTF.</summary>
    public void PasteRtf(string rtf)
    {
        // OnPasting is attached only to an editor, so this throw concerns callers that paste
        // before the template is applied.
        if (editor is null) throw new InvalidOperationException("Le modèle du contrôle n'est pas appliqué : le contrôle doit être chargé avant de coller.");
        if (IsReadOnly) return;
        FlowDocument source = RichTextSanitizer.ParseRtf(rtf);
        // The count uses the untrimmed range text, so a one-paragraph fragment "ab" counts as 4
        // characters.
        int incomingLength = new TextRange(source.ContentStart, source.ContentEnd).Text.Length;
        if (!CanInsert(incomingLength)) throw new PasteLimitException(string.Format(CultureInfo.CurrentUICulture,
            ResRichTextBox.PasteTooLong, MaximumCharacters));
        // The parsed document is serialized again and loaded, so only what the parser produced
        // reaches the editor; Load replaces the current selection.
        string fragment = RichTextSanitizer.SaveRtf(source);
        using var stream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(fragment));
        editor.Selection.Load(stream, DataFormats.Rtf);
        // Moves the caret after the inserted content so typing continues from there.
        editor.CaretPosition = editor.Selection.End;
        ReportStatus("");
        editor.Focus();
    }

    /// <summary>
    /// Collapses ordinary/HTML clipboard content to Unicode text at the current caret position
    /// Returns false when no text is available to avoid clearing the selection accidentally.
    /// </summary>
    public bool PastePlainText()
    {
        // Read-only mode also returns false, so callers cannot tell it apart from an empty
        // clipboard.
        if (editor is null || IsReadOnly) return false;
        string? text;
        // Clipboard calls throw ExternalException when another process holds the clipboard; this
        // is logged and treated as nothing pasted.
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (ExternalException error) { Logger.TraceSource.TraceEvent(TraceEventType.Warning, 0, "[ValrolorRichTextBox] Presse-papiers indisponible : {0}", error); return false; }
        if (string.IsNullOrEmpty(text)) return false;
        return InsertPlainText(text);
    }

    private bool CanInsert(int incomingLength)
    {
        if (MaximumCharacters <= 0 || editor is null) return true;
        // Long arithmetic keeps a huge incoming length from overflowing; with 8 characters, 3
        // selected and 5 incoming, 8 - 3 + 5 = 10 fits a limit of 10.
        return (long)GetText().Length - editor.Selection.Text.Length + incomingLength <= MaximumCharacters;
    }

    private bool InsertPlainText(string text)
    {
        if (!CanInsert(text.Length))
        {
            ReportStatus(string.Format(CultureInfo.CurrentUICulture, ResRichTextBox.PasteTooLong, MaximumCharacters));
            return false;
        }
        // Assigning Text replaces the selection, or inserts at the caret when it is empty.
        editor!.Selection.Text = text;
        editor.CaretPosition = editor.Selection.End;
        ReportStatus("");
        return true;
    }

    /// <summary>
    /// Intercepts RTF first and routes it through the same allowlist parser used by PasteRtf,
    /// then falls back to Unicode text when the RTF is unusable or absent.
    /// </summary>
    private void OnPasting(object sender, DataObjectPastingEventArgs args)
    {
        // SourceDataObject is the clipboard data as offered, before any handler replaced it.
        IDataObject data = args.SourceDataObject;
        string? rtf = null;
        // Without auto-conversion only RTF the source provided directly is taken.
        if (data.GetDataPresent(DataFormats.Rtf, false))
            rtf = data.GetData(DataFormats.Rtf, false) as string;
        if (rtf is not null)
        {
            // After PasteRtf has inserted the content, cancelling stops the RichTextBox from
            // pasting it a second time.
            try { PasteRtf(rtf); args.CancelCommand(); return; }
            catch (PasteLimitException error) { ReportStatus(error.Message); args.CancelCommand(); return; }
            catch (Exception error) when (IsRtfError(error)) { Logger.TraceSource.TraceEvent(TraceEventType.Warning, 0, "[ValrolorRichTextBox] Collage RTF converti en texte brut : {0}", error); ReportStatus(ResRichTextBox.PasteFallback); LockStatusDuringPaste(); }
        }
        // Auto-conversion is allowed here so formats that can yield text also supply it.
        string? text = data.GetDataPresent(DataFormats.UnicodeText, true) ? data.GetData(DataFormats.UnicodeText, true) as string : null;
        // Cancelling with no text keeps the default paste from clearing the selection.
        if (string.IsNullOrEmpty(text)) { args.CancelCommand(); return; }
        if (!CanInsert(text.Length))
        {
            ReportStatus(string.Format(CultureInfo.CurrentUICulture, ResRichTextBox.PasteTooLong, MaximumCharacters));
            args.CancelCommand();
            return;
        }
        // Replacing the data object leaves only Unicode text, so the editor's default paste
        // inserts it without source formatting.
        args.DataObject = new DataObject(DataFormats.UnicodeText, text);
        args.FormatToApply = DataFormats.UnicodeText;
    }

    /// <summary>
    /// A private type lets OnPasting tell a length refusal apart from a parse failure.
    /// </summary>
    private sealed class PasteLimitException : InvalidOperationException
    {
        public PasteLimitException(string message) : base(message) { }
    }
}
