namespace Valrolor.Data
{
    /// <summary>
    /// Date formats available for exported file names and values.
    /// </summary>
    public enum ExportDateFormats
    {
        /// <summary>
        /// Member names spell the date pattern, except None and TimeStampUnixFormat.
        /// </summary>
        None = 0,
        yyyyMMdd_HHmmss = 1,
        yyyyMMddHHmmss = 2,
        yyyyMMdd = 3,
        yyyy_MM_dd_HHmmss = 4,
        yyyy_MM_dd__HH_mm_ss = 5,
        TimeStampUnixFormat = 6,
    }
}
