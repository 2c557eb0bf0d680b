using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Valrolor.Data
{
	/// <summary>
	/// Options of an NDJSON write: one JSON value per line.
	/// </summary>
	public sealed class NdjsonWriteOptions
	{
		/// <summary>Indents each value; the value then spans several lines, which NdjsonReader still reads.</summary>
		public bool Indented { get; set; }

		/// <summary>A value that can't be serialized is skipped instead of throwing.</summary>
		public bool ContinueOnError { get; set; }

		/// <summary>Newtonsoft settings of the serialization; null uses the defaults.</summary>
		public JsonSerializerSettings JsonSettings { get; set; }

		/// <summary>Number of lines a session holds before it writes them to the file (1 writes each line at once).</summary>
		public int BufferSize { get; set; } = 64;
	}

	/// <summary>
	/// Writes values as NDJSON: each value serialized on its own line, UTF-8 without byte order mark.
	/// </summary>
	public sealed class NdjsonWriter
	{
		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

		/// <summary>
		/// Prepares a session that appends to the file. Nothing is opened before the first line is written,
		/// so preparing a session on a path that can't be written does not fail.
		/// </summary>
		public NdjsonWriteSession Prepare(string path, NdjsonWriteOptions options)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentException(nameof(path));
			return new NdjsonWriteSession(path, options ?? new NdjsonWriteOptions());
		}

		/// <summary>
		/// Writes all items to the file, replacing its content.
		/// </summary>
		public static void DefaultWriteAll<T>(T[] items, string path, NdjsonWriteOptions options)
		{
			if (items == null)
				throw new ArgumentNullException(nameof(items));
			options ??= new NdjsonWriteOptions();
			using (var writer = new StreamWriter(path, false, Utf8))
			{
				foreach (var item in items)
				{
					string line = Serialize(item, options);
					if (line != null)
						writer.Write(line + "\n");
				}
			}
		}

		/// <summary>
		/// Serializes one value; returns null for a value skipped under ContinueOnError.
		/// </summary>
		private static string Serialize<T>(T item, NdjsonWriteOptions options)
		{
			try
			{
				return JsonConvert.SerializeObject(item, options.Indented ? Formatting.Indented : Formatting.None, options.JsonSettings);
			}
			catch (JsonException) when (options.ContinueOnError)
			{
				return null;
			}
		}

		/// <summary>
		/// Appends lines to one file. The file is opened on the first write and kept open, readable by
		/// others, until the session is disposed.
		/// </summary>
		public sealed class NdjsonWriteSession : IDisposable
		{
			private readonly string path;
			private readonly NdjsonWriteOptions options;
			private readonly List<string> pending = new List<string>();
			private StreamWriter stream;
			private bool disposed;

			internal NdjsonWriteSession(string path, NdjsonWriteOptions options)
			{
				this.path = path;
				this.options = options;
			}

			/// <summary>Adds the value as one line; the lines are written once BufferSize of them are held.</summary>
			public void Append<T>(T item)
			{
				if (disposed)
					throw new ObjectDisposedException(nameof(NdjsonWriteSession));
				string line = Serialize(item, options);
				if (line == null)
					return;
				pending.Add(line);
				if (pending.Count >= Math.Max(1, options.BufferSize))
					Flush();
			}

			/// <summary>Writes the held lines to the file.</summary>
			public void Flush()
			{
				if (disposed || pending.Count == 0)
					return;
				stream ??= new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Utf8);
				foreach (string line in pending)
					stream.Write(line + "\n");
				stream.Flush();
				pending.Clear();
			}

			/// <summary>Writes the held lines and closes the file.</summary>
			public void Dispose()
			{
				if (disposed)
					return;
				try
				{
					Flush();
				}
				finally
				{
					disposed = true;
					stream?.Dispose();
					stream = null;
				}
			}
		}
	}
}
