using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PdfPecker.Css;

/// <summary>
/// Interns parsed declaration blocks by exact source text. Large sites repeat common widget
/// declaration blocks many times per stylesheet and across stylesheets, so one parsed array
/// is shared for every occurrence of the same block.
///
/// The cache is process-wide and cleared as a whole once it reaches its entry or character
/// budget. Entries are never mutated.
/// </summary>
internal static class SharedDeclarations
{
	private static readonly ConcurrentDictionary<string, Declaration[]> Blocks =
		new(StringComparer.Ordinal);

	private const int MaxBlocks = 4096, MaxChars = 1 << 20, MaxBlockChars = 4096;
	private static int _chars;

	public static Declaration[] Get(string block)
	{
		// A hit returns the same array to every caller, so callers must never mutate it.
		if (Blocks.TryGetValue(block, out Declaration[]? cached)) return cached;
		List<Declaration> parsed = new();
		CssParser.ParseDeclarations(block, parsed);
		Declaration[] value = parsed.ToArray();
		// Oversized blocks are parsed on each call and never cached, so they cannot fill up the
		// character budget.
		if (block.Length > MaxBlockChars) return value;
		// The character count is reserved before the add. Concurrent callers may overshoot the
		// budget briefly, and the locked re-check then clears the cache once.
		if (Blocks.Count >= MaxBlocks || System.Threading.Interlocked.Add(ref _chars, block.Length) > MaxChars)
		{
			lock (Blocks)
			{
				if (Blocks.Count >= MaxBlocks || System.Threading.Volatile.Read(ref _chars) > MaxChars)
				{
					Blocks.Clear();
					// After a clear, the budget restarts with the block about to be added.
					System.Threading.Volatile.Write(ref _chars, block.Length);
				}
			}
		}
		// When two threads race on the same block, GetOrAdd keeps one array and both callers get
		// the one that was stored.
		return Blocks.GetOrAdd(block, value);
	}
}
