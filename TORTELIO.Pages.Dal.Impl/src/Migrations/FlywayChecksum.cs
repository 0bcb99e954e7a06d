using System;
using System.IO;
using System.Text;

namespace TORTELIO.Pages.Dal.Impl.Migrations
{
	// Flyway-compatible SQL checksum: CRC32 over the UTF-8 bytes of each line of
	// the script, with line terminators dropped and leading BOMs stripped. The
	// result is returned as a signed 32-bit integer, the way Flyway stores it.
	internal static class FlywayChecksum
	{
		/// <summary>
		/// Lines are split on \r\n, \r or \n and their ends dropped, so the checksum is the same
		/// whatever line endings the script uses.
		/// </summary>
		public static int Calculate (string script)
		{
			if (script == null)
				throw new ArgumentNullException (nameof (script));

			uint crc = uint.MaxValue;
			// Only BOM characters at the very start of the script are stripped.
			using (var reader = new StringReader (script.TrimStart ('\uFEFF'))) {
				string line;

				while ((line = reader.ReadLine ()) != null) {
					foreach (var b in Encoding.UTF8.GetBytes (line))
						crc = Table [(int) ((crc ^ b) & 0xFF)] ^ (crc >> 8);
				}
			}

			// Final inversion of CRC32; unchecked lets values above int.MaxValue become negative
			// instead of throwing.
			return unchecked ((int) ~crc);
		}

		static uint[] BuildTable ()
		{
			var table = new uint[256];
			// Builds the standard reflected CRC32 table (polynomial 0xEDB88320).
			const int iterations = 8; // bits per byte

			for (uint b = 0; b < 256; b++) {
				uint r = b;

				for (int k = 0; k < iterations; k++)
					r = (r & 1) != 0 ? 0xedb88320 ^ (r >> 1) : r >> 1;
				table [(int) b] = r;
			}
			return table;
		}

		static readonly uint[] Table = BuildTable ();
	}
}
