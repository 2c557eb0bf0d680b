using System;
using System.Collections.Generic;

namespace CoreToolKit.UsersManagement
{
    /// <summary>Stable application-defined resource grants.</summary>
    public static class ResourceAccessPolicy
    {
        /// <summary>Resolves the most specific grant for a resource path.</summary>
        public static ResourceAccessLevel Resolve(
            IEnumerable<KeyValuePair<string, ResourceAccessLevel>> grants, string resource)
        {
            if (grants == null) throw new ArgumentNullException(nameof(grants));
            ValidatePath(resource);
            // A resource matched by no grant resolves to None.
            ResourceAccessLevel result = ResourceAccessLevel.None;
            int matchedLength = -1;
            foreach (KeyValuePair<string, ResourceAccessLevel> grant in grants)
            {
                ValidatePath(grant.Key);
                // Grants are validated even when they do not match, so one bad entry makes the
                // whole call throw.
                if (!Enum.IsDefined(typeof(ResourceAccessLevel), grant.Value))
                    throw new ArgumentOutOfRangeException(nameof(grants));
                // Matching is by whole segments: "a/b" covers "a/b" and "a/b/c" but not "a/bc".
                // The longest matching grant wins; among equal paths the highest level is kept.
                if ((resource == grant.Key || resource.StartsWith(grant.Key + "/", StringComparison.Ordinal))
                    && (grant.Key.Length > matchedLength ||
                        (grant.Key.Length == matchedLength && grant.Value > result)))
                {
                    result = grant.Value;
                    matchedLength = grant.Key.Length;
                }
            }
            return result;
        }

        private static void ValidatePath(string path)
        {
            // Paths must be non-blank, at most 160 characters, with no leading, trailing or
            // doubled slash.
            if (string.IsNullOrWhiteSpace(path) || path.Length > 160 ||
                path.StartsWith("/", StringComparison.Ordinal) ||
                path.EndsWith("/", StringComparison.Ordinal) ||
                path.Contains("//"))
                throw new ArgumentException("Chemin de ressource invalide.", nameof(path));
        }
    }
}
