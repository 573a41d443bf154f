#!/usr/bin/python3
"""Builds resources/StandardFonts.bin, the pack StandardFontPack reads.

Sources (Debian): fonts-liberation2 (Sans, Serif, Mono: metric-compatible with Helvetica/Arial,
Times and Courier), fonts-urw-base35 (StandardSymbolsPS and D050000L for Symbol and Dingbats),
and python3-fonttools for reading them and for the glyph list.

    apt-get install -y python3-fonttools fonts-liberation2 fonts-urw-base35
    /usr/bin/python3 001_PdfPecker/resources/make_standard_fonts.py 001_PdfPecker/resources/StandardFonts.bin

Format, deflated as a whole (raw deflate): "PPF1"; varint name count, then per name a
length-prefixed Latin-1 glyph name and a varint code point; varint face count, then per face:
name, varint units per em, zigzag ascent and descent, varint glyph count, varint cmap count and
per entry the code point gap and the glyph id, then per glyph: varint advance, varint contour
count, and per contour a varint point count m, (m+7)/8 on-curve flag bytes (lowest bit first)
and zigzag x, y deltas from the previous point (running on across contours and glyphs of one
outline). Outlines are quadratic; the CFF faces go through cu2qu.
"""
import sys
import zlib

from fontTools import agl
from fontTools.pens.cu2quPen import Cu2QuPen
from fontTools.pens.ttGlyphPen import TTGlyphPen
from fontTools.ttLib import TTFont

LIBERATION = "/usr/share/fonts/truetype/liberation2/"
URW = "/usr/share/fonts/opentype/urw-base35/"

TEXT_FACES = [
    (family + style, LIBERATION + "Liberation" + source + "-" + (style[1:] if style else "Regular") + ".ttf")
    for family, source in (("Sans", "Sans"), ("Serif", "Serif"), ("Mono", "Mono"))
    for style in ("", "-Bold", "-Italic", "-BoldItalic")
]

# The text faces keep the characters of these ranges (Latin, Greek, Cyrillic, punctuation,
# symbols), which covers every standard encoding.
RANGES = [(0x20, 0x52F), (0x1E00, 0x1EFF), (0x2000, 0x22FF), (0x2300, 0x23FF), (0x2500, 0x25FF),
          (0x2600, 0x26FF), (0xFB00, 0xFB06), (0xFFFD, 0xFFFD)]

# Symbol glyphs Unicode has no character for, at their places in the Adobe private use area.
SYMBOL_PRIVATE = {
    "radicalex": 0xF8E5, "arrowvertex": 0xF8E6, "arrowhorizex": 0xF8E7, "registersans": 0xF8E8,
    "copyrightsans": 0xF8E9, "trademarksans": 0xF8EA, "parenlefttp": 0xF8EB, "parenleftex": 0xF8EC,
    "parenleftbt": 0xF8ED, "bracketlefttp": 0xF8EE, "bracketleftex": 0xF8EF, "bracketleftbt": 0xF8F0,
    "bracelefttp": 0xF8F1, "braceleftmid": 0xF8F2, "braceleftbt": 0xF8F3, "braceex": 0xF8F4,
    "integralex": 0xF8F5, "parenrighttp": 0xF8F6, "parenrightex": 0xF8F7, "parenrightbt": 0xF8F8,
    "bracketrighttp": 0xF8F9, "bracketrightex": 0xF8FA, "bracketrightbt": 0xF8FB,
    "bracerighttp": 0xF8FC, "bracerightmid": 0xF8FD, "bracerightbt": 0xF8FE, "apple": 0xF8FF,
    "copyrightserif": 0xF6D9, "registerserif": 0xF6DA, "trademarkserif": 0xF6DB,
}


def varint(out, v):
    assert v >= 0
    while True:
        b = v & 0x7F
        v >>= 7
        if v:
            out.append(b | 0x80)
        else:
            out.append(b)
            return


def zigzag(out, v):
    varint(out, (v << 1) if v >= 0 else ((-v) << 1) - 1)


def string(out, s):
    b = s.encode("latin-1")
    assert len(b) < 256
    out.append(len(b))
    out.extend(b)


def glyph_name_unicode(name):
    if name in SYMBOL_PRIVATE:
        return SYMBOL_PRIVATE[name]
    u = agl.LEGACY_AGL2UV.get(name)
    if isinstance(u, int):
        return u
    if isinstance(u, (list, tuple)) and len(u) == 1:
        return u[0]
    return None


def dingbat_unicode(name):
    if name == "space":
        return 0x20
    u = agl._zapfDingbatsToUnicode(name)
    return ord(u) if u else None


def quadratic_contours(font, name):
    """The glyph as quadratic contours: lists of (x, y, on_curve)."""
    if "glyf" in font:
        glyf = font["glyf"]
        coords, ends, flags = glyf[name].getCoordinates(glyf)
    else:
        pen = TTGlyphPen(None)
        font.getGlyphSet()[name].draw(Cu2QuPen(pen, max_err=1.0, reverse_direction=True))
        glyph = pen.glyph()
        coords, ends, flags = glyph.coordinates, glyph.endPtsOfContours, glyph.flags
    contours, start = [], 0
    for end in ends:
        contours.append([(round(coords[i][0]), round(coords[i][1]), flags[i] & 1) for i in range(start, end + 1)])
        start = end + 1
    return contours


def face(out, name, font, cmap):
    """cmap: code point -> glyph name. Glyph 0 is .notdef."""
    order = [font.getGlyphOrder()[0]]
    index = {order[0]: 0}
    entries = []
    for u in sorted(cmap):
        g = cmap[u]
        if g not in index:
            index[g] = len(order)
            order.append(g)
        entries.append((u, index[g]))
    hhea = font["hhea"]
    string(out, name)
    varint(out, font["head"].unitsPerEm)
    zigzag(out, hhea.ascent)
    zigzag(out, hhea.descent)
    varint(out, len(order))
    varint(out, len(entries))
    last = 0
    for u, gid in entries:
        varint(out, u - last)
        varint(out, gid)
        last = u
    hmtx = font["hmtx"]
    for g in order:
        varint(out, hmtx[g][0])
        contours = quadratic_contours(font, g)
        varint(out, len(contours))
        x = y = 0
        for contour in contours:
            varint(out, len(contour))
            flags = bytearray((len(contour) + 7) // 8)
            for i, (_, _, on) in enumerate(contour):
                if on:
                    flags[i >> 3] |= 1 << (i & 7)
            out.extend(flags)
            for px, py, _ in contour:
                zigzag(out, px - x)
                zigzag(out, py - y)
                x, y = px, py


def main(target):
    out = bytearray(b"PPF1")
    names = {}
    for n, u in agl.LEGACY_AGL2UV.items():
        if glyph_name_unicode(n) is not None:
            names[n] = glyph_name_unicode(n)
    names.update(SYMBOL_PRIVATE)
    varint(out, len(names))
    for n in sorted(names):
        string(out, n)
        varint(out, names[n])

    faces = []
    for name, path in TEXT_FACES:
        font = TTFont(path)
        cmap = {u: g for u, g in font.getBestCmap().items() if any(a <= u <= b for a, b in RANGES)}
        faces.append((name, font, cmap))
    symbol = TTFont(URW + "StandardSymbolsPS.otf")
    faces.append(("Symbol", symbol, {glyph_name_unicode(g): g for g in symbol.getGlyphOrder()[1:]
                                     if glyph_name_unicode(g) is not None}))
    dingbats = TTFont(URW + "D050000L.otf")
    faces.append(("Dingbats", dingbats, {dingbat_unicode(g): g for g in dingbats.getGlyphOrder()[1:]
                                         if dingbat_unicode(g) is not None}))
    varint(out, len(faces))
    for name, font, cmap in faces:
        face(out, name, font, cmap)

    packer = zlib.compressobj(9, zlib.DEFLATED, -15)
    with open(target, "wb") as f:
        f.write(packer.compress(bytes(out)) + packer.flush())


if __name__ == "__main__":
    main(sys.argv[1])
