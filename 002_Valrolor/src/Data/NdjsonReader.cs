using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Valrolor.Data
{
	/// <summary>
	/// Reads NDJSON written by <see cref="NdjsonWriter"/>: successive JSON values, one per line (or
	/// spread over several lines when indented), blank lines ignored.
	/// </summary>
	public sealed class NdjsonReader
	{
		/// <summary>Opens the file for reading; a writer may keep it open meanwhile.</summary>
		public NdjsonReadSession Prepare(string path)
		{
			return new NdjsonReadSession(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		}

		public sealed class NdjsonReadSession : IDisposable
		{
			private readonly Stream source;

			internal NdjsonReadSession(Stream source)
			{
				this.source = source;
			}

			/// <summary>
			/// Reads every value as a <typeparamref name="T"/>, with the JSON settings configured in
			/// CoreToolKit's Serializer. A malformed value throws a JsonException.
			/// </summary>
			public IEnumerable<T> ReadAll<T>()
			{
				var serializer = JsonSerializer.Create(CoreToolKit.IO.Serializer.JsonSettingsProvider?.GetSettings());
				var reader = new StreamReader(source);
				using (var json = new JsonTextReader(reader) { SupportMultipleContent = true, CloseInput = false })
				{
					while (json.Read())
						yield return serializer.Deserialize<T>(json);
				}
			}

			public void Dispose()
			{
				source.Dispose();
			}
		}
	}
}
