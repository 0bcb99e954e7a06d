/*
 * Keeps an in-memory index from row id to file positions for rows appended to a data file (.idb),
 * with the positions also logged to a companion row-info file (.brow). Writes go through
 * FileBaseHelper under _syncWrite to lazily opened append-only streams, and once the index is
 * loaded, the returned positions are merged into _rowInfos through SetValue. ReadHeaders rebuilds
 * the index once by streaming the info file into Map, which parses id/start/size triples. Reads
 * turn index entries into positions and read the data file by name. Close, Drop and the Save
 * methods reset the index and streams.
 */
using Bralanor.Search.Core.Common.Collections;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;
using System.Collections;

namespace Bralanor.Search.Core.FileDataBases;

internal sealed class FileDataBaseIncrementalPrev : IFileDataBaseV2
{
	private readonly ILocalLogger _localLogger;
	private FileStream? _fileStream;
	private FileStream? _fileStreamInfo;
	private readonly string _fileName;
	private readonly string _fileNameRowInfo;
	private bool _wasLoad;
	/// <summary>
	/// Highest id recorded; starts at -1 so Count is zero for an empty index.
	/// </summary>
	internal long _maxId = -1;
	/// <summary>
	/// Opens the data file on first use with double-checked locking on _syncLoad, so concurrent
	/// first writers share one stream; the share flags let readers open the file by name meanwhile.
	/// </summary>
	private FileStream FileStreamDb
	{
		get
		{
			if (_fileStream == null)
			{
				lock (_syncLoad)
				{
					if (_fileStream == null)
					{
						_fileStream = new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
					}
				}
			}
			return _fileStream;
		}
	}

	private FileStream FileStreamInfo
	{
		get
		{
			if (_fileStreamInfo == null)
			{
				lock (_syncLoad)
				{
					if (_fileStreamInfo == null)
					{
						_fileStreamInfo = new FileStream(_fileNameRowInfo, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
					}
				}
			}
			return _fileStreamInfo;
		}
	}

	private readonly object _sync = new();

	private bool _startResize;
	/// <summary>
	/// Indexed by row id; each entry is a flat list of alternating start and size values, so a row
	/// may span several chunks, and a null slot means no row.
	/// </summary>
	private ArrayList<long>?[] _rowInfos=new ArrayList<long>[0];
	private readonly object _syncLoad = new();
	private readonly object _syncWrite = new();

	public FileDataBaseIncrementalPrev(string folderName, string name, ILocalLogger localLogger)
	{
		_localLogger = localLogger;
		_fileName = Path.Combine(folderName, name + ".idb");
		_fileNameRowInfo = Path.Combine(folderName, name + ".brow");

		// With no data file there is nothing to load, so the index counts as loaded and writes
		// fill it directly.
		if (!File.Exists(_fileName))
		{
			_wasLoad = true;
		}
	}

	public bool ContainsKey(long id)
	{
		if (id >= _rowInfos.Length)
		{
			return false;
		}

		return _rowInfos[id] != null;
	}

	public void Write(IList<IndexDocument> values)
	{
		if (values == null)
		{
			return;
		}

		lock (_syncWrite)
		{
			FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
		}

		// When the index is not loaded, positions go only to the info file and are picked up by a
		// later ReadHeaders.
		if (_wasLoad)
		{
			FillTermInfo(values);
		}
	}

	public void Write(IndexDocument[] values)
	{
		if (values == null)
		{
			return;
		}

		lock (_syncWrite)
		{
			FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
		}

		if (_wasLoad)
		{
			FillTermInfo(values);
		}
	}

	public void Close(bool immediately = false)
	{
		// Clearing _wasLoad makes the next ReadHeaders rebuild the index from the info file.
		_rowInfos = Array.Empty<ArrayList<long>>();

		_wasLoad = false;
		CloseStream();
	}

	public bool WasLoad()
	{
		return _wasLoad;
	}

	public FileRowPositionInfo? this[long id]
	{
		get
		{
			if (id >= _rowInfos.Length)
			{
				return null;
			}

			var items = _rowInfos[id];
			if (items == null || items.Count == 0)
			{
				return null;
			}

			var res = FileBaseHelper.Map(items, 0);
			// The id is set here because the stored list holds only start and size values.
			res.id = id;
			return res;
		}
		set
		{
			if (value != null)
			{
				// Flattens chunks into pairs, e.g. chunks (0,10) and (10,5) become [0,10,10,5];
				// SetValue appends, so an existing id gains chunks rather than being replaced.
				var list = new List<long>(value.items.Count);
				foreach (var item in value.items)
				{
					list.Add(item.start);
					list.Add(item.size);
				}

				SetValue(id, list.ToArray());
			}

		}
	}

	/// <summary>
	/// A missing slot is created under _sync after growing the array, rechecking inside the lock
	/// because another thread may have created it first; an existing list is extended under its own
	/// lock.
	/// </summary>
	private void SetValue(long id, long[] items)
	{
		ArrayList<long> list;
		if (_rowInfos.Length <= id || _rowInfos[id] == null)
		{
			Resize(id);
			lock (_sync)
			{
				if (_rowInfos.Length <= id || _rowInfos[id] == null)
				{
					_rowInfos[id] = new ArrayList<long>(items);
					return;
				}

				list = _rowInfos[id]!;
			}
		}
		else if (_startResize)
		{
			// While a resize is swapping arrays, the slot is read under _sync so the entry comes
			// from the completed array.
			lock (_sync)
			{
				list = _rowInfos[id]!;
			}
		}
		else
		{
			list = _rowInfos[id]!;
		}

		lock (list)
		{
			list.AddRange(items);
		}
	}

	/// <summary>
	/// Growth: the first allocation is id+100, ids above one million get 1.2×id, and others get
	/// 2×id; e.g. length 50 with id 60 grows to 120. Only non-null entries are copied.
	/// </summary>
	private void Resize(long id)
	{
		long capacity = _rowInfos.Length;
		if (id >= capacity)
		{
			lock (_sync)
			{
				capacity = _rowInfos.Length;
				if (id < capacity)
				{
					return;
				}

				_startResize = true;
				if (capacity == 0)
				{
					capacity = id + 100;
				}
				else if (id > 1000000)
				{
					capacity = (int)(id * 1.2f);
				}
				else
				{
					capacity = id * 2;
				}

				var tmp = new ArrayList<long>[capacity];
				for (var i = 0; i < _rowInfos.Length; i++)
				{
					if (_rowInfos[i] != null)
					{
						tmp[i] = _rowInfos[i]!;
					}
				}

				_rowInfos = tmp;
				_startResize = false;
			}
		}
	}

	public IEnumerable<FileRowPositionInfo> Values
	{
		get
		{
			// Yields entries in ascending id order, skipping empty slots.
			for (var i = 0; i < _rowInfos.Length; i++)
			{
				var items = _rowInfos[i]!;
				if (items != null && items.Count > 0)
				{
					yield return FileBaseHelper.MapRowPosition(items, i);
				}
			}
		}
	}

	public List<FileRow> Read(List<FileRowPositionInfo> rowInfos)
	{
		return FileBaseHelper.ReadBytes(_fileName, rowInfos);
	}


	public void Read(List<FileRowPositionInfo> rowInfos, Action<List<FileRow>> map)
	{
		FileBaseHelper.ReadFileRows(_fileName, rowInfos, map);
	}

	public void ReadHeaders(int maxId)
	{
		if (_wasLoad)
		{
			return;
		}

		lock (_syncLoad)
		{
			if (_wasLoad)
			{
				return;
			}

			// maxId only sizes the initial array; larger ids in the file grow it through Resize.
			_rowInfos = new ArrayList<long>[maxId + 100];
			FileBaseHelper.ReadHeaderBytes(_fileNameRowInfo, Map, null, 500);

			_wasLoad = true;
		}
	}

	public long MaxId => _maxId;

	public long Count => _maxId + 1;

	/// <summary>
	/// Each record is three longs: id, start, size. A buffer of 6 longs yields two records, while 7
	/// longs throws at i=6 because 7 &gt; 8 is false.
	/// </summary>
	private void Map(byte[] rows)
	{
		var values = UnsafeMappingHelper.MapLong(rows);
		var len = values.Length;
		for (var i = 0; i < len; i = i + 3)
		{
			if (len > i + 2)
			{
				var id = values[i];
				SetValue(id, new[] { values[i + 1], values[i + 2] });
				if (id > _maxId)
				{
					_maxId = id;
				}
			}
			else
			{
				_localLogger?.Error($"{_fileNameRowInfo};{len}>{i + 2}");
				throw new InvalidDataException("Bad file:" + _fileNameRowInfo);
			}
		}
	}

	public void Write(IList<FileRow> values)
	{
		List<FileRowInfo>? rowInfo = null;
		lock (_syncWrite)
		{
			rowInfo = FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
		}

		// Positions are merged only when the index is loaded and the helper returned any.
		if (_wasLoad && rowInfo.FastAny())
		{
			FillTermInfo(rowInfo);
		}
	}

	private void FillTermInfo(IEnumerable<IndexDocument> documents)
	{
		Parallel.ForEach(documents, doc =>
		{
			if (doc?.FileRowInfo == null)
			{
				return;
			}

			var rowPosition = doc.FileRowInfo;
			try
			{
				var id = rowPosition.id;
				UpdateMaxId(id);

				var values = new[] { rowPosition.start, rowPosition.size };

				SetValue(id, values);
				// Cleared once its position is recorded in the index.
				doc.FileRowInfo = null;
			}
			catch (Exception e)
			{
				_localLogger?.Error(e.Message, e);
				throw;
			}
		});
	}

	private void FillTermInfo(List<FileRowInfo> rowInfo)
	{
		// Grouping by id puts all chunks of one row into a single SetValue call; the stable sort
		// keeps their write order within each group.
		Parallel.ForEach(rowInfo.OrderByDescending(s => s.id).GroupBy(x => x.id).ToList(), row =>
		{
			try
			{
				var list = new List<long>(row.Count());
				foreach (var item in row)
				{
					list.Add(item.start);
					list.Add(item.size);
				}
				SetValue(row.Key, list.ToArray());
				UpdateMaxId(row.Key);
			}
			catch (Exception e)
			{
				_localLogger?.Error(e.Message, e);
				throw;
			}
		});
	}

	/// <summary>
	/// Lock-free maximum: retries the compare-exchange until _maxId is at least id, returning at
	/// once if it already is.
	/// </summary>
	private void UpdateMaxId(long id)
	{
		long current;
		while ((current = Interlocked.Read(ref _maxId)) < id)
			if (Interlocked.CompareExchange(ref _maxId, id, current) == current)
				return;
	}

	public void Dispose()
	{
		CloseStream();
	}

	/// <summary>
	/// Streams reopen lazily on the next write through FileStreamDb or FileStreamInfo.
	/// </summary>
	private void CloseStream()
	{
		_maxId = 0;
		_rowInfos = new ArrayList<long>[0] ;
		_fileStream?.Close();
		_fileStream = null;
		_fileStreamInfo?.Close();
		_fileStreamInfo = null;
	}
	public IEnumerator<FileRowPositionInfo> GetEnumerator()
	{
		return Values.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary>
	/// The caller owns the returned stream and must dispose it.
	/// </summary>
	public Stream GetRowsStream()
	{
		return new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
	}

	public Stream GetDataStream()
	{
		return new FileStream(_fileNameRowInfo, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
	}

	/// <summary>
	/// Close releases the streams before the file is deleted; FileStreamInfo then recreates the
	/// file and receives the copied content, and the index reloads on the next ReadHeaders.
	/// </summary>
	public void SaveRowsStream(Stream stream)
	{
		lock (_syncLoad)
		{
			Close();
			if (File.Exists(_fileNameRowInfo))
			{
				File.Delete(_fileNameRowInfo);
			}

			stream.CopyTo(FileStreamInfo);
		}
	}

	public void SaveDataStream(Stream stream)
	{
		lock (_syncLoad)
		{
			Close();
			if (File.Exists(_fileName))
			{
				File.Delete(_fileName);
			}

			stream.CopyTo(FileStreamDb);
		}
	}

	/// <summary>
	/// Deletes both files under _syncLoad, then resets the index and streams.
	/// </summary>
	public void Drop()
	{
		lock (_syncLoad)
		{
			if (File.Exists(_fileName))
			{
				File.Delete(_fileName);
			}

			if (File.Exists(_fileNameRowInfo))
			{
				File.Delete(_fileNameRowInfo);
			}
		}

		CloseStream();
	}

	/// <summary>
	/// Loads the index if needed, snapshots all positions, then reads and hands them to map in
	/// batches of 2000 until a batch comes back empty.
	/// </summary>
	public void Export(Action<List<FileRow>?> map)
	{
		if (!WasLoad())
		{
			ReadHeaders(0);
		}

		var offset = 0;
		var limit = 2000;
		var values = Values.ToList();
		var packet = values.Skip(offset).Take(limit).ToList();
		while (packet.FastAny())
		{
			var rows = Read(packet);
			map(rows);
			offset += limit;
			packet = values.Skip(offset).Take(limit).ToList();
		}
	}
}
