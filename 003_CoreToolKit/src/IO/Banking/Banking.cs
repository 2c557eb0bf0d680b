/*
 * Turns bank statement text in CSV or OFX form into BankStatementEntry records, and separately
 * checks a server TLS certificate against a pinned SHA-256 fingerprint. For CSV, the private
 * CsvRows tokenizer yields raw field lists, which ReadCsv maps to entries using a BankCsvProfile's
 * column indexes, date format and amount culture. For OFX, ReadOfx reads the whole text, checks
 * the account and currency once, then cuts out each STMTTRN block and reads its tags through
 * Value. ServerCertificatePin decides from the certificate, its chain and the reported policy
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
namespace CoreToolKit.IO.Banking
{
/// <summary>
/// Date keeps only the calendar day and drops any time part; a null id or label becomes an empty
/// string.
/// </summary>
public sealed class BankStatementEntry { public string ExternalId { get; } public DateTime Date { get; } public decimal Amount { get; } public string Label { get; } public BankStatementEntry(string externalId, DateTime date, decimal amount, string label) { ExternalId=externalId??""; Date=date.Date; Amount=amount; Label=label??""; } }
/// <summary>
/// Column indexes are zero-based, and an IdColumn of -1 means there is no id column.
/// </summary>
public sealed class BankCsvProfile { public char Separator { get; set; } = ';'; public bool HasHeader { get; set; } = true; public int DateColumn { get; set; } public int LabelColumn { get; set; } = 1; public int AmountColumn { get; set; } = 2; public int IdColumn { get; set; } = -1; public string DateFormat { get; set; } = "dd/MM/yyyy"; public string AmountCulture { get; set; } = "fr-FR"; }
public static class BankStatementReader
{
 /// <summary>
 /// Because this is an iterator, nothing runs, not even the argument checks, until enumeration
 /// starts. A bad row throws FormatException at that point, after earlier entries have already been
 /// yielded.
 /// </summary>
 public static IEnumerable<BankStatementEntry> ReadCsv(TextReader reader, BankCsvProfile profile)
 {
  if(reader==null|| profile==null)throw new ArgumentNullException(); if(profile.DateColumn<0||profile.LabelColumn<0||profile.AmountColumn<0||profile.IdColumn<-1||profile.Separator=='"'||profile.Separator=='\r'||profile.Separator=='\n')throw new ArgumentException("profile"); CultureInfo culture=CultureInfo.GetCultureInfo(profile.AmountCulture); int row=0;
  // row counts every record, including the header and blank lines, so the number in the error
  // matches the record's position. need is the highest column index used: with Date 0, Label 1,
  // Amount 2 and no id, need is 2, so a row must have at least three fields. Amounts allow only a
  // sign and the culture's decimal separator, with no grouping: under fr-FR, -12,50 reads as
  // -12.50.
  foreach(System.Collections.Generic.List<string> f in CsvRows(reader,profile.Separator)) { row++; if(row==1&&profile.HasHeader)continue; if(f.Count==1&&string.IsNullOrWhiteSpace(f[0]))continue; int need=Math.Max(Math.Max(profile.DateColumn,profile.LabelColumn),Math.Max(profile.AmountColumn,profile.IdColumn)); DateTime d; decimal a; if(f.Count<=need||!DateTime.TryParseExact(f[profile.DateColumn].Trim(),profile.DateFormat,CultureInfo.InvariantCulture,DateTimeStyles.None,out d)||!decimal.TryParse(f[profile.AmountColumn].Trim(),NumberStyles.AllowDecimalPoint|NumberStyles.AllowLeadingSign,culture,out a))throw new FormatException("BankCsvRow:"+row.ToString(CultureInfo.InvariantCulture)); yield return new BankStatementEntry(profile.IdColumn<0?"":f[profile.IdColumn].Trim(),d,a,f[profile.LabelColumn]);}
 }
 public static IReadOnlyList<BankStatementEntry> ReadOfx(TextReader reader,string expectedAccount,string expectedCurrency)
 {
  if(reader==null)throw new ArgumentNullException("reader"); if(string.IsNullOrWhiteSpace(expectedAccount)||string.IsNullOrWhiteSpace(expectedCurrency))throw new ArgumentException("BankAccount"); string text=reader.ReadToEnd();
  // The text must hold exactly one ACCTID tag, and both it and CURDEF must equal the expected
  // values exactly, case included.
  if(Regex.Matches(text,"<ACCTID>",RegexOptions.IgnoreCase).Count!=1||Value(text,"ACCTID")!=expectedAccount||Value(text,"CURDEF")!=expectedCurrency)throw new FormatException("BankAccount");
  // 9 and 10 are the lengths of <STMTTRN> and </STMTTRN>, so block is the text between the tags
  // and p resumes just past the closing tag. An opening tag inside a block is rejected. Only the
  // yyyyMMdd prefix of DTPOSTED is parsed. The label is NAME and MEMO joined by a space. The final
  // count check requires that every opening tag in the text produced an entry.
  List<BankStatementEntry> result=new List<BankStatementEntry>(); int p=0; while(true){ int s=text.IndexOf("<STMTTRN>",p,StringComparison.OrdinalIgnoreCase); if(s<0)break; int e=text.IndexOf("</STMTTRN>",s+9,StringComparison.OrdinalIgnoreCase); if(e<0)throw new FormatException("BankOfxRow"); string block=text.Substring(s+9,e-s-9); if(block.IndexOf("<STMTTRN>",StringComparison.OrdinalIgnoreCase)>=0)throw new FormatException("BankOfxRow"); p=e+10; string raw=Value(block,"DTPOSTED"); string id=Value(block,"FITID"); DateTime d; decimal a; if(raw.Length<8||id.Length==0||!DateTime.TryParseExact(raw.Substring(0,8),"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)||!decimal.TryParse(Value(block,"TRNAMT"),NumberStyles.AllowDecimalPoint|NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out a))throw new FormatException("BankOfxRow"); result.Add(new BankStatementEntry(id,d,a,Value(block,"NAME")+" "+Value(block,"MEMO")));} if(Regex.Matches(text,"<STMTTRN>",RegexOptions.IgnoreCase).Count!=result.Count)throw new FormatException("BankOfxRow"); return result;
 }
 /// <summary>
 /// Takes the first occurrence of the tag and reads up to the next '&lt;' or line break, which
 /// suits OFX tags written without closing tags. The result is trimmed and HTML-decoded, and is
 /// empty when the tag is absent.
 /// </summary>
 private static string Value(string text,string tag){ return WebUtility.HtmlDecode(Regex.Match(text,"<"+tag+">([^<\\r\\n]*)",RegexOptions.IgnoreCase).Groups[1].Value.Trim()); }
 /// <summary>
 /// quoted means inside a quoted field: there a doubled quote (34) adds one literal quote and line
 /// breaks are kept as data. closed means a quoted field just ended, so only a separator or a line
 /// break may follow it. A quote opens a field only as its first character. CR, LF and CRLF (10)
 /// each end one record, and a blank line yields one empty field, which ReadCsv skips. At end of
 /// input an unclosed quote throws, and a last record with no trailing newline is still emitted.
 /// </summary>
 private static IEnumerable<List<string>> CsvRows(TextReader reader,char separator){ List<string> row=new List<string>(); StringBuilder field=new StringBuilder(); bool quoted=false,closed=false; int c; while((c=reader.Read())>=0){ char ch=(char)c; if(quoted){ if(ch=='"'){ if(reader.Peek()==34){reader.Read(); field.Append('"');} else {quoted=false;closed=true;}} else field.Append(ch); } else if(ch=='"'&&field.Length==0&&!closed)quoted=true; else if(ch==separator){row.Add(field.ToString());field.Clear();closed=false;} else if(ch=='\r'||ch=='\n'){ if(ch=='\r'&&reader.Peek()==10)reader.Read(); row.Add(field.ToString());field.Clear();closed=false;yield return row;row=new List<string>();} else { if(closed||ch=='"')throw new FormatException("BankCsvQuote"); field.Append(ch);} } if(quoted)throw new FormatException("BankCsvQuote"); if(field.Length>0||row.Count>0||closed){row.Add(field.ToString());yield return row;} }
}
}
namespace CoreToolKit.Com
{
public sealed class ServerCertificatePin
{
    /// <summary>
    /// These are the chain problems tolerated once the fingerprint matches: an incomplete chain,
    /// unknown or offline revocation status, and an untrusted root.
    /// </summary>
    private const System.Security.Cryptography.X509Certificates.X509ChainStatusFlags AllowedChainErrors = System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.PartialChain | System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown | System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.OfflineRevocation | System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot;
    public string Sha256Fingerprint { get; }
    public ServerCertificatePin(string sha256Hex)
    {
        if (sha256Hex == null) throw new System.ArgumentNullException("sha256Hex");
        if (sha256Hex.Length != 64) throw new System.ArgumentException("A SHA-256 fingerprint must contain exactly 64 hexadecimal characters.", "sha256Hex");
        foreach (char c in sha256Hex) if (!((c>='0'&&c<='9')||(c>='a'&&c<='f')||(c>='A'&&c<='F'))) throw new System.ArgumentException("A SHA-256 fingerprint must contain exactly 64 hexadecimal characters.", "sha256Hex");
        // The fingerprint is stored in upper case to match the output of GetSha256Fingerprint, so
        // comparisons can be ordinal.
        Sha256Fingerprint = sha256Hex.ToUpperInvariant();
    }
    public bool Validate(System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
    {
        // Any policy error other than chain errors, such as a name mismatch, rejects the
        // certificate at once.
        if (certificate == null || chain == null || (errors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
        try
        {
            if (!string.Equals(GetSha256Fingerprint(certificate), Sha256Fingerprint, System.StringComparison.Ordinal) || chain.ChainElements.Count == 0 || !string.Equals(GetSha256Fingerprint(chain.ChainElements[0].Certificate), Sha256Fingerprint, System.StringComparison.Ordinal)) return false;
            using (System.Security.Cryptography.X509Certificates.X509Certificate2 end = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate)) { System.DateTime now = System.DateTime.UtcNow; if (now < end.NotBefore.ToUniversalTime() || now > end.NotAfter.ToUniversalTime()) return false; }
            bool trusted = false;
            // Any status flag outside AllowedChainErrors rejects the certificate. trusted turns
            // true once any entry carries a tolerated flag, so when chain errors are reported,
            // validation passes only if the chain status lists one of those flags.
            foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus) { if ((status.Status & ~AllowedChainErrors) != 0) return false; trusted |= status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError; }
            foreach (System.Security.Cryptography.X509Certificates.X509ChainElement element in chain.ChainElements) foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in element.ChainElementStatus) if ((status.Status & ~AllowedChainErrors) != 0) return false;
            return errors == System.Net.Security.SslPolicyErrors.None || trusted;
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
        catch (System.ObjectDisposedException) { return false; }
    }
    public static string GetSha256Fingerprint(System.Security.Cryptography.X509Certificates.X509Certificate certificate)
    {
        if (certificate == null) throw new System.ArgumentNullException("certificate");
        // BitConverter gives upper-case hex pairs joined by dashes; removing the dashes leaves the
        // 64-character form the constructor requires.
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return System.BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", string.Empty);
    }
}
}
