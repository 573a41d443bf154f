/*
 * Reads an OpenType layout table header with major version 1 and turns its relative script,
 * feature and lookup list offsets into absolute ones. FindLookupIndexes chooses one default
 * language system, walks its feature indexes and collects the lookup indexes of features whose
 * tags match. Lookup then turns one of those indexes into a LayoutLookup. All offsets share one
 * TableReader over the font data, and TryOpen must succeed before the other members are used.
 */
namespace PdfPecker.Fonts;

using System;
using System.Collections.Generic;

internal readonly struct LayoutLists
{
    private const int HeaderLength = 10;
    private const int ScriptListField = 4;
    private const int FeatureListField = 6;
    private const int LookupListField = 8;
    private const int ScriptRecordLength = 6;
    private const int FeatureRecordLength = 6;
    private const int RecordOffsetField = 4;
    private const int SupportedVersion = 1;
    private const int FeatureIndexCountField = 4;
    private const int FeatureIndexesField = 6;
    private const int LookupIndexCountField = 2;
    private const int LookupIndexesField = 4;

    private static readonly uint LatinScript = FontProgram.Tag("latn");
    private static readonly uint DefaultScript = FontProgram.Tag("DFLT");

    private readonly TableReader _reader;
    private readonly int _scripts;
    private readonly int _features;
    private readonly int _lookups;

    private LayoutLists(TableReader reader, int scripts, int features, int lookups)
    {
        _reader = reader;
        _scripts = scripts;
        _features = features;
        _lookups = lookups;
    }

    public static bool TryOpen(TableReader reader, int table, int length, out LayoutLists lists)
    {
        lists = default;
        // Requires the 10-byte header and major version 1; the minor version is not checked.
        if (length < HeaderLength || reader.U16(table) != SupportedVersion)
        {
            return false;
        }

        lists = new LayoutLists(
            reader,
            table + reader.U16(table + ScriptListField),
            table + reader.U16(table + FeatureListField),
            table + reader.U16(table + LookupListField));
        return true;
    }

    public SortedSet<int> FindLookupIndexes(ReadOnlySpan<uint> featureTags)
    {
        // Without a usable language system there are no features, hence an empty set.
        var languageSystem = FindLanguageSystem();
        if (languageSystem < 0)
        {
            return [];
        }

        var indexes = ReadLookupIndexes(languageSystem, featureTags);
        var lookupCount = _reader.U16(_lookups);
        return indexes;
    }

    public LayoutLookup? Lookup(int index)
    {
        // Indexes past the lookup count give null instead of reading beyond the list.
        if (index >= _reader.U16(_lookups))
        {
            return null;
        }

        // Lookup offsets are relative to the lookup list start and follow its two-byte count.
        return new LayoutLookup(_reader, _lookups + _reader.U16(_lookups + 2 + (index * 2)));
    }

    private int FindLanguageSystem()
    {
        // The latn default language system wins. Otherwise the DFLT one is used, or else the first
        // script that has a default language system.
        var latin = -1;
        var defaultSystem = -1;
        var count = _reader.U16(_scripts);
        for (var index = 0; index < count; index++)
        {
            var record = _scripts + 2 + (index * ScriptRecordLength);
            var tag = _reader.U32(record);
            var script = _scripts + _reader.U16(record + RecordOffsetField);
            var defaultOffset = _reader.U16(script);
            // Scripts without a default language system, marked by offset 0, are ignored.
            if (defaultOffset == 0)
            {
                continue;
            }

            if (tag == LatinScript)
            {
                latin = script + defaultOffset;
            }
            else if (tag == DefaultScript || defaultSystem < 0)
            {
                defaultSystem = script + defaultOffset;
            }
        }

        return latin >= 0 ? latin : defaultSystem;
    }

    private SortedSet<int> ReadLookupIndexes(int languageSystem, ReadOnlySpan<uint> featureTags)
    {
        var indexes = new SortedSet<int>();
        var featureCount = _reader.U16(_features);
        var indexCount = _reader.U16(languageSystem + FeatureIndexCountField);
        for (var slot = 0; slot < indexCount; slot++)
        {
            var feature = _reader.U16(languageSystem + FeatureIndexesField + (slot * 2));
            // Feature indexes beyond the feature list are skipped.
            if (feature >= featureCount)
            {
                continue;
            }

            var record = _features + 2 + (feature * FeatureRecordLength);
            if (!featureTags.Contains(_reader.U32(record)))
            {
                continue;
            }

            var feat = _features + _reader.U16(record + RecordOffsetField);
            var count = _reader.U16(feat + LookupIndexCountField);
            for (var item = 0; item < count; item++)
            {
                // SortedSet drops duplicates when several matching features share a lookup.
                indexes.Add(_reader.U16(feat + LookupIndexesField + (item * 2)));
            }
        }

        return indexes;
    }
}
