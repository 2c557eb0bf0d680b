/*
 * Models rich text as paragraphs of styled runs. Validate checks a whole document in one call
 * against fixed structural limits and a caller-supplied character limit, and returns a normalized
 * copy. FromText and ToString convert between plain strings and this model. Any rule that fails
 * throws RichTextValidationException, which carries an error kind plus an actual and a maximum
 * value, and uses a localized message.
 */
using CoreToolKit.Resources;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CoreToolKit.IO
{
    public sealed class RichTextContent
    {
        public int FormatVersion { get; set; } = 1;
        public RichTextParagraph[] Paragraphs { get; set; } = Array.Empty<RichTextParagraph>();

        /// <summary>
        /// Checks run in order: version, paragraph count, structure and counts, totals, run styles,
        /// then characters. The first failure throws, and the instance itself is never modified.
        /// </summary>
        public RichTextContent Validate(int maximumCharacters)
        {
            if (maximumCharacters < 0) throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
            if (FormatVersion != 1) throw new RichTextValidationException(RichTextValidationError.UnsupportedFormat, FormatVersion);
            if (Paragraphs == null) throw new RichTextValidationException(RichTextValidationError.InvalidStructure);
            if (Paragraphs.Length > 500)
                throw new RichTextValidationException(RichTextValidationError.TooManyParagraphs, Paragraphs.Length, 500);
            // Each paragraph boundary counts as one character, matching the "\n" that ToString
            // inserts. For example, paragraphs "ab", "c" and "" give 2 + 2 + 1 + 0 = 5, the length
            // of "ab\nc\n". An empty array gives 0.
            long characters = Math.Max(0, Paragraphs.Length - 1);
            var runs = 0L;
            foreach (var paragraph in Paragraphs)
            {
                // A null Alignment fails the Contains test, so it is reported as a structural
                // error.
                if (paragraph == null || paragraph.Runs == null
                    || paragraph.Heading < 0 || paragraph.Heading > 2
                    || !new[] { "", "Left", "Center", "Right", "Justify" }.Contains(paragraph.Alignment))
                    throw new RichTextValidationException(RichTextValidationError.InvalidStructure);
                runs += paragraph.Runs.Length;
                foreach (var run in paragraph.Runs)
                {
                    if (run == null || run.Text == null || run.Color == null || run.FontFamily == null)
                        throw new RichTextValidationException(RichTextValidationError.InvalidStructure);
                    characters += run.Text.Length;
                }
            }
            // The totals are compared only after every paragraph and run has passed the null
            // checks, so a null run is reported before any length error.
            if (characters > maximumCharacters) throw new RichTextValidationException(RichTextValidationError.TextTooLong, characters, maximumCharacters);
            if (runs > 2000) throw new RichTextValidationException(RichTextValidationError.TooManyRuns, runs, 2000);
            // SelectMany cannot meet a null here, because the first pass already rejected null
            // paragraphs, run arrays and runs.
            foreach (var run in Paragraphs.SelectMany(paragraph => paragraph.Runs))
            {
                // Color must be empty or "#" plus six hex digits, and FontSize must be 0 or
                // between 4 and 200. NaN needs its own test: every range comparison with NaN is
                // false, so it would otherwise pass.
                if (run.Color.Length != 0 && (run.Color.Length != 7 || !Regex.IsMatch(run.Color, "^#[0-9a-fA-F]{6}$"))
                    || double.IsNaN(run.FontSize) || double.IsInfinity(run.FontSize)
                    || (run.FontSize != 0 && (run.FontSize < 4 || run.FontSize > 200))
                    || run.FontFamily.Length > 100 || !Regex.IsMatch(run.FontFamily, "^[\\p{L}\\p{N} .,_-]*$"))
                    throw new RichTextValidationException(RichTextValidationError.InvalidStructure);
                var text = run.Text;
                for (var index = 0; index < text.Length; index++)
                {
                    var character = text[index];
                    // Line feeds, carriage returns and tabs are the only control characters
                    // accepted. The offending character is stored as its numeric code in Actual.
                    if (char.IsControl(character) && character != '\n' && character != '\r' && character != '\t')
                        throw new RichTextValidationException(RichTextValidationError.InvalidCharacter, character);
                }
            }
            // The copy has its own arrays and runs, and colors are uppercased, so "#a1b2c3"
            // becomes "#A1B2C3". FormatVersion keeps its default of 1.
            return new RichTextContent
            {
                Paragraphs = Paragraphs.Select(paragraph => new RichTextParagraph
                {
                    Heading = paragraph.Heading,
                    Alignment = paragraph.Alignment,
                    Runs = paragraph.Runs.Select(run => new RichTextRun
                    {
                        Text = run.Text, Bold = run.Bold, Italic = run.Italic, Underline = run.Underline,
                        Color = run.Color.ToUpperInvariant(), FontFamily = run.FontFamily, FontSize = run.FontSize
                    }).ToArray()
                }).ToArray()
            };
        }

        /// <summary>
        /// A null string becomes one paragraph holding a single empty run.
        /// </summary>
        public static RichTextContent FromText(string text) => new RichTextContent
        {
            Paragraphs = new[] { new RichTextParagraph { Runs = [new RichTextRun { Text = text ?? "" }] } }
        };

        public override string ToString() => string.Join("\n", Paragraphs.Select(p => string.Concat(p.Runs.Select(r => r.Text))));
    }

    public sealed class RichTextParagraph
    {
        public int Heading { get; set; }
        public string Alignment { get; set; } = "";
        public RichTextRun[] Runs { get; set; } = Array.Empty<RichTextRun>();
    }

    public sealed class RichTextRun
    {
        public string Text { get; set; } = "";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string FontFamily { get; set; } = "";
        public double FontSize { get; set; }
        public string Color { get; set; } = "";
    }

    public sealed class RichTextValidationException : ArgumentException
    {
        public RichTextValidationError Error { get; }
        public long Actual { get; }
        public long Maximum { get; }
        /// <summary>
        /// The resource message is formatted with actual as {0} and maximum as {1}, using the
        /// current culture.
        /// </summary>
        public RichTextValidationException(RichTextValidationError error, long actual = 0, long maximum = 0)
            : base(string.Format(CultureInfo.CurrentCulture, GetMessage(error), actual, maximum))
        { Error = error; Actual = actual; Maximum = maximum; }

        /// <summary>
        /// Any error kind not listed here gets the InvalidStructure message.
        /// </summary>
        private static string GetMessage(RichTextValidationError error) => error switch
        {
            RichTextValidationError.UnsupportedFormat => ResRichTextValidation.UnsupportedFormat,
            RichTextValidationError.TextTooLong => ResRichTextValidation.TextTooLong,
            RichTextValidationError.TooManyParagraphs => ResRichTextValidation.TooManyParagraphs,
            RichTextValidationError.TooManyRuns => ResRichTextValidation.TooManyRuns,
            RichTextValidationError.InvalidCharacter => ResRichTextValidation.InvalidCharacter,
            _ => ResRichTextValidation.InvalidStructure
        };
    }
}
