/*
 * Looks up a French establishment by its 14-digit SIRET through a JSON search service and maps the
 * match into a BusinessEstablishment. FindBySiretAsync normalizes the number, runs one GET under a
 * 15-second limit and buffers at most 1 MiB of body. It then scans the results for a head office
 * or matching establishment with that exact SIRET. Read, ReadAddress and ReadVatNumbers build the
 * record through Text, which turns missing or non-string properties into "".
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CoreToolKit.IO;

namespace CoreToolKit.Com.BusinessRegistry {
    /// <summary>
    /// Result record: Source holds the registry endpoint the data came from, and RetrievedAtUtc
    /// holds the time the record was built.
    /// </summary>
    public sealed class BusinessEstablishment {
        public string Siret { get; set; } = "";
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public PostalAddress PostalAddress { get; set; }
        public string[] VatNumbers { get; set; } = Array.Empty<string>();
        public bool IsClosed { get; set; }
        public string Source { get; set; } = "";
        public DateTimeOffset RetrievedAtUtc { get; set; }
    }

    /// <summary>
    /// Owns no HttpClient lifetime; the caller passes in the client and it is only used for GET
    /// requests.
    /// </summary>
    public sealed class FrenchBusinessRegistryClient {
        readonly HttpClient client;
        readonly Uri endpoint;
        public FrenchBusinessRegistryClient(HttpClient client, Uri endpoint) {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            if (endpoint == null || !endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttps
                || endpoint.UserInfo.Length != 0 || endpoint.Query.Length != 0
                || endpoint.Fragment.Length != 0) throw new ArgumentException(nameof(endpoint));
            this.endpoint = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/");
        }
        /// <summary>
        /// Strips all whitespace and then requires exactly 14 ASCII digits, so "123 456 789 00012"
        /// becomes "12345678900012". The 100-character cap is checked before stripping.
        /// </summary>
        public static string NormalizeSiret(string siret) {
            if (siret == null || siret.Length > 100)
                throw new ArgumentException(nameof(siret));
            string value = new string(siret.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (value.Length != 14 || value.Any(c => c < '0' || c > '9'))
                throw new ArgumentException(nameof(siret));
            return value;
        }
        public async Task<BusinessEstablishment> FindBySiretAsync(string siret,
            CancellationToken cancellationToken = default) {
            string normalized = NormalizeSiret(siret);
            // Links the caller's token with a 15-second timer; whichever fires first cancels the
            // request, the body read and the parse.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var token = timeout.Token;
                using (var response = await client.GetAsync(new Uri(endpoint,
                    $"search?q={normalized}&per_page=1"), HttpCompletionOption.ResponseHeadersRead,
                    token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    var length = response.Content.Headers.ContentLength;
                    // Rejects early when the declared length is over 1 MiB. The loop below still
                    // enforces the cap, because the header may be missing or wrong.
                    if (length != null && length.Value > 1024L * 1024)
                        throw new InvalidDataException("BusinessRegistryResponseSize");
                    using (var input = await response.Content.ReadAsStreamAsync()
                        .ConfigureAwait(false))
                    using (var buffered = new MemoryStream()) {
                    var omitted = new byte[8192];
                    int omittedCount;
                    while ((omittedCount = await input.ReadAsync(omitted, 0,
                        omitted.Length, token).ConfigureAwait(false)) != 0) {
                        // Counts the bytes buffered so far plus this chunk, so the body is
                        // rejected as soon as it would pass 1 MiB instead of after it is fully
                        // read.
                        if (buffered.Length + omittedCount > 1024L * 1024)
                            throw new InvalidDataException("BusinessRegistryResponseSize");
                        buffered.Write(omitted, 0, omittedCount);
                    }
                    // Rewinds the buffer so the parser starts at the first byte written.
                    buffered.Position = 0;
                    using (var document = await JsonDocument.ParseAsync(buffered,
                        cancellationToken: token).ConfigureAwait(false)) {
                        if (!document.RootElement.TryGetProperty("results", out var results)
                            || results.ValueKind != JsonValueKind.Array)
                            throw new InvalidDataException("BusinessRegistryResults");
                        // For each company, its head office ("siege") is tried before the listed
                        // matching establishments. The first entry whose "siret" equals the
                        // normalized value wins.
                        foreach (JsonElement company in results.EnumerateArray()) {
                            if (company.TryGetProperty("siege", out var headOffice)
                                && headOffice.ValueKind == JsonValueKind.Object
                                && Text(headOffice, "siret") == normalized)
                                return Read(company, headOffice, normalized);
                            if (!company.TryGetProperty("matching_etablissements", out var matches)
                                || matches.ValueKind != JsonValueKind.Array) continue;
                            foreach (JsonElement establishment in matches.EnumerateArray()) {
                                if (Text(establishment, "siret") == normalized)
                                    return Read(company, establishment, normalized);
                            }
                        }
                    }
                    }
                    // Reached when the response held no establishment with that exact SIRET,
                    // including an empty "results" array.
                    return null;
                }
            }
        }
        /// <summary>
        /// Requires a company name of 1 to 200 characters and an address of at most 2000. The
        /// establishment is marked closed only when "etat_administratif" is exactly "F".
        /// </summary>
        BusinessEstablishment Read(JsonElement company, JsonElement establishment, string siret) {
            string name = Text(company, "nom_complet"), address = Text(establishment, "adresse");
            if (name.Length == 0 || name.Length > 200 || address.Length > 2000)
                throw new InvalidDataException("BusinessRegistryFields");
            return new BusinessEstablishment {
                Siret = siret, Name = name, Address = address,
                PostalAddress = ReadAddress(establishment),
                VatNumbers = ReadVatNumbers(company),
                IsClosed = Text(establishment, "etat_administratif") == "F",
                Source = endpoint.AbsoluteUri, RetrievedAtUtc = DateTimeOffset.UtcNow };
        }
        static PostalAddress ReadAddress(JsonElement establishment) {
            // Joins the non-empty street parts with single spaces, so a number "12" and street
            // "RUE X" with the other parts empty give "12 RUE X".
            string line1 = string.Join(" ", new[] {
                Text(establishment, "numero_voie"), Text(establishment, "indice_repetition"),
                Text(establishment, "type_voie"), Text(establishment, "libelle_voie")
            }.Where(value => value.Length != 0));
            string postal = Text(establishment, "code_postal");
            string city = Text(establishment, "libelle_commune");
            // With no street parts at all, no structured address is produced and PostalAddress
            // stays null.
            if (line1.Length == 0) return null;
            return new PostalAddress {
                AddressLine1 = line1,
                AddressLine2 = Text(establishment, "complement_adresse"),
                PostalCode = postal, City = city }.Validate();
        }
        static string[] ReadVatNumbers(JsonElement company) {
            // A missing or null "tva" means no VAT numbers. Any other non-array value, or an array
            // longer than 100 items, is rejected.
            if (!company.TryGetProperty("tva", out var values)
                || values.ValueKind == JsonValueKind.Null) return Array.Empty<string>();
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 100)
                throw new InvalidDataException("BusinessRegistryVat");
            var result = values.EnumerateArray().Select(value =>
                value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "").ToArray();
            // Each number must be 13 characters starting with "FR". Characters 3 and 4 must be
            // digits or uppercase letters, and every character from the fifth onward must be a
            // digit.
            if (result.Any(value => !(value.Length == 13 && value.StartsWith("FR", StringComparison.Ordinal)
                && !value.Skip(2).Take(2).Any(c => (c < '0' || c > '9') && (c < 'A' || c > 'Z')))
                || value.Skip(4).Any(c => c < '0' || c > '9')))
                throw new InvalidDataException("BusinessRegistryVat");
            // Drops exact duplicates, keeping the first occurrence's order.
            return result.Distinct(StringComparer.Ordinal).ToArray();
        }
        static string Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
    }
}
