namespace CoreToolKit.IO
{
    public enum PdfTextAlignment
    {
        Left,
        Right
    }

    /// <summary>Style de texte d'un PdfLayoutDocument.</summary>
    public sealed class PdfTextStyle
    {
        public double Size { get; set; } = 10;
        public bool Bold { get; set; }
        public double LineHeight { get; set; } = 12;
        /// <summary>Couleur au format "#RRGGBB".</summary>
        public string Color { get; set; } = "#000000";
    }
}
