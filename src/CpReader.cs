/*
 * Reads per-person values from a game's in-process memory. The plugin module's file size picks a
 * layout. A root address, the module base plus PersonsRva, leads through two pointer hops to a
 * vector of person pointers. Each person yields a 4-byte id and two 16-bit values named CA and CP.
 * Read collects CP for chosen ids, TopByCp ranks every readable person, and all readers go through
 * a read callback that returns null on failure, so SelfCheck can run them against a byte array
 * instead of live memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EasyTrainingTalks {
	// runtime code is Windows only (ReadProcessMemory); macOS returns null. version-dependent - works out from the
	// game_plugin.dll size.
	internal static class CpReader {
		/// <summary>
		/// Offset of the 4-byte unsigned id from a person pointer.
		/// </summary>
		private const int UidOffset = 12;
		/// <summary>
		/// Offset from the root object to the pointer whose target holds the vector's start and end
		/// pointers, 8 bytes apart.
		/// </summary>
		private const int VectorOffset = 128;
		/// <summary>
		/// A larger entry count from the start and end pointers is treated as no table at all.
		/// </summary>
		private const long MostPeople = 5000000;
		/// <summary>
		/// Pointers fetched per read call, so a full block is 65536 * 8 = 524288 bytes.
		/// </summary>
		private const int PointersPerBlock = 65536;

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern IntPtr GetModuleHandleW(string module);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern uint GetModuleFileNameW(IntPtr module, StringBuilder path, uint size);

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentProcess();

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] into, int size, out IntPtr read);

		/// <summary>
		/// Maps the exact byte length of the module file to a layout; several names share one
		/// PersonsRva, and every entry uses PersonBase 648 and CpOffset 614. Any other size gives
		/// null, which the callers pass on as null.
		/// </summary>
		public static CpBuild BuildBySize(long gamePluginBytes) => gamePluginBytes switch {
			423_281_152 => new CpBuild("store 27", 90_709_288, 648, 614),
			433_986_560 => new CpBuild("steam 27", 91_240_248, 648, 614),
			436_976_640 => new CpBuild("epic 27", 91_240_248, 648, 614),
			391_445_504 => new CpBuild("store 27b", 90_717_480, 648, 614),
			403_096_064 => new CpBuild("epic 27b", 91_248_440, 648, 614),
			404_308_480 => new CpBuild("steam 27b", 91_248_440, 648, 614),
			395_177_472 => new CpBuild("store 27c", 87_784_776, 648, 614),
			408_383_448 => new CpBuild("steam 27c", 92_407_672, 648, 614),
			398_661_632 => new CpBuild("steam 27c", 92_407_672, 648, 614),
			395_449_344 => new CpBuild("store 27d", 88_059_376, 648, 614),
			410_993_112 => new CpBuild("steam 27d", 92_780_576, 648, 614),
			_ => null };

		/// <summary>
		/// Returns id to CP for requested ids found with CP in 1..200; ids that are missing,
		/// unreadable or out of range are simply absent.
		/// </summary>
		public static Dictionary<long, int> Read(long rootAddress, CpBuild build, IReadOnlyCollection<long> uids, Func<long, int, byte[]?> read) {
			Dictionary<long, int> found = new();
			// Duplicate ids collapse here, so the stop test below compares against distinct ids.
			HashSet<long> wanted = new(uids);
			(long position, long count)? table = Table(rootAddress, read);
			// No table, or nothing wanted, returns an empty dictionary without scanning.
			if (!table.HasValue || wanted.Count == 0)
				return found;
			(long position, long count) = table.Value;
			// The scan stops once every distinct id is found; if both of two wanted ids sit in the
			// first block, later blocks are never read.
			for(long start = 0; start < count && found.Count < wanted.Count; start += PointersPerBlock) {
				// The last block is shorter: with 70000 entries the second block takes 70000 -
				// 65536 = 4464.
				int amount = (int)Math.Min(PointersPerBlock, count - start);
				byte[]? block = read(position + start * 8, amount * 8);
				// An unreadable block ends the whole scan, keeping results found so far.
				if(block == null)
					return found;
				for(int index = 0; index < amount; index++) {
					long pointer = BitConverter.ToInt64(block, index * 8);
					if(pointer == 0) continue;
					byte[]? who = read(pointer + UidOffset, 4);
					// The id is read as a uint and widened to long for the lookup.
					if(who == null || !wanted.Contains(BitConverter.ToUInt32(who, 0))) continue;
					
					// CP lies before the pointer: pointer - PersonBase + CpOffset, which is
					// pointer - 34 for the known layout.
					byte[]? cp = read(pointer - build.PersonBase + build.CpOffset, 2);
					int value = cp == null ? 0 : BitConverter.ToUInt16(cp, 0);
					// An unreadable CP reads as 0 and fails this range check, as does any value
					// above 200; a repeated id overwrites the earlier value.
					if(value is >= 1 and <= 200) found[BitConverter.ToUInt32(who, 0)] = value;
				}
			}
			return found;
		}

		// the persons with the highest CP in the table, best to worst by CP then CA. entries whose id does not read back
		// are left out.
		public static List<(int index, long uid, int ca, int cp)> TopByCp(long rootAddress, CpBuild build, int count, Func<long, int, byte[]?> read) {
			// Candidates keep the pointer rather than the id, so ids are read only for the ranked
			// few.
			List<(int index, long pointer, int ca, int cp)> candidates = new();
			(long position, long count)? table = Table(rootAddress, read);
			if (!table.HasValue)
				return new List<(int index, long uid, int ca, int cp)>();
			(long position, long total) = table.Value;
			// Unlike Read there is no early stop, since every entry must be seen before ranking.
			for(long start = 0; start < total; start += PointersPerBlock) {
				int amount = (int)Math.Min(PointersPerBlock, total - start);
				byte[]? block = read(position + start * 8, amount * 8);
				if(block == null)
					break;
				for(int index = 0; index < amount; index++) {
					long pointer = BitConverter.ToInt64(block, index * 8);
					if(pointer == 0) continue;
					// Starting 2 bytes before CP fetches CA and CP in one read: CA at pointer -
					// 36, CP at pointer - 34 for the known layout.
					byte[]? caAndCp = read(pointer - build.PersonBase + build.CpOffset - 2, 4);
					if(caAndCp == null) continue;
					int ca = BitConverter.ToUInt16(caAndCp, 0);
					int cp = BitConverter.ToUInt16(caAndCp, 2);
					// The index is the position in the whole table, start + index.
					if(ca is >= 1 and <= 200 && cp is >= 1 and <= 200)
						candidates.Add(((int)(start + index), pointer, ca, cp));
				}
			}
			// uids are read only for the top count entries. Any that read back as zero or
			// unreadable are dropped, so fewer than count may return.
			return candidates.OrderByDescending(p => p.cp).ThenByDescending(p => p.ca).Take(count)
				.Select(p => { byte[]? who = read(p.pointer + UidOffset, 4); return (p.index, who == null ? 0L : BitConverter.ToUInt32(who, 0), p.ca, p.cp); })
				.Where(p => p.Item2 != 0).ToList();
		}

		// over the game's own memory, found through its loaded game_plugin.dll. on a mac one gets null.
		public static List<(int index, long uid, int ca, int cp)> TopByCpFromGame(int count) {
			if(FMActionLink.Mac.MacOS.Running) return null;
			try {
				IntPtr module = GetModuleHandleW("game_plugin.dll");
				if(module == IntPtr.Zero) return null;
				StringBuilder path = new(520);
				if(GetModuleFileNameW(module, path, (uint)path.Capacity) == 0) return null;
				// The on-disk length of the loaded module picks the layout; its base plus
				// PersonsRva is the root address.
				CpBuild build = BuildBySize(new FileInfo(path.ToString()).Length);
				return build == null ? null : TopByCp(module.ToInt64() + build.PersonsRva, build, count, ReadBytes);
			} catch(Exception) {
				return null;
			}
		}

		/// <summary>
		/// Follows rootAddress to root, root + 128 to block, then reads start and end at block and
		/// block + 8. In SelfCheck this gives root 0x1800, block 0x2000, start 0x3000, end 0x3020,
		/// so 4 entries.
		/// </summary>
		private static (long position, long count)? Table(long rootAddress, Func<long, int, byte[]?> read) {
			long? root = Long(rootAddress, read);
			if(!root.HasValue || root.Value <= 0) return null;
			long? block = Long(root.GetValueOrDefault() + VectorOffset, read);
			if(!block.HasValue || block.Value <= 0) return null;
			long? start = Long(block.Value, read), end = Long(block.Value + 8, read);
			// Every pointer must be positive and end must lie past start.
			if(!start.HasValue || start.Value <= 0 || !end.HasValue || end.Value <= start) return null;
			long count = (end.Value - start.Value) / 8;
			return count <= MostPeople ? (start.Value, count) : null;
		}

		private static long? Long(long at, Func<long, int, byte[]?> read) {
			byte[]? b = read(at, 8);
			return b == null ? null : BitConverter.ToInt64(b, 0);
		}

		/// <summary>
		/// Null means the module or layout could not be resolved; an empty dictionary means the
		/// table was read but no id matched.
		/// </summary>
		public static Dictionary<long, int>? ReadFromGame(IReadOnlyCollection<long> uids) {
			if(FMActionLink.Mac.MacOS.Running) return null;
			try {
				IntPtr module = GetModuleHandleW("game_plugin.dll");
				if(module == IntPtr.Zero) return null;
				StringBuilder path = new(520);
				if(GetModuleFileNameW(module, path, (uint)path.Capacity) == 0) return null;
				CpBuild build = BuildBySize(new FileInfo(path.ToString()).Length);
				return build == null ? null : Read(module.ToInt64() + build.PersonsRva, build, uids, ReadBytes);
			} catch(Exception) {
				return null;
			}
		}

		/// <summary>
		/// Resolves only the layout name; no person memory is read.
		/// </summary>
		public static string? VersionName() {
			if(FMActionLink.Mac.MacOS.Running) return null;
			try {
				IntPtr module = GetModuleHandleW("game_plugin.dll");
				StringBuilder path = new(520);
				return module == IntPtr.Zero || GetModuleFileNameW(module, path, (uint)path.Capacity) == 0
					? null : BuildBySize(new FileInfo(path.ToString()).Length)?.Name;
			} catch(Exception) {
				return null;
			}
		}

		// the process's own memory; null where it cannot be read in full.
		private static byte[]? ReadBytes(long at, int length) {
			byte[] into = new byte[length];
			// Success needs both a true return and exactly length bytes read.
			return ReadProcessMemory(GetCurrentProcess(), (IntPtr)at, into, length, out IntPtr read) && (long)read == length ? into : null;
		}

		// the reads checked against a small table laid out in a byte array; returns the failures.
		public static List<string> SelfCheck() {
			List<string> failures = new();
			// PersonsRva is unused here because the root address is passed directly; the offsets
			// match the real layouts.
			CpBuild build = new CpBuild("test", 0, 648, 614);
			byte[] memory = new byte[0x21000];
			void Pointer(long at, long v) { BitConverter.GetBytes(v).CopyTo(memory, at); }
			void Word(long at, uint v) { BitConverter.GetBytes(v).CopyTo(memory, at); }
			void Short(long at, ushort v) { BitConverter.GetBytes(v).CopyTo(memory, at); }
			// Out-of-range reads return null, standing in for a failed ReadProcessMemory.
			byte[]? Slice(byte[] from, long at, int length) =>
				at >= 0 && at + length <= from.Length ? from.AsSpan((int)at, length).ToArray() : null;
			// Each case's exception is recorded under its label so later cases still run.
			void Check(string label, Action check) {
				try { check(); } catch(Exception e) { failures.Add("cp " + label + ": " + e.GetType().Name); }
			}
			void Equal(string label, object? got, object? expected) {
				if(!Equals(got, expected)) failures.Add($"cp {label}: {got}, expected {expected}");
			}
			// Root chain: 0x1000 to 0x1800, 0x1880 to 0x2000, then start 0x3000 and end 0x3020.
			Pointer(0x1000, 0x1800); Pointer(0x1880, 0x2000); Pointer(0x2000, 0x3000); Pointer(0x2008, 0x3020);
			// Four slots; the one at 0x3010 stays zero to exercise the empty-slot skip.
			Pointer(0x3000, 0x10000); Pointer(0x3008, 0x20000); Pointer(0x3018, 0x18000);
			// Person at 0x10000: id at +12, CA 120 at -36, CP 195 at -34.
			Word(0x1000C, 19306549); Short(0xFFDC, 120); Short(0xFFDE, 195);
			Word(0x2000C, 42); Short(0x1FFDC, 140); Short(0x1FFDE, 150);
			// Person 7 has CP 250, outside 1..200, so both Read and TopByCp leave it out.
			Word(0x1800C, 7); Short(0x17FDC, 100); Short(0x17FDE, 250);
			Check("found", () => Equal("found", Read(0x1000, build, new long[] { 19306549, 42 },
				(a, l) => Slice(memory, a, l)).GetValueOrDefault(19306549), 195));
			Check("count", () => Equal("count: only those in the table",
				Read(0x1000, build, new long[] { 19306549, 42, 7 }, (a, l) => Slice(memory, a, l)).Count, 2));
			// 0x30000 lies past the array, so the first read fails and the result is empty.
			Check("unreadable root", () => Equal("unreadable root",
				Read(0x30000, build, new long[] { 42 }, (a, l) => Slice(memory, a, l)).Count, 0));
					Check("unknown build", () => Equal("unknown build", BuildBySize(123L) == null, true));
			Check("store build", () => Equal("FM27 store build", BuildBySize(423281152)?.PersonsRva, 90709288L));
			Check("store build 2493426", () => Equal("FM27 store build 2493426", BuildBySize(391445504)?.PersonsRva, 90717480L));
			Check("steam build 2493426", () => Equal("FM27 Steam build 2493426", BuildBySize(404308480)?.PersonsRva, 91248440L));
			Check("store 27.0.1", () => Equal("FM27 store 27.0.1", BuildBySize(395177472)?.PersonsRva, 87784776L));
			Check("steam 27.0.1", () => Equal("FM27 Steam 27.0.1", BuildBySize(398661632)?.PersonsRva, 92407672L));
			Check("steam 27.0.1 b", () => Equal("FM27 Steam 27.0.1+2503222", BuildBySize(408383448)?.PersonsRva, 92407672L));
			Check("store 27.1.0", () => Equal("FM27 store 27.1.0", BuildBySize(395449344)?.PersonsRva, 88059376L));
			Check("steam 27.1.0", () => Equal("FM27 Steam 27.1.0", BuildBySize(410993112)?.PersonsRva, 92780576L));
			// CP 195 ranks above 150; slot 2 is empty and slot 3 is out of range, leaving indexes
			// 0 and 1.
			Check("top by CP", () => Equal("top by CP: index, uid, CA, CP",
				string.Join(",", TopByCp(0x1000, build, 5, (a, l) => Slice(memory, a, l)).Select(p => $"{p.index}:{p.uid}:{p.ca}:{p.cp}")),
				"0:19306549:120:195,1:42:140:150"));
			Check("top by CP count", () => Equal("top by CP: at most count",
				TopByCp(0x1000, build, 1, (a, l) => Slice(memory, a, l)).Count, 1));
			return failures;
		}
	}

	/// <summary>
	/// Name is what VersionName returns; PersonsRva is added to the module base; PersonBase and
	/// CpOffset place CA and CP relative to a person pointer.
	/// </summary>
	internal sealed record CpBuild(string Name, long PersonsRva, int PersonBase, int CpOffset);
}
