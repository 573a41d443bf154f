#!/bin/sh
# Makes the bundled fonts and hyphenation patterns under resources/ from Debian packages:
#   apt-get install -y brotli fonts-liberation2 fonts-dejavu-core python3-fonttools \
#     hyphen-en-us hyphen-da hyphen-de hyphen-es hyphen-fr hyphen-it hyphen-pt-pt hyphen-nl \
#     hyphen-pl hyphen-no hyphen-sv
# Run from 001_PdfPecker: sh resources/make-resources.sh
set -eu
cd "$(dirname "$0")"

# Fonts: PdfPecker.Fonts.Bundled.<Name>.ttf.br
mkdir -p Fonts
for family in Sans Serif Mono; do
  for style in Regular Bold Italic BoldItalic; do
    brotli -q 11 -f -o "Fonts/Liberation$family-$style.ttf.br" \
      "/usr/share/fonts/truetype/liberation2/Liberation$family-$style.ttf"
  done
done

# Symbols: PdfPecker.Fonts.Bundled.PdfPeckerSymbols.ttf.br, DejaVu Sans cut to the spans of
# BundledFonts.SymbolRanges.
/usr/bin/python3 -m fontTools.subset /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf \
  --unicodes=2010-2027,2030-205E,2070-20CF,2100-23FF,2460-27BF,27F0-27FF,2900-297F,2B00-2BFF \
  --no-hinting --output-file=Fonts/PdfPeckerSymbols.ttf
brotli -q 11 -f -o Fonts/PdfPeckerSymbols.ttf.br Fonts/PdfPeckerSymbols.ttf
rm Fonts/PdfPeckerSymbols.ttf

# Hyphenation: PdfPecker.Text.Hyphenation.<key>.hyph.br, the first line "left right", then one
# pattern a line. Taken from the libhyphen files: the last level only (after NEXTLEVEL), no
# directives, comments or non-standard (/) patterns, recoded to UTF-8.
mkdir -p Hyphenation
hyph() { # key file
  file="/usr/share/hyphen/$2"
  enc=$(head -n 1 "$file" | tr -d '\r ')
  iconv -f "$enc" -t UTF-8 "$file" | tr -d '\r' | awk '
    NR == 1 { next }
    /^LEFTHYPHENMIN/ { left = $2; next }
    /^RIGHTHYPHENMIN/ { right = $2; next }
    /^NEXTLEVEL/ { n = 0; next }
    /^[A-Z]+HYPHENMIN|^NOHYPHEN|^[#%]/ { next }
    { sub(/[ \t]+$/, ""); sub(/^[ \t]+/, "") }
    $0 == "" || index($0, "/") > 0 { next }
    { p[++n] = $0 }
    END {
      print (left ? left : 2) " " (right ? right : 2)
      for (i = 1; i <= n; i++) print p[i]
    }' > "Hyphenation/$1.hyph"
  brotli -q 11 -f -o "Hyphenation/$1.hyph.br" "Hyphenation/$1.hyph"
  rm "Hyphenation/$1.hyph"
}
hyph en-us hyph_en_US.dic
hyph da hyph_da_DK.dic
hyph de hyph_de_DE.dic
hyph es hyph_es_ES.dic
hyph fr hyph_fr.dic
hyph it hyph_it_IT.dic
hyph pt hyph_pt_PT.dic
hyph nl hyph_nl_NL.dic
hyph pl hyph_pl_PL.dic
hyph no hyph_nb_NO.dic

# Swedish as TeX patterns: PdfPecker.Text.Hyphenation.sv.tex.br
hyph sv hyph_sv_SE.dic
brotli -d -c Hyphenation/sv.hyph.br | tail -n +2 \
  | { echo '% Swedish hyphenation patterns'; echo '\patterns{'; cat; echo '}'; } > Hyphenation/sv.tex
brotli -q 11 -f -o Hyphenation/sv.tex.br Hyphenation/sv.tex
rm Hyphenation/sv.tex Hyphenation/sv.hyph.br
