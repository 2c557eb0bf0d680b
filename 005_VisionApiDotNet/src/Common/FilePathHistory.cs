using System;
using System.Collections;
using System.Collections.Generic;

namespace VisionApiDotNet.Common
{
    /// <summary>
    /// Paths used before, newest first, each once.
    /// </summary>
    public class FilePathHistory : IEnumerable<string>
    {
        private readonly List<string> paths = new List<string>();

        /// <summary>
        /// Replaces the history with the paths of a text, one a line, in their order; blank lines
        /// are skipped.
        /// </summary>
        public void FromText(string text)
        {
            this.paths.Clear();
            foreach (var line in (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var path = line.Trim();
                if (path.Length > 0 && !this.paths.Contains(path))
                {
                    this.paths.Add(path);
                }
            }
        }

        /// <summary>
        /// Puts the path first; an earlier entry of the same path is dropped.
        /// </summary>
        public void Add(string path)
        {
            this.paths.Remove(path);
            this.paths.Insert(0, path);
        }

        public IEnumerator<string> GetEnumerator() => this.paths.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
