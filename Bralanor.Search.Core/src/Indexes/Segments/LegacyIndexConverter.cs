/*
 * Finds legacy indexes, exports each into a new segment index in a sibling temp folder, and swaps
 * the folders once the export is complete. Convert writes a marker file into the temp folder only
 * after both indexes are closed. FinishInterrupted uses that marker to complete swaps cut short by
 * a stop. A run that fails before the marker is simply redone, and its temp folder is deleted at
 * the next Convert.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Repositories.Entities;

namespace Bralanor.Search.Core.Indexes.Segments;

// Conversion of a legacy index into the segment format: the new index is built in the
// folder with the suffix .segment-tmp, and at the end both of them are renamed.
// The original is preserved under the name <folder>.legacy-bak.
internal sealed class LegacyIndexConverter
{
	public const string TempSuffix = ".segment-tmp";
	public const string BackupSuffix = ".legacy-bak";

	/// <summary>
	/// Present only between a finished export and the end of Swap; its content is the converted
	/// count.
	/// </summary>
	private const string DoneMarker = "Converted.ok";
	private const string ShardMetaFile = "Meta.sinfo";
	/// <summary>
	/// Marks a single-disk index; OpenLegacy picks DiskDocumentIndex whenever this file exists,
	/// even if Meta.sinfo exists too.
	/// </summary>
	private const string DiskMetaFile = "Meta.info";

	private readonly IMorphology _morphology;
	private readonly IWordSelector _wordSelector;
	private readonly ILocalLogger _logger;
	private readonly ShardSize _shardSize;
	private readonly SegmentIndexSettings _settings;

	public LegacyIndexConverter(IMorphology morphology, IWordSelector wordSelector, ILocalLogger logger, ShardSize shardSize, SegmentIndexSettings settings)
	{
		_morphology = morphology;
		_wordSelector = wordSelector;
		_logger = logger;
		_shardSize = shardSize;
		_settings = settings;
	}

	public static bool IsServiceFolder(string name) => IsTempFolder(name) || IsBackupFolder(name);

	public static bool IsTempFolder(string name) => name.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Backups are matched anywhere in the name because Swap may append a timestamp after the
	/// suffix.
	/// </summary>
	public static bool IsBackupFolder(string name) => name.IndexOf(BackupSuffix, StringComparison.OrdinalIgnoreCase) >= 0;

	public static bool IsLegacyIndex(string folder) => Directory.Exists(folder) && !SegmentShardDocumentIndex.IsSegmentShardIndex(folder) &&
		(File.Exists(Path.Combine(folder, ShardMetaFile)) || File.Exists(Path.Combine(folder, DiskMetaFile)));

	// Legacy indexes under the root; folders nested inside a sharded index,
	// segment indexes and service folders are skipped
	public static List<(string parent, string name)> FindLegacyIndexes(string root)
	{
		var result = new List<(string parent, string name)>();
		var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var diskRoots = IndexFolderHelper.GetIndexData(root, ShardMetaFile);
		// The trailing separator makes the prefix test skip folders below a sharded index but not
		// the sharded folder itself: root/A/ excludes root/A/s0 yet keeps root/A.
		var diskFolders = diskRoots.Select(x => Path.Combine(x.Path, x.Name) + Path.DirectorySeparatorChar).ToList();
		foreach (var item in diskRoots.Concat(IndexFolderHelper.GetIndexData(root, DiskMetaFile)))
		{
			var folder = Path.Combine(item.Path, item.Name);
			if (IsServiceFolder(item.Name) || IsInsideServiceFolder(root, folder) || !IsLegacyIndex(folder) || diskFolders.Any(x => folder.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
				continue;

			// A folder holding both meta files appears in both lists, and the set keeps it once.
			if (used.Add(folder))
				result.Add((item.Path, item.Name));
		}
		return result;
	}

	public void FinishInterrupted(string root)
	{
		if (!Directory.Exists(root))
			return;

		// Temp folders without the marker are left alone; Convert deletes such a folder before it
		// starts again.
		foreach (var temp in Directory.GetDirectories(root, "*.segment-tmp", SearchOption.AllDirectories))
		{
			if (!File.Exists(Path.Combine(temp, DoneMarker)))
				continue;

			var parent = Path.GetDirectoryName(temp);
			var name = Path.GetFileName(temp);
			// news.segment-tmp yields news, the folder the swap restores.
			name = name.Substring(0, name.Length - TempSuffix.Length);
			try
			{
				Swap(parent, name);
			}
			catch (Exception e)
			{
				// The error is logged and the loop moves on to the next folder.
				_logger?.Error($"Conversion of the index {name}: the renames are not finished: {e.Message}", e);
			}
		}
	}

	// Returns the number of documents converted or -1 if there is nothing to convert
	public long Convert(string parent, string name, Action<long, long> onProgress = null)
	{
		var folder = Path.Combine(parent, name);
		var temp = folder + TempSuffix;
		// A leftover temp folder from an earlier failed run is discarded before the check, so even
		// a -1 result clears it.
		if (Directory.Exists(temp))
			Directory.Delete(temp, true);

		if (!IsLegacyIndex(folder))
			return -1;

		var sw = Stopwatch.StartNew();
		_logger?.Info($"Conversion of the index {name} to the segment format started");
		long count;
		var source = OpenLegacy(parent, name, folder);
		try
		{
			WaitReady(source, name);
			source.Flush();
			var total = source.GetCount();
			onProgress?.Invoke(0, total);
			var target = new SegmentShardDocumentIndex(new ShardSettings(parent, name + TempSuffix, _shardSize), _morphology, _wordSelector, _settings);
			try
			{
				using (var progressStop = new ManualResetEventSlim(false))
				{
					Thread progressThread = null;
					if (onProgress != null)
					{
						// The thread reports the target's count every 500 ms until stopped; errors
						// thrown by the callback are swallowed.
						progressThread = new Thread(() =>
						{
							while (!WaitStopped(progressStop))
							{
								try
								{
									onProgress(target.GetCount(), total);
								}
								catch
								{
								}
							}
						}) { IsBackground = true, Name = "convert-progress-" + name };
						progressThread.Start();
					}
					try
					{
						source.Export(target);
						target.Flush();
					}
					finally
					{
						// Setting the event and waiting up to 2 s lets the thread exit. If it is
						// still waiting when the event is disposed, WaitStopped treats the
						// ObjectDisposedException as a stop.
						progressStop.Set();
						progressThread?.Join(2000);
					}
				}
				count = target.GetCount();
				onProgress?.Invoke(count, total);
				// A non-empty result with no terms is logged as an error but is still swapped in.
				if (count > 0 && target.GetIndexInfo().TermCount == 0)
					_logger?.Error($"Index {name}: {count} documents converted but no terms were indexed; the inverted index is empty and search will find nothing");
			}
			finally
			{
				// Both indexes are closed before the marker and the swap so their files can be
				// renamed. An exception skips the marker and the swap and propagates.
				target.Close();
			}
		}
		finally
		{
			source.Close();
			source.Dispose();
		}
		File.WriteAllText(Path.Combine(temp, DoneMarker), count.ToString());
		Swap(parent, name);
		_logger?.Info($"Index {name}: {count} documents converted in {sw.Elapsed}, the old index is in {name}{BackupSuffix}");
		return count;
	}

	private IDocumentIndex OpenLegacy(string parent, string name, string folder)
	{
		if (File.Exists(Path.Combine(folder, DiskMetaFile)))
			return new DiskDocumentIndex(parent, name, _morphology, _wordSelector, _logger);
		return new ShardDocumentIndex(new ShardSettings(parent, name, _shardSize), _morphology, _wordSelector, _logger);
	}

	private static void WaitReady(IDocumentIndex index, string name)
	{
		// Polls every 100 ms with no time limit, failing only when the index reports an error
		// state.
		while (!index.IsReady)
		{
			if (index.IndexState == IndexState.Error)
				throw new InvalidOperationException($"Index {name} is not loaded: {index.ErrorMessage}");
			Thread.Sleep(100);
		}
	}

	// Waits up to 500 ms for the stop signal; an event already disposed counts as stopped
	private static bool WaitStopped(ManualResetEventSlim stop)
	{
		try
		{
			return stop.Wait(500);
		}
		catch (ObjectDisposedException)
		{
			return true;
		}
	}

	private static void Swap(string parent, string name)
	{
		var folder = Path.Combine(parent, name);
		var temp = folder + TempSuffix;
		// After a crash between the two moves the folder is already gone, so a rerun moves only
		// the temp folder. The marker is deleted last so that this rerun can still happen.
		if (Directory.Exists(folder))
		{
			var backup = folder + BackupSuffix;
			// An existing backup gets a UTC suffix in yyyyMMddHHmmss form instead of being
			// replaced.
			if (Directory.Exists(backup))
				backup = backup + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
			Move(folder, backup);
		}
		Move(temp, folder);
		File.Delete(Path.Combine(folder, DoneMarker));
	}

	// The detach of the mapping is not immediate: wait with a little bit of collecting until the rename succeeds
	private static void Move(string from, string to)
	{
		for (var attempt = 1;; attempt++)
		{
			try
			{
				Directory.Move(from, to);
				return;
			}
			catch (IOException) when (attempt < 20)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Thread.Sleep(500);
			}
			catch (UnauthorizedAccessException) when (attempt < 20)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Thread.Sleep(500);
			}
		}
	}

	/// <summary>
	/// True when any path component relative to root is a temp or backup folder.
	/// </summary>
	private static bool IsInsideServiceFolder(string root, string folder) => Path.GetRelativePath(root, folder).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(IsServiceFolder);
}
