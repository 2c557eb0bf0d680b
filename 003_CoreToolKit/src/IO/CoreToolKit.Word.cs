/*
 * Edits Word packages passed as byte arrays. Read unzips a package into a map of part names to
 * bytes, enforcing size and naming limits and rejecting macros, embedded objects and external
 * content; Load and Save turn parts into XML trees and back, and the map is zipped again at the
 * end. Fill swaps bookmarked ranges for text or tables inside content controls tagged with a
 * SHA-256 of their content, so a later Fill can spot hand edits. SetFields rewrites field results,
 * and SetProperties writes document properties and refreshes controls bound to them. Each public
 * method starts from the bytes it receives, so calls chain by passing one result into the next.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Xml;
using System.Xml.Linq;

namespace CoreToolKit.IO
{
    public static class WordBookmarkDocument
    {
        /// <summary>
        /// Every content control tag written here is this prefix, the bookmark name, a colon and
        /// the content hash, for example "CoreToolKit.Zone:Total:" followed by 64 hex digits;
        /// Replace finds a zone by prefix plus name and then compares the hash part.
        /// </summary>
        private const string Prefix = "CoreToolKit.Zone:";
        /// <summary>
        /// W is the WordprocessingML namespace used for nearly every element and attribute below; R
        /// and C name the package relationship and content-type parts, and the last four cover
        /// custom and core document properties.
        /// </summary>
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
        private static readonly XNamespace Custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        private static readonly XNamespace Variant = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        private static readonly XNamespace Core = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

        public static string[] Inspect(byte[] package)
        {// Reads bookmark names only from WordprocessingML parts after strict package validation.
            var parts=Read(package); return parts.Where(p=>p.Key.StartsWith("word/",StringComparison.Ordinal)&&p.Key.EndsWith(".xml",StringComparison.Ordinal)).SelectMany(p=>Load(p.Value).Descendants(W+"bookmarkStart")).Select(e=>(string)e.Attribute(W+"name")).Where(n=>!string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).OrderBy(n=>n,StringComparer.Ordinal).ToArray();
        }

        public static byte[] Fill(byte[] package,IReadOnlyDictionary<string,WordBookmarkContent> values)
        {// Replaces fixed zones while preserving paragraph properties and all unrelated Word structures.
            // Limits: at most 100 entries, keys non-blank and up to 80 characters, no null values,
            // and at most 2,097,152 characters counting text and cells of each value plus its
            // following table. Failing any of these throws before the package is opened.
            if(values==null||values.Count>100||values.Any(pair=>string.IsNullOrWhiteSpace(pair.Key)||pair.Key.Length>80||pair.Value==null)||values.Values.Sum(value=>ContentLength(value)+ContentLength(value.FollowingTable))>2097152)throw new ArgumentException("values");
            // found records every key that matched at least one bookmark in any part; it is
            // checked only after all parts are processed.
            var parts=Read(package);var found=new HashSet<string>(StringComparer.Ordinal);
            // A package that already carries the ManagedZones property came out of an earlier
            // Fill, so Replace then demands that each bookmark sit inside a matching tagged
            // control instead of building a new one. ReadProperties reads and validates the
            // package a second time.
            bool managed=ReadProperties(package).ContainsKey("CoreToolKit.ManagedZones");
            // The part list is copied first because the loop writes each edited part back into the
            // same dictionary.
            foreach(var part in WordParts(parts).ToArray())
            {
                var document=Load(part.Value);
                // Every bookmarkStart with an exactly matching name is replaced, not just the
                // first; the matches are copied to an array because Replace moves and removes
                // elements while the search would still be running.
                foreach(var pair in values)foreach(var start in document.Descendants(W+"bookmarkStart").Where(element=>(string)element.Attribute(W+"name")==pair.Key).ToArray())
                { Replace(document,start,pair.Key,pair.Value,managed);found.Add(pair.Key); }
                // Each Word part is serialized again even if no bookmark in it matched.
                parts[part.Key]=Save(document);
            }
            // A key with no bookmark anywhere aborts the whole fill, so no partly filled package
            // is returned.
            if(values.Keys.Any(key=>!found.Contains(key)))throw new InvalidDataException("WordBookmarkMissing");
            // Any existing override for /word/document.xml gets the main-document content type,
            // whatever it said before; no override is added when none exists.
            var types=Load(parts["[Content_Types].xml"]);foreach(var item in types.Root.Elements(C+"Override").Where(e=>(string)e.Attribute("PartName")=="/word/document.xml"))item.SetAttributeValue("ContentType","application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");parts["[Content_Types].xml"]=Save(types);
            using var output=new MemoryStream();
            // The archive is opened with leaveOpen so that disposing it, which writes the ZIP
            // central directory, leaves output readable; entries come out in the dictionary's
            // enumeration order.
            using(var archive=new ZipArchive(output,ZipArchiveMode.Create,true))foreach(var part in parts){using var stream=archive.CreateEntry(part.Key,CompressionLevel.Optimal).Open();stream.Write(part.Value,0,part.Value.Length);}
            // Stamping ManagedZones = "1" puts every later Fill of this output into managed mode;
            // SetProperties unzips and validates the new bytes again before adding the property.
            return SetProperties(output.ToArray(),new Dictionary<string,string>{{"CoreToolKit.ManagedZones","1"}});
        }

        private static Dictionary<string,byte[]> Read(byte[] package)
        {// Enforces the complete ZIP, part, and property budget before any trusted Word processing.
            // The raw package may be at most 20 MiB, and null or empty input fails with the same
            // error.
            if(package==null||package.Length==0||package.Length>20*1024*1024)throw new InvalidDataException("WordPackageSize");
            var result=new Dictionary<string,byte[]>(StringComparer.Ordinal);
            using(var input=new MemoryStream(package,false))using(var archive=new ZipArchive(input,ZipArchiveMode.Read))
            {
                // Up to 2000 entries are allowed.
                if(archive.Entries.Count>2000)throw new InvalidDataException("WordPackageSize");
                long total=0;
                foreach(var entry in archive.Entries)
                {
                    // total sums the uncompressed sizes declared in the ZIP headers; because it is
                    // checked before the entry is opened, an oversized package fails without
                    // decompressing that entry.
                    string name=entry.FullName;total+=entry.Length;
                    // A name is rejected when the running total passes 80 MiB, the entry exceeds
                    // 20 MiB, the name repeats, is absolute, uses backslashes, a ".." segment or a
                    // colon, contains "vba" anywhere in any case, or lies under word/activeX/ or
                    // word/embeddings/. For example "word/vbaProject.bin" and
                    // "Word/Embeddings/x.bin" both throw.
                    if(total>80*1048576||entry.Length>20*1048576||result.ContainsKey(name)||name.StartsWith("/",StringComparison.Ordinal)||name.Contains("\\")||name.Split('/').Any(segment=>segment=="..")||name.IndexOf(':')>=0||name.IndexOf("vba",StringComparison.OrdinalIgnoreCase)>=0||name.StartsWith("word/activeX/",StringComparison.OrdinalIgnoreCase)||name.StartsWith("word/embeddings/",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("WordPackageInvalid");
                    using var stream=entry.Open();using var output=new MemoryStream();var buffer=new byte[8192];int count;
                    // Data is copied in 8 KiB chunks and reading stops as soon as it would pass
                    // the declared length, so each entry's buffer never grows beyond the header's
                    // figure even when the header understates the real size.
                    while((count=stream.Read(buffer,0,buffer.Length))>0){if(output.Length+count>entry.Length)throw new InvalidDataException("WordPackageSize"); output.Write(buffer,0,count);}
                    // The equality check also catches entries that decompress to fewer bytes than
                    // declared.
                    if(output.Length!=entry.Length)throw new InvalidDataException("WordPackageSize");
                    result.Add(name,output.ToArray());
                }
            }
            // Only these two parts are required; everything else, including styles and properties,
            // is optional.
            if(!result.ContainsKey("word/document.xml")||!result.ContainsKey("[Content_Types].xml"))throw new InvalidDataException("WordPackageInvalid");
            // The suffix test here ignores case, unlike WordParts, so parts such as
            // "word/Document.XML" are still parsed and checked even though the edit loops skip
            // them.
            foreach(var pair in result.Where(pair=>pair.Key.EndsWith(".xml",StringComparison.OrdinalIgnoreCase)||pair.Key.EndsWith(".rels",StringComparison.OrdinalIgnoreCase)))
            {
                var document=Load(pair.Value);
                // External relationship targets are tolerated only when the relationship type ends
                // in "/hyperlink"; any other external target, such as a linked image, throws.
                if(pair.Key.EndsWith(".rels",StringComparison.OrdinalIgnoreCase)&&document.Descendants(R+"Relationship").Any(element=>(string)element.Attribute("TargetMode")=="External"&&!((string)element.Attribute("Type")??"").EndsWith("/hyperlink",StringComparison.Ordinal)))throw new InvalidDataException("WordExternalContent");
                // Instructions from simple fields are gathered first; the loop below adds those of
                // complex fields, whose instruction text is split across w:instrText runs.
                var instructions=document.Descendants(W+"fldSimple").Select(element=>(string)element.Attribute(W+"instr")??"").ToList();
                var runInstruction=new StringBuilder();
                // Instruction text builds up between field characters. Each begin, separate or end
                // marker records what has built up and starts again.
                foreach(var node in document.Descendants().Where(element=>element.Name==W+"instrText"||element.Name==W+"fldChar"))
                {
                    if(node.Name==W+"instrText")runInstruction.Append(node.Value);
                    else { instructions.Add(runInstruction.ToString());runInstruction.Clear(); }
                }
                // The final add keeps text that follows the last field marker. For runs begin, "
                // INCLUDETEXT ", "\"x.docx\"", separate, the list gets " INCLUDETEXT \"x.docx\"",
                // which the check below rejects.
                instructions.Add(runInstruction.ToString());
                // Rejects altChunk imports, w:object elements, relationships whose type ends in
                // oleObject, aFChunk or attachedTemplate, and any instruction that starts, after
                // optional whitespace and in any case, with one of the listed field names followed
                // by whitespace or the end. " dde x" matches; "HYPERLINK x" and "LINKS" do not.
                if(document.Descendants(W+"altChunk").Any()||document.Descendants(W+"object").Any()||document.Descendants(R+"Relationship").Any(element=>new[]{"/oleObject","/aFChunk","/attachedTemplate"}.Any(kind=>((string)element.Attribute("Type")??"").EndsWith(kind,StringComparison.Ordinal)))||instructions.Any(instruction=>Regex.IsMatch(instruction,@"^\s*(DDEAUTO|DDE|INCLUDETEXT|INCLUDEPICTURE|LINK|DATABASE)(\s|$)",RegexOptions.IgnoreCase)))throw new InvalidDataException("WordExternalContent");
            }
            return result;
        }
        private static IEnumerable<KeyValuePair<string,byte[]>> WordParts(Dictionary<string,byte[]> parts)=>parts.Where(part=>part.Key.StartsWith("word/",StringComparison.Ordinal)&&part.Key.EndsWith(".xml",StringComparison.Ordinal));
        /// <summary>
        /// DTDs are refused, no external resources are resolved and parsing stops after 20M
        /// characters; whitespace is preserved so spaces in w:t text survive a load and save.
        /// XmlException is rewrapped so callers see one exception type for bad XML.
        /// </summary>
        private static XDocument Load(byte[] bytes){try{using var input=new MemoryStream(bytes,false);var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20L*1024*1024};using var reader=XmlReader.Create(input,settings);return XDocument.Load(reader,LoadOptions.PreserveWhitespace);}catch(XmlException error){throw new InvalidDataException("WordPackageInvalid",error);}}
        /// <summary>
        /// Writes UTF-8 without a byte order mark and without indentation, so serialization adds no
        /// whitespace nodes that Word could read as text.
        /// </summary>
        private static byte[] Save(XDocument document){using var output=new MemoryStream();var settings=new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=false};using(var writer=System.Xml.XmlWriter.Create(output,settings))document.Save(writer);return output.ToArray();}
        /// <summary>
        /// The hash is 64 uppercase hex digits, because BitConverter emits "AB-CD-..." and the
        /// dashes are stripped.
        /// </summary>
        private static string Hash(XElement element){var semantic=new StringBuilder();Semantic(element,semantic);using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(semantic.ToString()))).Replace("-","");}
        /// <summary>
        /// Flattens an element to the text a reader would see plus markers for tables, rows, cells,
        /// paragraphs, drawings, pictures, hyperlinks and simple fields, ignoring attributes and
        /// formatting. So a paragraph whose bold run holds "a&amp;b" and a break becomes
        /// "&lt;p&gt;a&amp;amp;b\n&lt;/p&gt;", and making text bold alone leaves the hash
        /// unchanged.
        /// </summary>
        private static void Semantic(XElement node,StringBuilder semantic)
        {
            // Escaping keeps typed text such as "<p>" from looking like a structural marker.
            if(node.Name==W+"t"||node.Name==W+"delText"||node.Name==W+"instrText"){semantic.Append(node.Value.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;"));return;}
            if(node.Name==W+"br"){semantic.Append('\n');return;}
            if(node.Name==W+"tab"){semantic.Append('\t');return;}
            bool structural=new[]{"tbl","tr","tc","p","drawing","pict","hyperlink","fldSimple"}.Contains(node.Name.LocalName)&&node.Name.Namespace==W;
            if(structural)semantic.Append('<').Append(node.Name.LocalName).Append('>');
            foreach(var child in node.Elements())Semantic(child,semantic);
            if(structural)semantic.Append("</").Append(node.Name.LocalName).Append('>');
        }

        private static void Replace(XDocument document,XElement start,string name,WordBookmarkContent value,bool managedPackage)
        {
            // The matching bookmarkEnd is found by w:id anywhere in the same part, taking the
            // first one with that id.
            string id=(string)start.Attribute(W+"id");var end=document.Descendants(W+"bookmarkEnd").FirstOrDefault(element=>(string)element.Attribute(W+"id")==id);
            if(end==null)throw new InvalidDataException("WordBookmarkInvalid");
            // Ancestors runs from the nearest outward, so the innermost sdt tagged for this
            // bookmark name wins; the hash after the name is not checked yet.
            var control=start.Ancestors(W+"sdt").FirstOrDefault(element=>((string)element.Element(W+"sdtPr")?.Element(W+"tag")?.Attribute(W+"val")??"").StartsWith(Prefix+name+":",StringComparison.Ordinal));
            // Content validates the value and throws ArgumentException even when the zone turns
            // out to be inline and uses only the text.
            var content=Content(value);
            // In a managed package a bookmark without its control means the zone was removed or
            // untagged by hand, so filling it is refused.
            if(managedPackage&&control==null)throw new InvalidDataException("WordManagedZoneMissing");
            if(control!=null)
            {
                var result=control.Element(W+"sdtContent");string stored=(string)control.Element(W+"sdtPr").Element(W+"tag").Attribute(W+"val");
                // The stored tag must equal prefix, name and a fresh hash of the current content;
                // any text or structure change since the last fill, or a missing sdtContent,
                // raises a conflict instead of overwriting the edit.
                if(result==null||stored!=Prefix+name+":"+Hash(result))throw new InvalidDataException("WordManagedZoneConflict");
                // Paragraphs or tables directly inside mean a block-level control; otherwise the
                // control sits inside a paragraph and can hold only runs.
                bool blocks=result.Elements(W+"p").Any()||result.Elements(W+"tbl").Any();
                if(value.Rows!=null&&!blocks)throw new InvalidDataException("WordBookmarkLayout");
                // Copies of the bookmark start and end wrap the new content so the bookmark
                // survives and the next Fill finds the same zone again.
                var updated=new XElement(W+"sdtContent",new XElement(start));
                // Inline zones keep the first run formatting found in the old content; block zones
                // get the freshly built paragraphs or tables.
                if(blocks)updated.Add(content);else updated.Add(StyledTextRuns(value.Text,result.Descendants(W+"rPr").FirstOrDefault()));updated.Add(new XElement(end));
                // The tag is re-hashed over the new content, so an unchanged zone passes the check
                // above on the next fill.
                control.Element(W+"sdtPr").Element(W+"tag").SetAttributeValue(W+"val",Prefix+name+":"+Hash(updated));result.ReplaceWith(updated);return;
            }
            // An unmanaged bookmark must start and end as direct children of one paragraph;
            // bookmarks spanning paragraphs or placed inside runs throw.
            var paragraph=start.Parent;if(paragraph.Name!=W+"p"||end.Parent!=paragraph)throw new InvalidDataException("WordBookmarkLayout");
            var nodes=paragraph.Nodes().ToArray();int begin=Array.IndexOf(nodes,(XNode)start),stop=Array.IndexOf(nodes,(XNode)end);
            // The end has to follow the start, and no other bookmark may begin between them, so
            // nested or overlapping bookmarks are rejected.
            if(stop<begin||nodes.Skip(begin+1).Take(stop-begin-1).OfType<XElement>().Any(element=>element.DescendantsAndSelf(W+"bookmarkStart").Any()))throw new InvalidDataException("WordBookmarkOverlap");
            // Formatting for the new text comes from the first rPr inside the bookmarked range, or
            // failing that from the first run of the paragraph that has one; the paragraph's pPr
            // is kept for the split below.
            var properties=paragraph.Element(W+"pPr");var textProperties=nodes.Skip(begin+1).Take(stop-begin-1).OfType<XElement>().SelectMany(node=>node.DescendantsAndSelf(W+"rPr")).FirstOrDefault()??paragraph.Elements(W+"r").Select(run=>run.Element(W+"rPr")).FirstOrDefault(property=>property!=null);
            // Everything between the markers is removed; the markers themselves stay for now so
            // they can be copied.
            foreach(var node in nodes.Skip(begin+1).Take(stop-begin-1)) node.Remove();
            // The tag starts empty and gets its value only after the content is in place.
            var replacement=new XElement(W+"sdtContent",new XElement(start));var sdt=new XElement(W+"sdt",new XElement(W+"sdtPr",new XElement(W+"tag")),replacement);
            // Text zones become an inline control in the place of the start marker, holding the
            // start copy, the runs and the end copy, so the paragraph stays one paragraph.
            if(value.Rows==null){replacement.Add(StyledTextRuns(value.Text,textProperties));replacement.Add(new XElement(end));start.ReplaceWith(sdt);end.Remove();}
            else
            {
                // Tables cannot sit inside a paragraph, so the paragraph is split: whatever
                // followed the bookmark end moves to a new paragraph that copies the original pPr.
                var followingParagraph=new XElement(W+"p",properties==null?null:new XElement(properties));
                foreach(var node in end.NodesAfterSelf().ToArray()){node.Remove();followingParagraph.Add(node);}
                // The control goes after the original paragraph as a block element. For "Total:
                // [bookmark] see below" the result is a paragraph "Total: ", the control with the
                // table, and a paragraph " see below".
                replacement.Add(content);replacement.Add(new XElement(end));start.Remove();end.Remove();paragraph.AddAfterSelf(sdt);
                // The trailing paragraph is added only when it holds something besides its
                // properties.
                if(followingParagraph.Elements().Any(element=>element.Name!=W+"pPr"))sdt.AddAfterSelf(followingParagraph);
            }
            // Hashing the finished content here lets the first managed fill of this zone pass its
            // conflict check.
            sdt.Element(W+"sdtPr").Element(W+"tag").SetAttributeValue(W+"val",Prefix+name+":"+Hash(replacement));
        }

        private static IEnumerable<XElement> TextRuns(string text)
        {
            // The method is an iterator, so a null or over-long text throws only when the runs are
            // enumerated, for example when an XElement constructor consumes them.
            if(text==null||text.Length>100000)throw new ArgumentException("text");
            // CRLF and lone CR both become LF before splitting, and a run holding a break goes
            // between lines. "a\r\nb" yields a run with text "a", a run with a break and a run
            // with text "b"; an empty string yields one run with empty text.
            var lines=text.Replace("\r\n","\n").Replace('\r','\n').Split('\n');for(int index=0;index<lines.Length;index++){if(index>0)yield return new XElement(W+"r",new XElement(W+"br"));yield return new XElement(W+"r",new XElement(W+"t",new XAttribute(XNamespace.Xml+"space","preserve"),lines[index]));}
        }
        /// <summary>
        /// Each run gets its own deep copy of the properties, inserted first because rPr must
        /// precede the run's text and one XElement cannot belong to two parents.
        /// </summary>
        private static IEnumerable<XElement> StyledTextRuns(string text,XElement properties){foreach(var run in TextRuns(text)){if(properties!=null)run.AddFirst(new XElement(properties));yield return run;}}
        /// <summary>
        /// Null rows and cells count as zero: text "ab" with rows [["x","yz"], null] measures 2 + 3
        /// = 5.
        /// </summary>
        private static long ContentLength(WordBookmarkContent value){if(value==null)return 0;long rows=value.Rows==null?0:value.Rows.Sum(row=>row==null?0:row.Sum(cell=>(long)(cell?.Length??0)));return (value.Text?.Length??0)+rows;}

        private static XElement[] Content(WordBookmarkContent value)
        {
            // A following table is allowed only one level deep and only when both values have
            // rows; a text-only value becomes one paragraph, which is what block zones receive.
            var following=value.FollowingTable;if(following!=null&&(value.Rows==null||following.Rows==null||following.FollowingTable!=null))throw new ArgumentException("value");if(value.Rows==null)return new[]{new XElement(W+"p",TextRuns(value.Text))};
            var head=Table(value);if(following==null)return new[]{head};
            // Two tables are separated by a spacer paragraph with an exact line height of 240
            // twentieths of a point, that is 12 points, and keepNext to hold it on the page with
            // the second table.
            var spacer=new XElement(W+"p",new XElement(W+"pPr",new XElement(W+"keepNext"),new XElement(W+"spacing",new XAttribute(W+"line",240),new XAttribute(W+"lineRule","exact"))));return new[]{head,spacer,Table(following)};
        }

        private static XElement Table(WordBookmarkContent value)
        {
            // Rows must be non-empty, each with the first row's cell count of 1 to 10; MaximumRows
            // 0 means no limit; RowStyles, when given, needs one non-null entry of up to 100
            // characters per row. In the plain layout three columns give gridCol 9000/3 = 3000
            // twips and cell width 5000/3 = 1666 fiftieths of a percent, the table width is 5000,
            // that is 100 percent, and the first row repeats as a header.
            if(value.MaximumRows<0||value.Rows.Length==0||(value.MaximumRows>0&&value.Rows.Length>value.MaximumRows)||value.Rows[0]==null||value.Rows[0].Length<1||value.Rows[0].Length>10||value.Rows.Any(row=>row==null||row.Length!=value.Rows[0].Length)||(value.RowStyles!=null&&(value.RowStyles.Length!=value.Rows.Length||value.RowStyles.Any(style=>style==null||style.Length>100))))throw new ArgumentException("value");if(value.TableLayout!=null)return FormattedTable(value);return new XElement(W+"tbl",new XElement(W+"tblPr",string.IsNullOrEmpty(value.TableStyle)?null:new XElement(W+"tblStyle",new XAttribute(W+"val",value.TableStyle)),new XElement(W+"tblW",new XAttribute(W+"w","5000"),new XAttribute(W+"type","pct")),new XElement(W+"tblBorders",new[]{"top","left","bottom","right","insideH","insideV"}.Select(edge=>new XElement(W+edge,new XAttribute(W+"val","single"),new XAttribute(W+"sz","4"))))),new XElement(W+"tblGrid",value.Rows[0].Select(_=>new XElement(W+"gridCol",new XAttribute(W+"w",9000/value.Rows[0].Length)))),value.Rows.Select((row,index)=>new XElement(W+"tr",index==0?new XElement(W+"trPr",new XElement(W+"tblHeader")):null,row.Select(cell=>new XElement(W+"tc",new XElement(W+"tcPr",new XElement(W+"tcW",new XAttribute(W+"w",5000/row.Length),new XAttribute(W+"type","pct"))),new XElement(W+"p",value.RowStyles!=null&&value.RowStyles[index].Length>0?new XElement(W+"pPr",new XElement(W+"pStyle",new XAttribute(W+"val",value.RowStyles[index]))):null,TextRuns(cell)))))));
        }

        public static byte[] SetFields(byte[] package,IReadOnlyDictionary<string,string> values)
        {
            // Up to 50 entries, keys up to 100 characters and values up to 10,000; a null value
            // locks matching fields without changing their displayed result.
            if(values==null||values.Count>50||values.Any(pair=>pair.Key==null||pair.Key.Length>100||pair.Value?.Length>10000))throw new ArgumentException("values");
            // Keys are normalized like field instructions, so "docproperty  Client \* MERGEFORMAT"
            // and "DOCPROPERTY \"Client\"" both become "DOCPROPERTY CLIENT"; two keys that
            // normalize alike make ToDictionary throw.
            var fields=values.ToDictionary(pair=>Instruction(pair.Key),pair=>pair.Value,StringComparer.Ordinal);
            var parts=Read(package);
            foreach(var part in WordParts(parts).ToArray())
            {
                var document=Load(part.Value);
                foreach(var field in document.Descendants(W+"fldSimple").ToArray())
                {
                    // Simple fields match on their normalized instr attribute; unmatched ones are
                    // left alone.
                    if(!fields.TryGetValue(Instruction((string)field.Attribute(W+"instr")??""),out string value))continue;
                    // The new result replaces all of the field's content with plain runs, so the
                    // old result's formatting is not carried over here, unlike complex fields
                    // below.
                    if(value!=null)field.ReplaceNodes(TextRuns(value));
                    // fldLock is set even when the value is null, so Word keeps the current result
                    // instead of recalculating it.
                    field.SetAttributeValue(W+"fldLock","true");
                }
                foreach(var paragraph in document.Descendants(W+"p").ToArray())
                {
                    // Complex fields are tracked per paragraph over its direct children, so a
                    // field must begin and end in one paragraph to be seen. begin and separator
                    // index the outermost field's markers, nested counts inner fields, and current
                    // collects instruction text from runs between begin and separate.
                    var nodes=paragraph.Elements().ToArray();int begin=-1,separator=-1,nested=0;var current="";
                    for(int index=0;index<nodes.Length;index++)
                    {
                        // type is null for children that are not runs carrying a field character;
                        // such children only add instruction text or are skipped.
                        var type=(string)nodes[index].Element(W+"fldChar")?.Attribute(W+"fldCharType");
                        // A begin while a field is open is an inner field; only its depth is
                        // counted.
                        if(type=="begin"){if(begin<0){begin=index;separator=-1;current="";}else nested++;}
                        else if(begin>=0)
                        {
                            // Inside an inner field its end closes one level and everything else,
                            // including its instruction text, is ignored.
                            if(type=="end"&&nested>0)nested--;
                            else if(nested>0){}
                            else if(type=="separate")separator=index;
                            else if(type=="end")
                            {
                                // Fields without a separate marker have no result to rewrite and
                                // are skipped.
                                if(separator>=0&&fields.TryGetValue(Instruction(current),out string value))
                                {
                                    // The lock goes on the begin fldChar of the outer field.
                                    nodes[begin].Element(W+"fldChar").SetAttributeValue(W+"fldLock","true");
                                    if(value!=null)
                                    {
                                        // The first rPr in the old result is reused so the new
                                        // text keeps the old formatting.
                                        var properties=nodes.Skip(separator+1).Take(index-separator-1).Select(run=>run.Element(W+"rPr")).FirstOrDefault(item=>item!=null);
                                        // nodes is a snapshot, so removing these elements leaves
                                        // the indexes used for later fields in this paragraph
                                        // valid.
                                        foreach(var old in nodes.Skip(separator+1).Take(index-separator-1)) old.Remove();
                                        var runs=TextRuns(value).ToArray();
                                        if(properties!=null)foreach(var run in runs)run.AddFirst(new XElement(properties));
                                        // A value of "a\nb" becomes the runs for "a", a break and
                                        // "b", placed right after the separate marker.
                                        nodes[separator].AddAfterSelf(runs);
                                    }
                                }
                                // Resetting begin lets the next begin start a new outer field; a
                                // field still open at the end of a paragraph is dropped.
                                begin=-1;
                            }
                            else if(separator<0)current+=string.Concat(nodes[index].Descendants(W+"instrText").Select(element=>element.Value));
                        }
                    }
                }
                parts[part.Key]=Save(document);
            }
            return WritePackage(parts);
        }

        /// <summary>
        /// Keeps text before the first backslash so switches go, removes quotes, trims, collapses
        /// whitespace and uppercases: " DOCPROPERTY  \"Client Name\" \* MERGEFORMAT " gives
        /// "DOCPROPERTY CLIENT NAME".
        /// </summary>
        private static string Instruction(string value)=>Regex.Replace(value.Split('\\')[0].Replace("\"","").Trim(),@"\s+"," ").ToUpperInvariant();

        /// <summary>
        /// Only "paragraph" or "table" is accepted; the result maps each style id of that type to
        /// its display name, with "" when the name is missing, and is empty when the package has no
        /// styles part.
        /// </summary>
        public static IReadOnlyDictionary<string,string> InspectStyles(byte[] package,string type)
        {if(type!="paragraph"&&type!="table")throw new ArgumentException("type");var parts=Read(package);if(!parts.TryGetValue("word/styles.xml",out byte[] bytes))return new Dictionary<string,string>();return Load(bytes).Root.Elements(W+"style").Where(element=>(string)element.Attribute(W+"type")==type).ToDictionary(element=>(string)element.Attribute(W+"styleId"),element=>(string)element.Element(W+"name")?.Attribute(W+"val")??"",StringComparer.Ordinal);}
        /// <summary>
        /// Maps each custom property name to the text of its value element, whatever variant type
        /// it has; a package without custom properties gives an empty map.
        /// </summary>
        public static IReadOnlyDictionary<string,string> ReadProperties(byte[] package){var parts=Read(package);if(!parts.TryGetValue("docProps/custom.xml",out byte[] bytes))return new Dictionary<string,string>();var document=Load(bytes);return document.Root.Elements(Custom+"property").ToDictionary(element=>(string)element.Attribute("name"),element=>element.Value,StringComparer.Ordinal);}
        /// <summary>
        /// Shorter overload that never sets the creator.
        /// </summary>
        public static byte[] SetProperties(byte[] package,IReadOnlyDictionary<string,string> properties,string title=null,string subject=null){return SetProperties(package,properties,title,subject,null);}
        /// <summary>
        /// Property names must be non-blank up to 100 characters, values non-null up to 2000, and
        /// title, subject and creator up to 2000. New properties take pids after the highest
        /// existing one, counting a missing pid as 1: existing pids 2 and 3 give the next new
        /// property pid 4, and an empty part starts at 2. Existing properties keep their pid and
        /// get a single lpwstr string value.
        /// </summary>
        public static byte[] SetProperties(byte[] package,IReadOnlyDictionary<string,string> properties,string title,string subject,string creator)
        {if(properties==null||properties.Count>50||properties.Any(pair=>string.IsNullOrWhiteSpace(pair.Key)||pair.Key.Length>100||pair.Value==null||pair.Value.Length>2000)||title?.Length>2000||subject?.Length>2000||creator?.Length>2000)throw new ArgumentException("properties");var parts=Read(package);XDocument custom;byte[] customBytes;custom=parts.TryGetValue("docProps/custom.xml",out customBytes)?Load(customBytes):new XDocument(new XElement(Custom+"Properties"));int next=(custom.Root.Elements().Select(element=>(int?)element.Attribute("pid")??1).DefaultIfEmpty(1).Max())+1;foreach(var pair in properties){var existing=custom.Root.Elements(Custom+"property").SingleOrDefault(element=>(string)element.Attribute("name")==pair.Key);if(existing==null){existing=new XElement(Custom+"property",new XAttribute("fmtid","{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),new XAttribute("pid",next++),new XAttribute("name",pair.Key));custom.Root.Add(existing);}existing.ReplaceNodes(new XElement(Variant+"lpwstr",pair.Value));}parts["docProps/custom.xml"]=Save(custom);
            // Title, subject and creator are written only when given, creating the element if
            // absent; the core part is always saved, and created if the package lacked one.
            XDocument coreDocument;byte[] coreBytes;coreDocument=parts.TryGetValue("docProps/core.xml",out coreBytes)?Load(coreBytes):new XDocument(new XElement(Core+"coreProperties"));if(title!=null)coreDocument.Root.SetElementValue(Dc+"title",title);if(subject!=null)coreDocument.Root.SetElementValue(Dc+"subject",subject);if(creator!=null)coreDocument.Root.SetElementValue(Dc+"creator",creator);parts["docProps/core.xml"]=Save(coreDocument);
            foreach(var pair in WordParts(parts).ToArray()){var document=Load(pair.Value);
                // Refreshes controls bound to a core property: the xpath must be exactly
                // "/a:coreProperties[1]/b:title[1]", or subject or creator, and the prefix
                // mappings must bind a to the core-properties namespace and b to Dublin Core. The
                // stored value goes into the first w:t and further w:t elements are removed, or
                // new runs are added when the content has no text. Controls for properties not
                // passed in are left as they are.
                foreach(var control in document.Descendants(W+"sdt")){var binding=control.Element(W+"sdtPr")?.Element(W+"dataBinding");if(binding==null)continue;var match=Regex.Match((string)binding.Attribute(W+"xpath")??"",@"^/(\w+):coreProperties\[1\]/(\w+):(title|subject|creator)\[1\]$");if(!match.Success)continue;var map=Regex.Matches((string)binding.Attribute(W+"prefixMappings")??"","xmlns:(\\w+)\\s*=\\s*['\" ]([^'\" ]+)['\" ]").Cast<Match>().ToDictionary(item=>item.Groups[1].Value,item=>item.Groups[2].Value);if(!map.TryGetValue(match.Groups[1].Value,out string namespaceA)||namespaceA!=Core.NamespaceName||!map.TryGetValue(match.Groups[2].Value,out string namespaceB)||namespaceB!=Dc.NamespaceName)continue;string part=match.Groups[3].Value;if(part=="title"&&title==null||part=="subject"&&subject==null||part=="creator"&&creator==null)continue;var run=control.Element(W+"sdtContent");var currentValue=coreDocument.Root.Element(Dc+part)?.Value??"";var runs=(run==null?null:run.Descendants(W+"t").ToArray())??new XElement[0];if(runs.Length!=0){runs[0].Value=currentValue;foreach(var old in runs.Skip(1))old.Remove();}else if(run!=null)run.Add(TextRuns(currentValue));}
                // Every Word part is saved back whether or not a bound control changed.
                parts[pair.Key]=Save(document);}
            // Overrides are added only for paths that have none, so existing content types stay.
            var types=Load(parts["[Content_Types].xml"]);AddType(types,"/docProps/custom.xml","application/vnd.openxmlformats-officedocument.custom-properties+xml");AddType(types,"/docProps/core.xml","application/vnd.openxmlformats-package.core-properties+xml");parts["[Content_Types].xml"]=Save(types);
            // The root relationships part is created when missing, and a relationship is added
            // only when none of that type exists.
            var rootRelations=parts.TryGetValue("_rels/.rels",out byte[] relations)?Load(relations):new XDocument(new XElement(R+"Relationships"));AddRelation(rootRelations,"docProps/custom.xml","http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties");AddRelation(rootRelations,"docProps/core.xml","http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties");parts["_rels/.rels"]=Save(rootRelations);
            return WritePackage(parts);
        }
        private static void AddType(XDocument document,string path,string contentType){if(!document.Root.Elements(C+"Override").Any(element=>(string)element.Attribute("PartName")==path))document.Root.Add(new XElement(C+"Override",new XAttribute("PartName",path),new XAttribute("ContentType",contentType)));}
        /// <summary>
        /// A present relationship of the same type is kept even if it points elsewhere; new ids are
        /// "ctk" plus the 32 hex digits of a new GUID.
        /// </summary>
        private static void AddRelation(XDocument document,string path,string type){if(!document.Root.Elements(R+"Relationship").Any(element=>(string)element.Attribute("Type")==type))document.Root.Add(new XElement(R+"Relationship",new XAttribute("Id","ctk"+Guid.NewGuid().ToString("N")),new XAttribute("Type",type),new XAttribute("Target",path)));}
        /// <summary>
        /// Writes entries in dictionary order, with leaveOpen so output can be read after the
        /// archive is disposed and has written its directory.
        /// </summary>
        private static byte[] WritePackage(Dictionary<string,byte[]> parts){using var output=new MemoryStream();using(var archive=new ZipArchive(output,ZipArchiveMode.Create,true))foreach(var part in parts){using var stream=archive.CreateEntry(part.Key,CompressionLevel.Optimal).Open();stream.Write(part.Value,0,part.Value.Length);}return output.ToArray();}

        /* Builds an accessibility-oriented table: use the table header row, avoid row
           splitting, and encode only users' presentation values as fixed widths/colors. */
        private static XElement FormattedTable(WordBookmarkContent value)
        {var layout=value.TableLayout;int[] widths=layout.ColumnWidths;int columns=value.Rows[0].Length;if(widths==null||widths.Length!=columns||widths.Any(width=>width<1||width>100)||widths.Sum()!=100||layout.Width<1||layout.Width>100||layout.IndentedColumn<-1||layout.IndentedColumn>=columns||!Enum.IsDefined(typeof(WordTableAlignment),layout.Alignment)||(layout.ColumnAlignments!=null&&(layout.ColumnAlignments.Length!=columns||layout.ColumnAlignments.Any(alignment=>!Enum.IsDefined(typeof(WordTableAlignment),alignment))))||(layout.Rows!=null&&(layout.Rows.Length!=value.Rows.Length||layout.Rows.Any(row=>row==null||row.Indent<0||row.Indent>1600||!IsWordColor(row.Background)||!IsWordColor(row.Foreground)))))throw new ArgumentException("value");
            // The validation above requires column widths of 1 to 100 percent summing to exactly
            // 100, a table width of 1 to 100 percent, IndentedColumn of -1 or a valid column, and
            // row layouts with indents up to 1600 and six-digit hex colors. Width is stored in
            // fiftieths of a percent: 80 gives tblW 4000. Fixed layout keeps Word from resizing
            // columns to fit the text.
            var properties=new XElement(W+"tblPr",string.IsNullOrEmpty(value.TableStyle)?null:TableProperty("tblStyle",value.TableStyle),TableWidth("tblW",layout.Width*50,"pct"),TableProperty("jc",AlignmentName(layout.Alignment)),new XElement(W+"tblBorders",new[]{"top","left","bottom","right","insideH","insideV"}.Select(edge=>new XElement(W+edge,new XAttribute(W+"val","single"),new XAttribute(W+"sz",4),new XAttribute(W+"color","D9D9D9")))),new XElement(W+"tblLayout",new XAttribute(W+"type","fixed")),new XElement(W+"tblCellMar",TableWidth("top",115,"dxa"),TableWidth("left",165,"dxa"),TableWidth("bottom",115,"dxa"),TableWidth("right",165,"dxa")));
            // Grid columns are twips scaled from 9000 for a full-width table: widths [40, 60] at
            // Width 80 give 40*80*9/10 = 2880 and 4320. Every row is kept from breaking across
            // pages, and the first row repeats only when RepeatHeader is set.
            return new XElement(W+"tbl",properties,new XElement(W+"tblGrid",widths.Select(width=>new XElement(W+"gridCol",new XAttribute(W+"w",width*layout.Width*9/10)))),value.Rows.Select((row,rowIndex)=>new XElement(W+"tr",new XElement(W+"trPr",new XElement(W+"cantSplit"),rowIndex==0&&layout.RepeatHeader?new XElement(W+"tblHeader"):null),row.Select((cell,column)=>FormattedCell(cell,column,widths[column],value.RowStyles?[rowIndex],layout,layout.Rows?[rowIndex])))));
        }
        /// <summary>
        /// Row layouts supply bold, text color, background shading and keepNext; run properties are
        /// used only when they end up non-empty. The indent applies only in IndentedColumn when the
        /// row's indent is positive, so -1 disables it. Cell width is the column's percent in
        /// fiftieths, 40 giving 2000, and alignment falls back to left when no column alignments
        /// are given.
        /// </summary>
        private static XElement FormattedCell(string text,int column,int width,string style,WordTableLayout layout,WordTableRowLayout row)
        {var textProperties=new XElement(W+"rPr",row?.Bold==true?new XElement(W+"b"):null,row?.Foreground==null?null:TableProperty("color",row.Foreground));var paragraphProperties=new XElement(W+"pPr",string.IsNullOrEmpty(style)?null:TableProperty("pStyle",style),row?.KeepWithNext==true?new XElement(W+"keepNext"):null,new XElement(W+"spacing",new XAttribute(W+"before",0),new XAttribute(W+"after",0)),column==layout.IndentedColumn&&row?.Indent>0?new XElement(W+"ind",new XAttribute(W+"left",row.Indent)):null,TableProperty("jc",AlignmentName(layout.ColumnAlignments?[column]??WordTableAlignment.Left)));return new XElement(W+"tc",new XElement(W+"tcPr",TableWidth("tcW",width*50,"pct"),row?.Background==null?null:new XElement(W+"shd",new XAttribute(W+"val","clear"),new XAttribute(W+"fill",row.Background)),TableProperty("vAlign","center")),new XElement(W+"p",paragraphProperties,StyledTextRuns(text,textProperties.HasElements?textProperties:null)));}
        /// <summary>
        /// A color is either absent or exactly six hex digits: "D9D9D9" passes, "#FFF" fails. The
        /// other two helpers build a w:val element and a width element with w:w and w:type.
        /// </summary>
        private static bool IsWordColor(string color)=>color==null||(color.Length==6&&color.All(Uri.IsHexDigit));private static XElement TableProperty(string name,string value)=>new XElement(W+name,new XAttribute(W+"val",value));private static XElement TableWidth(string name,int value,string unit)=>new XElement(W+name,new XAttribute(W+"w",value),new XAttribute(W+"type",unit));
        /// <summary>
        /// Only Right and Center have their own names; Left and any other value give "left".
        /// </summary>
        private static string AlignmentName(WordTableAlignment alignment){switch(alignment){case WordTableAlignment.Right:return "right";case WordTableAlignment.Center:return "center";default:return "left";}}
    }
}
