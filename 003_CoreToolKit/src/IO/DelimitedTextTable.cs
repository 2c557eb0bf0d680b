/*
 * Parses delimited text into rows of cells. It supports cells quoted with double quotes and
 * doubled quotes inside them, and caps the text length, row count and column count. Tab, comma and
 * semicolon are the only accepted separators.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Text;



namespace CoreToolKit.IO

{

public static class DelimitedTextTable

{

public static string[][] Parse(

string text,

char separator = '\t',

int maximumRows = 1000,

int maximumColumns = 100)

{

if (text == null) throw new ArgumentNullException("text");

switch (separator)

{

case '\t':

case ',':

case ';': break;

default: throw new ArgumentException("separator");

}

// Zero means no row limit, because AddRow checks the limit only when it is positive.
if (maximumRows < 0 || maximumRows > 10000)

throw new ArgumentOutOfRangeException("maximumRows");

if (maximumColumns < 1 || maximumColumns > 500)

throw new ArgumentOutOfRangeException("maximumColumns");

if (text.Length > 1000000) throw new InvalidDataException("TableTextTooLarge");

var rows = new List<string[]>();

var row = new List<string>();

var cell = new StringBuilder();

// quoted is true inside a quoted cell. closed is true just after a quoted cell ends, when only a
// separator or a line break may follow.
bool quoted = false, closed = false;



void AddCell()

{

if (row.Count >= maximumColumns) throw new InvalidDataException("TableColumnsExceeded");

row.Add(cell.ToString());

cell.Clear();

closed = false;

}



void AddRow()

{

AddCell();

if (maximumRows > 0 && rows.Count >= maximumRows) throw new InvalidDataException("TableRowsExceeded");

rows.Add(row.ToArray());

row.Clear();

}



for (int i = 0; i < text.Length; i++)

{

char c = text[i];

if (quoted)

{

if (c == '"')

{

// A doubled quote inside a quoted cell becomes one literal quote.
if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }

else { quoted = false; closed = true; }

}

else cell.Append(c);

continue;

}

if (c == separator) AddCell();

else if (c == '\r' || c == '\n')

{

AddRow();

// CRLF ends one row, and a lone CR or LF also ends a row. A blank line gives a row with one empty
// cell.
if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;

}

else if (c == '"' && cell.Length == 0 && !closed) quoted = true;

else if (closed || c == '"') throw new InvalidDataException("TableQuotesInvalid");

else cell.Append(c);

}

if (quoted) throw new InvalidDataException("TableQuotesInvalid");

// A last row without a trailing line break is still added, but text ending in a line break gains
// no extra empty row. Empty text gives zero rows.
if (cell.Length > 0 || closed || row.Count > 0) AddRow();

return rows.ToArray();

}

}

}
