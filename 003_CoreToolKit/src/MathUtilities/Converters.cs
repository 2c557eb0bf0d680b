namespace CoreToolKit.MathUtilities
{
    /// <summary>
    /// Fournit des méthodes de conversion utilitaires pour les opérations mathématiques courantes.
    /// </summary>
    public static class Converters
    {
        /// <summary>
        /// Convertit une valeur d'une plage source vers une plage cible.
        /// </summary>
        /// <param name="value">La valeur à convertir.</param>
        /// <param name="minSrc">La valeur minimale de la plage source.</param>
        /// <param name="maxSrc">La valeur maximale de la plage source.</param>
        /// <param name="minDst">La valeur minimale de la plage cible.</param>
        /// <param name="maxDst">La valeur maximale de la plage cible.</param>
        /// <returns>La valeur convertie dans la plage cible.</returns>
        public static double Scale(double value, double minSrc, double maxSrc, double minDst, double maxDst)
        {
            // A zero-width source range would divide by zero, so every value maps to minDst.
            if (maxSrc == minSrc)
                return minDst;
            // No clamping: 5 in [0,10] maps to 50 in [0,100], and 15 extrapolates to 150.
            return minDst + (value - minSrc) * (maxDst - minDst) / (maxSrc - minSrc);
        }
    }
}
