namespace CoreToolKit.IO
{
    public enum WordTableAlignment
    {
        Left,
        Center,
        Right
    }

    /// <summary>Mise en forme d'un tableau écrit dans un signet Word.</summary>
    public sealed class WordTableLayout
    {
        /// <summary>Largeurs des colonnes en pourcentage (somme 100).</summary>
        public int[] ColumnWidths { get; set; }
        /// <summary>Largeur du tableau en pourcentage de la page (1 à 100).</summary>
        public int Width { get; set; } = 100;
        /// <summary>Colonne dont les cellules reçoivent le retrait des lignes (-1 : aucune).</summary>
        public int IndentedColumn { get; set; } = -1;
        public WordTableAlignment Alignment { get; set; }
        public WordTableAlignment[] ColumnAlignments { get; set; }
        public WordTableRowLayout[] Rows { get; set; }
        public bool RepeatHeader { get; set; }
    }

    /// <summary>Mise en forme d'une ligne de tableau Word.</summary>
    public sealed class WordTableRowLayout
    {
        public bool Bold { get; set; }
        /// <summary>Couleur du texte (6 chiffres hexadécimaux) ou null.</summary>
        public string Foreground { get; set; }
        /// <summary>Couleur de fond (6 chiffres hexadécimaux) ou null.</summary>
        public string Background { get; set; }
        /// <summary>Retrait en vingtièmes de point (0 à 1600).</summary>
        public int Indent { get; set; }
        public bool KeepWithNext { get; set; }
    }
}
