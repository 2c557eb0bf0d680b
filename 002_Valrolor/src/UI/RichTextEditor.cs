/*
 * Hosts a RichTextBox under a toolbar with paragraph-style, bold, italic, underline and colour
 * controls, and converts between the WPF FlowDocument and the RichTextContent model used for
 * storage. Load builds a document from the model through CreateDocument. GetContent and the paste
 * path walk a document back through CaptureBlocks and Capture, and each result goes through
 * Validate with a character limit. UpdateToolbar copies the selection's style into the combo
 * boxes, and the synchronizing flag keeps their SelectionChanged handlers from reapplying it. The
 * loading flag stops document rebuilds from raising the public TextChanged event. Pasted RTF is
 * screened, passed through the model and reinserted, and any other paste is reduced to Unicode
 * text.
 */
namespace Valrolor.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;

/// <summary>Rich text editor presenting a simple ribbon-like toolbar.</summary>
public sealed class RichTextEditor : UserControl
{
    /// <summary>
    /// Defaults to 10000, and the validation callback rejects negative values, so zero is the
    /// smallest limit allowed. Load and GetContent pass it to Validate.
    /// </summary>
    public static readonly DependencyProperty MaximumCharactersProperty = DependencyProperty.Register(
        nameof(MaximumCharacters), typeof(int), typeof(RichTextEditor),
        new PropertyMetadata(10000), value => (int)value >= 0);
    private readonly RichTextBox editor;
    private readonly ComboBox headings;
    private readonly ComboBox colors;
    private readonly TextBlock pasteStatus;
    /// <summary>
    /// Set only while Load replaces the document, so the editor's own TextChanged is not forwarded
    /// for programmatic loads.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set while UpdateToolbar writes the combo boxes. Both combo handlers check it, so showing the
    /// selection's style does not reformat the selection.
    /// </summary>
    private bool synchronizing;

    /// <summary>Raised after a document change.</summary>
    public event RoutedEventHandler? TextChanged;

    /// <summary>Gets or sets the maximum saved character count.</summary>
    [System.ComponentModel.Category("Comportement"), System.ComponentModel.Description("Nombre maximal de caractères enregistrables."), System.ComponentModel.DefaultValue(10000)]
    public int MaximumCharacters
    {
        get => (int)GetValue(MaximumCharactersProperty);
        set => SetValue(MaximumCharactersProperty, value);
    }

    /// <summary>Creates the editor surface.</summary>
    public RichTextEditor()
    {
        var root = new DockPanel();
        var bar = new WrapPanel();
        DockPanel.SetDock(bar, Dock.Top);
        headings = new ComboBox
        {
            ItemsSource = new[] { Valrolor.Properties.ResDataEntry.Body, Valrolor.Properties.ResDataEntry.Heading1, Valrolor.Properties.ResDataEntry.Heading2 },
            SelectedIndex = 0,
            MinWidth = 100
        };
        System.Windows.Automation.AutomationProperties.SetName(headings, Valrolor.Properties.ResDataEntry.ParagraphStyle);
        // SelectedIndex doubles as the heading level: 0 is body and 1 and 2 are headings. This
        // matches the ItemsSource order and the font sizes in ApplyHeading and CreateDocument.
        headings.SelectionChanged += (_, _) => { if (!synchronizing) ApplyHeading(headings.SelectedIndex); };
        bar.Children.Add(headings);
        AddCommand(bar, Valrolor.Properties.ResDataEntry.Bold, EditingCommands.ToggleBold);
        AddCommand(bar, Valrolor.Properties.ResDataEntry.Italic, EditingCommands.ToggleItalic);
        AddCommand(bar, Valrolor.Properties.ResDataEntry.Underline, EditingCommands.ToggleUnderline);
        colors = new ComboBox
        {
            ItemsSource = new[] { Valrolor.Properties.ResDataEntry.ThemeColor, Valrolor.Properties.ResDataEntry.Blue, Valrolor.Properties.ResDataEntry.Red, Valrolor.Properties.ResDataEntry.Green },
            SelectedIndex = 0,
            MinWidth = 80
        };
        System.Windows.Automation.AutomationProperties.SetName(colors, Valrolor.Properties.ResDataEntry.Color);
        colors.SelectionChanged += (_, _) =>
        {
            // The null check covers any change made before the RichTextBox is assigned further
            // down the constructor. Index -1 is set by UpdateToolbar when the selection's colour
            // matches no entry.
            if (editor is null || synchronizing || colors.SelectedIndex < 0) return;
            // Index 0 uses the editor's own foreground, so its empty string is never converted.
            // The hex order follows ItemsSource and must match the keys in UpdateToolbar.
            Brush brush = colors.SelectedIndex == 0 ? editor.Foreground : (Brush)new BrushConverter().ConvertFromString(new[] { "", "#1565C0", "#B71C1C", "#2E7D32" }[colors.SelectedIndex])!;
            editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
            editor.Focus();
        };
        bar.Children.Add(colors);
        root.Children.Add(bar);
        // Created after the toolbar, so the loop below gives the command buttons their target once
        // the editor exists.
        editor = new RichTextBox { MinHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, AcceptsTab = false, Document = new FlowDocument { PagePadding = new Thickness(8) }, BorderThickness = new Thickness(1) };
        // The theme colours are resource references, so editor.Foreground follows the theme.
        // Colour entry 0 and the colour capture both compare against this value.
        editor.SetResourceReference(BackgroundProperty, "SolidBackGroundColor");
        editor.SetResourceReference(ForegroundProperty, "SolidTextColorOnBackground");
        editor.SetResourceReference(BorderBrushProperty, "SolidBorderColor");
        // With CommandTarget set, the bold, italic and underline commands act on this RichTextBox
        // wherever keyboard focus is.
        foreach (var button in bar.Children.OfType<Button>()) button.CommandTarget = editor;
        System.Windows.Automation.AutomationProperties.SetName(editor, Valrolor.Properties.ResDataEntry.DocumentText);
        editor.SelectionChanged += (_, _) => UpdateToolbar();
        editor.TextChanged += (_, _) => { if (!loading) TextChanged?.Invoke(this, new RoutedEventArgs()); };
        // Every paste goes through OnPasting, which either inserts the RTF itself or restricts the
        // data to Unicode text.
        DataObject.AddPastingHandler(editor, OnPasting);
        pasteStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        DockPanel.SetDock(pasteStatus, Dock.Bottom);
        root.Children.Add(pasteStatus);
        editor.AllowDrop = false;
        // Added last, so the DockPanel fills the space left between the toolbar and the status
        // line with the editor.
        root.Children.Add(editor);
        Content = root;
    }

    /// <summary>Loads content and falls back to legacy plain text.</summary>
    public void Load(CoreToolKit.IO.RichTextContent? content, string? legacyText)
    {
        // When content is null, plain text built from legacyText is used instead. The result is
        // validated against MaximumCharacters before it is shown.
        var value = (content ?? CoreToolKit.IO.RichTextContent.FromText(legacyText)).Validate(MaximumCharacters);
        loading = true;
        try
        {
            // Replacing Document fires the editor's TextChanged, which the loading flag
            // suppresses. Any paste notice left from earlier content is hidden.
            editor.Document = CreateDocument(value);
            pasteStatus.Visibility = Visibility.Collapsed;
            // Collapsing the selection to the start makes UpdateToolbar show the first paragraph's
            // style.
            editor.Selection.Select(editor.Document.ContentStart, editor.Document.ContentStart);
            UpdateToolbar();
        }
        finally { loading = false; }
    }

    /// <summary>Captures current formatted content.</summary>
    public CoreToolKit.IO.RichTextContent GetContent()
    {
        // Uses the same capture as pastes, so lists, sections and tables come back flattened into
        // plain paragraphs.
        return CaptureDocument(editor.Document).Validate(MaximumCharacters);
    }

    /// <summary>Inserts sanitized RTF clipboard content.</summary>
    public void PasteRtf(string rtf)
    {
        // Four cases throw ArgumentException, which OnPasting turns into a plain-text paste: blank
        // input, more than 16,777,216 characters, text not starting with the RTF header, or an
        // object, objdata, pict or filetbl control word.
        if (string.IsNullOrWhiteSpace(rtf) || rtf.Length > 16_777_216 || !rtf.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal) || Regex.IsMatch(rtf, @"\\(?:object|objdata|pict|filetbl)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new ArgumentException(Valrolor.Properties.ResDataEntry.UnsupportedPaste);
        var document = new FlowDocument();
        // The RTF is encoded as ASCII and parsed into a scratch document, not into the editor.
        using (var buffer = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(rtf)))
            new TextRange(document.ContentStart, document.ContentEnd).Load(buffer, DataFormats.Rtf);
        // Capturing into the model and rebuilding with CreateDocument keeps only the paragraph and
        // run formatting the model stores. The paste is checked against 1,000,000 characters
        // rather than MaximumCharacters.
        var content = CaptureDocument(document).Validate(1_000_000);
        var flow = CreateDocument(content);
        using var output = new MemoryStream();
        // The rebuilt document is written back to RTF because Selection.Load reads its replacement
        // from a stream.
        new TextRange(flow.ContentStart, flow.ContentEnd).Save(output, DataFormats.Rtf);
        output.Position = 0;
        editor.Selection.Load(output, DataFormats.Rtf);
        // Puts the caret after the inserted content.
        editor.CaretPosition = editor.Selection.End;
        pasteStatus.Visibility = Visibility.Collapsed;
        editor.Focus();
    }

    /// <summary>Moves keyboard focus into the document surface.</summary>
    public bool FocusText()
    {
        return editor.Focus();
    }

    private void OnPasting(object sender, DataObjectPastingEventArgs args)
    {
        // RTF is tried first. On success the default paste is cancelled, because PasteRtf has
        // already inserted the content.
        if (args.SourceDataObject.GetDataPresent(DataFormats.Rtf, false) && args.SourceDataObject.GetData(DataFormats.Rtf, false) is string rtf)
        {
            try { PasteRtf(rtf); args.CancelCommand(); return; }
            catch (Exception ex) when (ex is ArgumentException or IOException or FormatException)
            {
                pasteStatus.Text = Valrolor.Properties.ResDataEntry.PlainTextPaste;
                pasteStatus.Visibility = Visibility.Visible;
            }
        }
        // If there is no Unicode text either, the paste is cancelled completely.
        if (!args.SourceDataObject.GetDataPresent(DataFormats.UnicodeText)) { args.CancelCommand(); return; }
        // Replacing the data object drops every other format, so only the plain text reaches the
        // editor.
        args.DataObject = new DataObject(DataFormats.UnicodeText, (string)args.SourceDataObject.GetData(DataFormats.UnicodeText)!);
        args.FormatToApply = DataFormats.UnicodeText;
    }

    private FlowDocument CreateDocument(CoreToolKit.IO.RichTextContent value)
    {
        var document = new FlowDocument { PagePadding = new Thickness(8) };
        foreach (var source in value.Paragraphs)
        {
            // Tag keeps the heading level for UpdateToolbar and CaptureBlocks. Level 1 gets size
            // 22, level 2 gets 18, and any other level gets the control's FontSize.
            var paragraph = new Paragraph { Tag = source.Heading, FontSize = source.Heading == 1 ? 22 : source.Heading == 2 ? 18 : FontSize };
            // An alignment name that cannot be parsed leaves the paragraph's default alignment.
            if (Enum.TryParse(source.Alignment, out TextAlignment alignment)) paragraph.TextAlignment = alignment;
            foreach (var sourceRun in source.Runs)
            {
                var run = new Run(sourceRun.Text) { FontWeight = sourceRun.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = sourceRun.Italic ? FontStyles.Italic : FontStyles.Normal };
                if (sourceRun.Underline) run.TextDecorations = TextDecorations.Underline;
                // An empty colour leaves the run inheriting the theme foreground. Otherwise a
                // string such as "#B71C1C" is converted to a brush.
                if (sourceRun.Color.Length > 0) run.Foreground = (Brush)new BrushConverter().ConvertFromString(sourceRun.Color)!;
                if (sourceRun.FontFamily.Length > 0) run.FontFamily = new FontFamily(sourceRun.FontFamily);
                // A size of zero means the run inherits its paragraph's size.
                if (sourceRun.FontSize != 0) run.FontSize = sourceRun.FontSize;
                paragraph.Inlines.Add(run);
            }
            document.Blocks.Add(paragraph);
        }
        return document;
    }

    private CoreToolKit.IO.RichTextContent CaptureDocument(FlowDocument document)
    {
        var paragraphs = new List<CoreToolKit.IO.RichTextParagraph>();
        CaptureBlocks(document.Blocks, paragraphs);
        return new CoreToolKit.IO.RichTextContent { Paragraphs = paragraphs.ToArray() };
    }


    /// <summary>
    /// Flattens nested blocks into one paragraph list in document order. Sections recurse, and list
    /// items and table cells add their paragraphs. Block types not matched here add nothing.
    /// </summary>
    private void CaptureBlocks(BlockCollection blocks, List<CoreToolKit.IO.RichTextParagraph> paragraphs)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph p)
            {
                var runs = new List<CoreToolKit.IO.RichTextRun>(); Capture(p.Inlines, runs);
                // A paragraph whose Tag is not an int, such as one from pasted RTF, is stored with
                // heading 0.
                paragraphs.Add(new CoreToolKit.IO.RichTextParagraph { Heading = p.Tag as int? ?? 0, Alignment = p.TextAlignment.ToString(), Runs = runs.ToArray() });
            }
            else if (block is Section section) CaptureBlocks(section.Blocks, paragraphs);
            else if (block is List list)
            {
                // Numbering starts at StartIndex and advances for every item, even one that yields
                // no paragraph. In a decimal list starting at 3, the second item gets "4. ".
                var number = list.StartIndex;
                foreach (ListItem item in list.ListItems)
                {
                    var before = paragraphs.Count;
                    CaptureBlocks(item.Blocks, paragraphs);
                    // The marker is added as its own leading run on the item's first captured
                    // paragraph only. Every marker style other than Decimal becomes a bullet.
                    if (paragraphs.Count > before)
                    {
                        var marker = list.MarkerStyle == TextMarkerStyle.Decimal ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " : "• ";
                        paragraphs[before].Runs = new[] { new CoreToolKit.IO.RichTextRun { Text = marker } }.Concat(paragraphs[before].Runs).ToArray();
                    }
                    number++;
                }
            }
            else if (block is Table table)
                foreach (var group in table.RowGroups)
                    foreach (var row in group.Rows)
                        foreach (var cell in row.Cells) CaptureBlocks(cell.Blocks, paragraphs);
        }
    }

    /// <summary>
    /// Spans are recursed into, so each child inline is recorded separately. Its read properties
    /// include formatting inherited from the enclosing span.
    /// </summary>
    private void Capture(InlineCollection inlines, List<CoreToolKit.IO.RichTextRun> runs)
    {
        foreach (var inline in inlines)
        {
            if (inline is Span span) Capture(span.Inlines, runs);
            else
            {
                // A Run gives its text and a LineBreak becomes "\n". Any other inline gives an
                // empty string and is skipped.
                var text = inline is Run run ? run.Text : inline is LineBreak ? "\n" : "";
                if (text.Length == 0) continue;
                // A colour equal to the editor's foreground is stored empty, so it keeps following
                // the theme. Other solid colours are written as #RRGGBB without alpha, and brushes
                // that are not solid are stored empty.
                var color = inline.Foreground is SolidColorBrush brush && !object.Equals(inline.Foreground, editor.Foreground) ? "#" + brush.Color.R.ToString("X2") + brush.Color.G.ToString("X2") + brush.Color.B.ToString("X2") : "";
                runs.Add(new CoreToolKit.IO.RichTextRun
                {
                    Text = text,
                    Bold = inline.FontWeight >= FontWeights.Bold,
                    Italic = inline.FontStyle == FontStyles.Italic,
                    Underline = inline.TextDecorations.Contains(TextDecorations.Underline[0]),
                    Color = color,
                    FontFamily = inline.FontFamily.Source,
                    FontSize = inline.FontSize
                });
            }
        }
    }

    private void ApplyHeading(int heading)
    {
        if (editor is null || heading < 0) return;
        // The range test is inclusive at both ends, so a caret on a boundary touches both
        // neighbouring paragraphs. Only top-level paragraphs are searched, so paragraphs inside
        // lists, sections or tables stay unchanged.
        foreach (var p in editor.Document.Blocks.OfType<Paragraph>().Where(p => p.ContentStart.CompareTo(editor.Selection.End) <= 0 && p.ContentEnd.CompareTo(editor.Selection.Start) >= 0))
        {
            p.Tag = heading;
            p.FontSize = heading == 1 ? 22 : heading == 2 ? 18 : FontSize;
            // The size is also applied to the content, because runs carrying their own FontSize
            // would otherwise keep it.
            new TextRange(p.ContentStart, p.ContentEnd).ApplyPropertyValue(TextElement.FontSizeProperty, p.FontSize);
        }
        // Raised directly, without checking the loading flag, so listeners see the style change.
        TextChanged?.Invoke(this, new RoutedEventArgs());
        editor.Focus();
    }

    private void UpdateToolbar()
    {
        synchronizing = true;
        try
        {
            // A paragraph without an int Tag shows as Body.
            headings.SelectedIndex = editor.Selection.Start.Paragraph?.Tag as int? ?? 0;
            var brush = editor.Selection.GetPropertyValue(TextElement.ForegroundProperty) as SolidColorBrush;
            var key = brush == null ? "" : "#" + brush.Color.R.ToString("X2") + brush.Color.G.ToString("X2") + brush.Color.B.ToString("X2");
            // Matching compares #RRGGBB text and ignores alpha. The theme foreground selects entry
            // 0. A mixed selection or any other colour selects -1, which leaves the box empty, and
            // the colour handler ignores that index.
            colors.SelectedIndex = key == "#1565C0" ? 1 : key == "#B71C1C" ? 2 : key == "#2E7D32" ? 3 : Equals(brush, editor.Foreground) ? 0 : -1;
        }
        finally { synchronizing = false; }
    }

    private void AddCommand(Panel panel, string label, System.Windows.Input.RoutedUICommand command)
    {
        // AccessText lets an underscore in the label mark an access key. Because the button is not
        // focusable, clicking it does not take focus from the editor.
        var button = new Button { Content = new AccessText { Text = label }, Command = command, Padding = new Thickness(8, 3, 8, 3), Focusable = false };
        panel.Children.Add(button);
    }
}
