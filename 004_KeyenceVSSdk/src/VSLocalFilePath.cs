using System.Diagnostics.CodeAnalysis;
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// A local file path.
    /// </summary>
    public class VSLocalFilePath : ValueObjectBase<VSLocalFilePath>
    {
        /// <summary>
        /// Initializes new instance of the VSLocalFilePath class.
        /// </summary>
        /// <param name="path">The Windows full path.</param>
        /// <param name="result">The out parameter to receive the created instance.</param>
        /// <returns>true if created successfully, otherwise false.</returns>
        public static bool TryCreate(string path, out VSLocalFilePath? result)
        {
            // Only null or empty is rejected. The path is not checked for format or existence.
            result = null;

            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            result = new VSLocalFilePath(path);
            return true;
        }

        private VSLocalFilePath(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Gets the path.
        /// </summary>
        public string Path { get; }

        /// <inheritdoc/>
        protected override bool EqualsCore(VSLocalFilePath other)
        {
            // Exact, case-sensitive comparison, so paths differing only in case or separators are
            // unequal even where Windows resolves them to one file.
            return Path == other.Path;
        }

        /// <inheritdoc/>
        protected override int GetHashCodeCore()
        {
            if (Path is null)
            {
                return 0;
            }

            return Path.GetHashCode();
        }
    }
}
