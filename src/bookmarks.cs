/*
 * Keeps a text record of every URL found in a JSON bookmarks file and of each folder path it
 * appeared under, stamping a path with the current UTC time once it vanishes. Main reads the saved
 * record from the folder argument, parses the JSON, walks every bookmark through
 * UrlCollector.Collect and then reconciles each entry's seen flag with its stored timestamp. When
 * anything changed it rewrites the record plus two report files, one for URLs found at several
 * live paths and one for URLs with none. It then starts the program named by the third argument.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

sealed class BookmarkFile
{
	/// <summary>
	/// Ordered by Record.CompareTo, so a record's identity in this set is its header text alone.
	/// </summary>
	private SortedSet<Record> urls = [];

	public void Write(StringBuilder b)
	{
		foreach (Record record in urls)
		{
			record.Write(b);
		}
	}

	/// <summary>
	/// Splits the input at each four-character separator and parses the text before it as one
	/// record; anything after the last separator is ignored.
	/// </summary>
	public void Parse(ReadOnlyMemory<char> input)
	{
		while (true)
		{
			int index = input.Span.IndexOf(ResourceLoader.GetString(1912739580).AsSpan());
			if (index < 0)
			{
				break;
			}
			Record item = new();
			item.Parse(input.Slice(0, index));
			// A second record whose header compares equal aborts the parse; Main's catch treats
			// that like an unreadable record file.
			if (!urls.Add(item))
			{
				throw new Exception();
			}
			input = input.Slice(index + 4);
		}
	}

	private static void Main(string[] args)
	{
		UrlCollector collector = new();
		List<string> list = CommandLineParser.SplitArguments<Exception>(args);
		// Expects exactly three arguments: the JSON bookmarks file, the record folder and a
		// program to start.
		if (list.Count != 3)
		{
			Console.WriteLine(ResourceLoader.GetString(1912739561));
			return;
		}
		collector.bookmarks = new();
		string folder = list[1];
		uint livePaths;
		string recordPath = Path.Combine(folder, ResourceLoader.GetString(1912739763));
		collector.changed = false;
		try
		{
			using StreamReader streamReader = new(recordPath, Encoding.UTF8, true);
			collector.bookmarks.Parse(streamReader.ReadToEnd().AsMemory());
		}
		catch
		{
			// A missing or unparsable record forces a full rewrite; records parsed before the
			// failure stay in the set.
			collector.changed = true;
		}
		BookmarkRoots roots;
		using (FileStream fileStream = new(list[0], FileMode.Open))
		{
			roots = JsonSerializer.Deserialize<BookmarksFile>(fileStream).roots;
		}
		// Reusable probe keys for Collect's set lookups; they must exist before roots are visited.
		collector.recordKey = new();
		collector.entryKey = new();
		roots.Visit(collector.Collect);
		long ticks = DateTime.UtcNow.Ticks;
		// A negative tick count marks a path that is currently present. A seen entry holding a
		// timestamp has reappeared, so its stamp is cleared; an unseen entry without one has just
		// vanished and gets the current time.
		foreach (Record item in collector.bookmarks.urls)
		{
			foreach (Entry entry in item.entries)
			{
				if (entry.seen)
				{
					if (entry.modifiedTicks >= 0L)
					{
						entry.modifiedTicks = -93L;
						collector.changed = true;
					}
				}
				else if (entry.modifiedTicks < 0L)
				{
					entry.modifiedTicks = ticks;
					collector.changed = true;
				}
			}
		}
		if (collector.changed)
		{
			StringBuilder b = new();
			collector.bookmarks.Write(b);
			Directory.CreateDirectory(folder);
			using (StreamWriter writer = new(recordPath, false, new UTF8Encoding(true)))
			{
				writer.Write(b);
			}
			StringBuilder multiple = new();
			StringBuilder removed = new();
			// Counts present paths per URL: a URL bookmarked in two folders gives 2 and goes to
			// the multiple report, while one with 0 goes to the removed report.
			foreach (Record urlsItem in collector.bookmarks.urls)
			{
				livePaths = 0u;
				foreach (Entry entry in urlsItem.entries)
				{
					if (entry.modifiedTicks < 0L)
					{
						livePaths++;
					}
				}
				if (livePaths > 1u)
				{
					urlsItem.Write(multiple);
				}
				else if (livePaths == 0u)
				{
					urlsItem.Write(removed);
				}
			}
			write_to_file(folder, ResourceLoader.GetString(1912739743), multiple);
			write_to_file(folder, ResourceLoader.GetString(1912739836), removed);
		}
		// Runs whether or not anything was written.
		new Process
		{
			StartInfo = new ProcessStartInfo(list[2])
		}.Start();
	}

	/// <summary>
	/// Encodes content as UTF-8 with a byte-order mark and overwrites the file only if its bytes
	/// differ, so an unchanged report keeps its file untouched.
	/// </summary>
	private static void write_to_file(string directory, string fileName, StringBuilder content)
	{
		MemoryStream newStream = new();
		{
			using StreamWriter streamWriter = new(newStream, new UTF8Encoding(true), -1, true);
			streamWriter.Write(content);
		}
		newStream.Position = 0L;
		string path = Path.Combine(directory, fileName);
		// Any failure while comparing, such as a missing file, falls through to writing.
		try
		{
			if (new FileInfo(path).Length == newStream.Length)
			{
				MemoryStream oldStream = new((int)newStream.Length);
				using (FileStream source = new(path, FileMode.Open, FileAccess.Read))
				{
					source.CopyTo(oldStream);
				}
				// Both streams come from constructors that leave their buffers exposed, so the
				// segments cover exactly the written bytes.
				newStream.TryGetBuffer(out var newBuffer);
				oldStream.TryGetBuffer(out var oldBuffer);
				if (oldBuffer.SequenceEqual(newBuffer))
				{
					return;
				}
			}
		}
		catch
		{
		}
		using FileStream target = new(path, FileMode.Create, FileAccess.Write);
		newStream.CopyTo(target);
	}

	private sealed class BookmarkNode
	{
		private BookmarkNode[] myChildren;

		private string myDateAdded;

		private string myDateLastUsed;

		private string myDateModified;

		private string myGuid;

		private string myId;

		private string myName;

		private string myType;

		private string myUrl;

		public BookmarkNode[] children
		{
			get => myChildren;
			set => myChildren = value;
		}

		public string date_added
		{
			get => myDateAdded;
			set => myDateAdded = value;
		}

		public string date_last_used
		{
			get => myDateLastUsed;
			set => myDateLastUsed = value;
		}

		public string date_modified
		{
			get => myDateModified;
			set => myDateModified = value;
		}

		public string guid
		{
			get => myGuid;
			set => myGuid = value;
		}

		public string id
		{
			get => myId;
			set => myId = value;
		}

		public string name
		{
			get => myName;
			set => myName = value;
		}

		public string type
		{
			get => myType;
			set => myType = value;
		}

		public string url
		{
			get => myUrl;
			set => myUrl = value;
		}

		/// <summary>
		/// Extends path with a separator and this node's name; a node with a URL is reported to the
		/// callback, any other is treated as a folder and its children are visited with the
		/// extended path.
		/// </summary>
		public void Visit(
			string path,
			Action<string, BookmarkNode> callback
		)
		{
			path += ResourceLoader.GetString(1912739469);
			path += name;
			if (url != null)
			{
				callback.Invoke(path, this);
				return;
			}
			foreach (BookmarkNode child in children)
			{
				child.Visit(path, callback);
			}
		}
	}

	private sealed class UrlCollector
	{
		public Record recordKey;

		public BookmarkFile bookmarks;

		public bool changed;

		public Entry entryKey;

		/// <summary>
		/// Finds or creates the record for the node's URL and the entry for its path, setting
		/// changed when either is new, then marks the entry seen so Main knows it is still present.
		/// </summary>
		internal void Collect(string path, BookmarkNode node)
		{
			recordKey.header = node.url.AsMemory();
			// TryGetValue returns the stored record, so later changes go to the set's own instance
			// and not to the probe key.
			if (!bookmarks.urls.TryGetValue(recordKey, out var record))
			{
				record = new Record
				{
					header = recordKey.header
				};
				bookmarks.urls.Add(record);
				changed = true;
			}
			entryKey.text = path.AsMemory();
			if (!record.entries.TryGetValue(entryKey, out var entry))
			{
				entry = new Entry
				{
					text = entryKey.text
				};
				record.entries.Add(entry);
				changed = true;
			}
			entry.seen = true;
		}
	}

	private sealed class BookmarksFile
	{
		private string myChecksum;

		private BookmarkRoots myRoots;

		private string mySyncMetadata;

		public string checksum
		{
			get => myChecksum;
			set => myChecksum = value;
		}

		public BookmarkRoots roots
		{
			get => myRoots;
			set => myRoots = value;
		}

		public string sync_metadata
		{
			get => mySyncMetadata;
			set => mySyncMetadata = value;
		}
	}

	private sealed class BookmarkRoots
	{
		private BookmarkNode myBookmarkBar;

		private BookmarkNode myOther;

		private BookmarkNode mySynced;

		public BookmarkNode bookmark_bar
		{
			get => myBookmarkBar;
			set => myBookmarkBar = value;
		}

		public BookmarkNode other
		{
			get => myOther;
			set => myOther = value;
		}

		public BookmarkNode synced
		{
			get => mySynced;
			set => mySynced = value;
		}

		/// <summary>
		/// Each root starts from an empty path, so every path begins with the separator added in
		/// BookmarkNode.Visit.
		/// </summary>
		public void Visit(
			Action<string, BookmarkNode> callback
		)
		{
			bookmark_bar.Visit(string.Empty, callback);
			other.Visit(string.Empty, callback);
			synced.Visit(string.Empty, callback);
		}
	}

	/// <summary>
	/// One URL and the paths it appeared under. Write emits the header line, one line per entry and
	/// then an empty line.
	/// </summary>
	private sealed class Record : IComparable<Record>
	{
		public ReadOnlyMemory<char> header;

		public SortedSet<Entry> entries = [];

		public void Write(StringBuilder b)
		{
			b.Append(header);
			b.Append('\r');
			b.Append('\n');
			foreach (Entry item in entries)
			{
				item.Write(b);
				b.Append('\r');
				b.Append('\n');
			}
			b.Append('\r');
			b.Append('\n');
		}

		public int CompareTo(Record other)
		{
			return header.Span.CompareTo(other.header.Span, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// The header ends at the first two-character separator; a missing or empty header throws.
		/// Entries follow, one per separator, until none remains or one sits at the very start, and
		/// the rest becomes the last entry.
		/// </summary>
		public void Parse(ReadOnlyMemory<char> input)
		{
			int index = input.Span.IndexOf(ResourceLoader.GetString(1912739461).AsSpan());
			if (index <= 0)
			{
				throw new Exception();
			}
			header = input.Slice(0, index);
			input = input.Slice(index + 2);
			while (true)
			{
				index = input.Span.IndexOf(ResourceLoader.GetString(1912739461).AsSpan());
				if (index <= 0)
				{
					AddEntry(in input);
					break;
				}
				AddEntry(input.Slice(0, index));
				input = input.Slice(index + 2);
			}
		}

		private void AddEntry(in ReadOnlyMemory<char> input)
		{
			Entry item = new();
			item.Parse(in input);
			if (!entries.Add(item))
			{
				throw new Exception();
			}
		}
	}

	/// <summary>
	/// One path for a URL, compared by its text alone; seen starts false and only Collect sets it.
	/// </summary>
	private sealed class Entry : IComparable<Entry>
	{
		public ReadOnlyMemory<char> text;

		/// <summary>
		/// Non-negative values are UTC ticks of when the path disappeared; negative means it is
		/// present.
		/// </summary>
		public long modifiedTicks;

		public bool seen;

		public int CompareTo(Entry other)
		{
			return text.Span.CompareTo(other.text.Span, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Prefixes the stamp only when one exists, so Parse can tell stamped entries by that
		/// prefix.
		/// </summary>
		public void Write(StringBuilder b)
		{
			if (modifiedTicks >= 0)
			{
				b.Append(ResourceLoader.GetString(1912739517));
				b.Append(new DateTime(modifiedTicks, DateTimeKind.Utc).ToString(ResourceLoader.GetString(1912739496), CultureInfo.InvariantCulture));
			}
			b.Append(text);
		}

		public void Parse(in ReadOnlyMemory<char> input)
		{
			ReadOnlySpan<char> span = input.Span;
			if (span.StartsWith(ResourceLoader.GetString(1912739517).AsSpan()))
			{
				// The date is the ten characters at offset 6 and the path text starts at offset
				// 17; a prefix followed by an unparsable date throws.
				if (DateTime.TryParseExact(span.Slice(6, 10), ResourceLoader.GetString(1912739482), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
				{
					modifiedTicks = result.Ticks;
				}
				else
				{
					throw new Exception();
				}
				text = input.Slice(17);
				return;
			}
			modifiedTicks = -93L;
			text = input;
		}
	}
}
