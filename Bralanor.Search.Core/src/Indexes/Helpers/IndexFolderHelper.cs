/*
 * Finds index folders under a root by looking for a marker file, and offers a polling wait over
 * threads. GetIndexData creates the root if it is missing, walks every subdirectory shortest path
 * first, and records each folder that holds the marker. It skips anything nested below a folder
 * already found.
 */
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Indexes.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;

namespace Bralanor.Search.Core.Indexes.Helpers
{
	internal static class IndexFolderHelper
	{
		/// <summary>
		/// Lets only one of several callers that find the root missing create it.
		/// </summary>
		private static readonly object _dirSync = new object();

		/// <summary>
		/// Polls every 10 ms until no thread in the list is alive, then returns the same list; an
		/// empty list returns at once.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public static List<Thread> WaitAll(this List<Thread> threads)
		{
			while (threads.Any(x => x.IsAlive))
				Thread.Sleep(10);

			return threads;
		}

		public static List<IndexDirectoryInfo> GetIndexData(this string folder, string fileName = "Meta.info")
		{
			if (!Directory.Exists(folder))
				lock (_dirSync)
					if (!Directory.Exists(folder))
						Directory.CreateDirectory(folder);

			var names = Directory.GetDirectories(folder, "*", SearchOption.AllDirectories);
			// Shortest first puts each ancestor before its descendants, because a descendant's
			// path is always longer.
			Array.Sort(names, (x, y) => x.Length.CompareTo(y.Length));
			var metaPaths = new List<string>();
			var result = new List<IndexDirectoryInfo>();

			for (var i = 0; i < names.Length; i++)
			{
				var folderName = names[i];
				if (IsInside(folderName, metaPaths))
					continue;

				var dirInfo = new DirectoryInfo(folderName);
				if (dirInfo.GetFiles(fileName, SearchOption.TopDirectoryOnly).FastAny())
				{
					// The trailing separator stops a sibling such as root/ab from matching the
					// recorded prefix root/a/.
					metaPaths.Add($"{folderName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}");

					// Path is the parent folder, and Name is the folder itself.
					var parent = dirInfo?.Parent?.FullName ?? folderName;

					result.Add(new IndexDirectoryInfo
					{
						Name = dirInfo.Name,
						Path = parent
					});
				}
			}

			return result;
		}

		private static bool IsInside(string folderName, List<string> indexFolders)
		{
			foreach (var indexFolder in indexFolders)
			{
				if (folderName.StartsWith(indexFolder, StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}
	}
}
