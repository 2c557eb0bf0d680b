/*
 * Lists the reasons a rich text can be refused: format, structure, length, counts or characters.
 */
namespace CoreToolKit.IO
{
    public enum RichTextValidationError
    {
        UnsupportedFormat,
        InvalidStructure,
        TextTooLong,
        TooManyParagraphs,
        TooManyRuns,
        InvalidCharacter
    }
}
