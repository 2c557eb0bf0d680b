/*
 * Tests how RequestUriUtility splits a URI into scheme, node id, domain, service and API and joins
 * them back to the same string. Also tests the request header that derives its node id from its
 * URI, the preset requests built for the controller client type, and JsonFormatter's indented and
 * compact output. Invalid input is covered too: an unknown scheme and text that is not JSON.
 */
using Newtonsoft.Json.Linq;
using VisionApiDotNet;
using VisionApiDotNet.Common;
using VisionApiDotNet.Operation.Presets;

namespace Program.Tests.VisionApiDotNet;

// URI split and join, request header, presets; JsonFormatter.
public class RequestModelTests
{
    /// <summary>
    /// Only interNode URIs carry a node id. The domain may have two segments, one, or none
    /// (domainLocal), and the API part may itself contain a slash.
    /// </summary>
    [Theory]
    [InlineData("interNode://192.168.0.10_8500/vision/3/VisionApiService/value", "interNode", "192.168.0.10_8500", "vision/3", "VisionApiService", "value")]
    [InlineData("interDomain://vision/0/VisionApiService/history/thumbnails", "interDomain", "", "vision/0", "VisionApiService", "history/thumbnails")]
    [InlineData("interDomain://system/SystemApiService/dg_config/list", "interDomain", "", "system", "SystemApiService", "dg_config/list")]
    [InlineData("domainLocal://SystemApiService/operation_mode", "domainLocal", "", "", "SystemApiService", "operation_mode")]
    public void UriSplitsIntoPartsAndJoinsBack(string uri, string scheme, string nodeId, string domain, string service, string api)
    {
        var util = new RequestUriUtility(uri);

        Assert.Equal((scheme, nodeId, domain, service, api), (util.Scheme, util.NodeId, util.Domain, util.Service, util.Api));
        Assert.Equal(uri, util.Uri);
        // Setting Uri on the header is enough to fill NodeId; no separate parsing call is needed.
        var header = new CommRequestHeaderObject { Uri = uri };
        Assert.Equal(nodeId, header.NodeId);
        Assert.Equal(uri, header.Uri);
    }

    [Fact]
    public void UriNormalisesNumberedDomainAndDropsUnknownScheme()
    {
        // The leading zero of the numbered domain ("03") is dropped when the URI is joined again.
        Assert.Equal("interDomain://vision/3/VisionApiService/value", new RequestUriUtility("interDomain://vision/03/VisionApiService/value").Uri);
        // An unrecognised scheme yields an empty string instead of an exception.
        Assert.Equal("", RequestUriUtility.CreateUri("http", "", "vision/0", "VisionApiService", "value"));
    }

    [Fact]
    public void PresetsCarryTheClientTypeAValidUriAndJsonBodies()
    {
        // The preset list mixes null entries and group entries with the requests, so both are
        // filtered out before the per-request checks.
        var presets = new RequestPresetCreator().Create(ClientType.Controller).ToList();
        var requests = presets.Where(p => p != null && !p.IsGroup).ToList();

        Assert.Contains(presets, p => p == null);
        Assert.Contains(presets, p => p != null && p.IsGroup);
        Assert.True(requests.Count > 50);
        Assert.All(requests, p =>
        {
            Assert.Equal(ClientType.Controller, p.ClientType);
            Assert.Equal(ContentType.JSON, p.ContentType);
            Assert.NotEqual("", p.Uri);
            // Each preset URI is already in normalised form, since parsing and joining it changes
            // nothing.
            Assert.Equal(p.Uri, new RequestUriUtility(p.Uri).Uri);
            // JToken.Parse throws on invalid JSON, so this line is the body check.
            JToken.Parse(p.BodyText);
        });
        var remove = requests.Single(p => p.Header == "POST Worksheet Remove");
        Assert.Equal("ActionWorksheetRemove", (string)JObject.Parse(remove.BodyText)["schemaType"]!);
    }

    [Fact]
    public void JsonFormatterIndentsCompactsAndKeepsInvalidText()
    {
        // Line endings are normalised so the expected two-space-indented text matches on any
        // platform.
        Assert.Equal("{\n  \"a\": [\n    1,\n    2\n  ]\n}", JsonFormatter.Format("{\"a\":[1,2]}").Replace("\r\n", "\n"));
        Assert.Equal("{\"a\":[1,2]}", JsonFormatter.FormatNoIndented("{ \"a\" : [ 1, 2 ] }"));
        // Both formatters return text that does not parse unchanged, rather than throwing.
        Assert.Equal("not json {", JsonFormatter.Format("not json {"));
        Assert.Equal("not json {", JsonFormatter.FormatNoIndented("not json {"));
    }
}
