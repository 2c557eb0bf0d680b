/*
 * Plain snapshot of character and paragraph formatting flags and values; the setters are internal,
 * so only code in this assembly fills it in, and the nullable Alignment, FontFamilyName and
 * FontSize may be left null.
 */
namespace Valrolor.Controls;

public sealed class RichTextFormattingState
{
    public bool IsBold { get; internal set; }
    public bool IsItalic { get; internal set; }
    public bool IsUnderline { get; internal set; }
    public bool IsStrikethrough { get; internal set; }
    public bool IsSubscript { get; internal set; }
    public bool IsSuperscript { get; internal set; }
    public bool IsBulletList { get; internal set; }
    public bool IsNumberList { get; internal set; }
    public System.Windows.TextAlignment? Alignment { get; internal set; }
    public string? FontFamilyName { get; internal set; }
    public double? FontSize { get; internal set; }
}
