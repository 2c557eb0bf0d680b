/*
 * Builds a read-only documentation topic from one JSON element. Text fields must be non-blank,
 * list fields must have no blank or duplicate entries, and the content must match its stored
 * SHA-256. Any failure throws InvalidDataException, or the JsonElement's own exception for a
 * missing property or wrong kind.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Security.Cryptography;

using System.Text;

using System.Text.Json;



namespace CoreToolKit.IO

{

public sealed class DocumentationTopic

{

public string Id { get; }

public string ParentId { get; }

public string Language { get; }

public string Title { get; }

public string Summary { get; }

public string Module { get; }

public IReadOnlyList<string> Functions { get; }

public IReadOnlyList<string> Keywords { get; }

public IReadOnlyList<string> UiTerms { get; }

public IReadOnlyList<string> Prerequisites { get; }

public IReadOnlyList<string> RelatedTopics { get; }

public IReadOnlyList<string> Audiences { get; }

public string Content { get; }

public string ContentSha256 { get; }



internal DocumentationTopic(JsonElement item)

{

Id = Required(item, "id");

// The parentId property must be present, but a JSON null becomes an empty string.
ParentId = item.GetProperty("parentId").GetString() ?? "";

Language = Required(item, "language");

Title = Required(item, "title");

Summary = Required(item, "summary");

Module = Required(item, "module");

Functions = Values(item, "functions");

Keywords = Values(item, "keywords");

UiTerms = Values(item, "uiTerms");

Prerequisites = Values(item, "prerequisites");

RelatedTopics = Values(item, "relatedTopics");

Audiences = Values(item, "audiences");

Content = Required(item, "content");

ContentSha256 = Required(item, "contentSha256");



using (SHA256 sha256 = SHA256.Create())

{

// The hash is uppercase hex with no dashes and is compared ignoring case, so a lowercase stored
// hash also matches.
string actual = BitConverter.ToString(

sha256.ComputeHash(Encoding.UTF8.GetBytes(Content)))

.Replace("-", "");

if (!actual.Equals(ContentSha256, StringComparison.OrdinalIgnoreCase))

throw new System.IO.InvalidDataException("DocumentationContentChanged");

}

}



internal static string Required(JsonElement item, string name)

{

string value = item.GetProperty(name).GetString();

if (string.IsNullOrWhiteSpace(value))

throw new System.IO.InvalidDataException("DocumentationFieldRequired:" + name);

return value;

}

private static IReadOnlyList<string> Values(JsonElement item, string name)

{

string[] values = item.GetProperty(name).EnumerateArray()

.Select(value => value.GetString()).ToArray();

// Duplicates are found with ordinal comparison, so "Save" and "save" are both kept.
if (values.Any(string.IsNullOrWhiteSpace)

|| values.Distinct(StringComparer.Ordinal).Count() != values.Length)

throw new System.IO.InvalidDataException("DocumentationValuesInvalid:" + name);

return Array.AsReadOnly(values);

}

}

}
