using System.Collections.Concurrent;using System.Text;

namespace PdfPecker.Rendering.Html
{
internal sealed class FlowStyles
{
/// <summary>A fill covering at least this share of the page is a page background and is not kept; smaller ones are cell, block, component and button fills.</summary>
const double PageFill=0.5;
/// <summary>Reach of a border rule past the inner edges on either side of a boundary between columns or rows.</summary>
const double BorderReach=3;

readonly List<PageFill> _fills;
readonly PageRule[] _horizontal,_vertical;
readonly double _width,_height;
readonly string _prefix;/// <summary>Most frequent text style on the page.</summary>
public readonly TextStyle Base;
public readonly double Left,Right;
/// <summary>Declarations to class name</summary>
readonly Dictionary<string,string> _classes=new(StringComparer.Ordinal);readonly StringBuilder _css=new();
public FlowStyles(int page,double width,double height,List<PageFill> fills,List<PageRule> rules,List<FlowBlock> blocks)
{_prefix="p"+page.ToString(System.Globalization.CultureInfo.InvariantCulture)+'-';_width=width;_height=height;
// Fills covering at least half the page are dropped here, so Background never returns a page
// background; a null list gives no fills.
_fills=fills?.FindAll(f=>(f.X1-f.X0)*(f.Y1-f.Y0)<PageFill*width*height)??[];
// Edge rules are left out, and both arrays are sorted by position so First can binary-search them.
_horizontal=(rules??[]).Where(r=>r.Horizontal&&!r.Edge).OrderBy(r=>r.Position).ToArray();
_vertical=(rules??[]).Where(r=>!r.Horizontal&&!r.Edge).OrderBy(r=>r.Position).ToArray();
var words=new List<FlowWord>();var left=double.MaxValue;var right=double.MinValue;
foreach(var line in AllLines(blocks)){words.AddRange(line.Words);left=Math.Min(left,line.X0);right=Math.Max(right,line.X1);}
foreach(var image in blocks.OfType<ImageBlock>()){left=Math.Min(left,image.X0);right=Math.Max(right,image.X1);}
(Left,Right)=left<right?(left,right):(0,width);Base=Usual(words)??new TextStyle("",12,0);}
/// <summary>Class name for these declarations.</summary>
public string Class(string declarations)
{if(!_classes.TryGetValue(declarations,out var name))
{_classes[declarations]=name=_prefix+(_classes.Count+1).ToString(System.Globalization.CultureInfo.InvariantCulture);
_css.Append('.').Append(name).Append('{').Append(declarations).Append("}\n");}
return name;}
public void WriteStyleElement(StringBuilder sb)
{if(_css.Length==0)return;
sb.Append("<style>\n").Append(_css).Append("</style>\n");}
/// <summary>Declarations for the section container: its width and the base text style.</summary>
public string Section()
{var b=new StringBuilder();
// Two points of slack over the text extent, never wider than the page; for example text from 72 to
// 540 on a 612 page gives 470pt.
b.Append("max-width:").Append(Pt(Math.Min(_width,Right-Left+2))).Append(';');
Text(b,Base,null);
return b.ToString();}
/// <summary>Most frequent style, by the characters using it; null when there are none.</summary>
public static TextStyle? Usual(List<FlowWord> words)
{var count=new Dictionary<TextStyle,int>();
// Styles are weighted by character count, so one long run outweighs many short ones.
foreach(var word in words){var style=TextStyle.Of(word);count[style]=count.GetValueOrDefault(style)+word.Text.Length;}
if(count.Count==0)return null;
TextStyle? usual=null;var most=0;
// Words are walked again in order so a tie goes to the style met first, which a dictionary walk
// would not ensure.
foreach(var word in words)
{var style=TextStyle.Of(word);
if(count[style]>most){usual=style;most=count[style];}}
return usual;}
/// <summary>Font properties of style that differ from around.</summary>
public static void Text(StringBuilder d,TextStyle style,TextStyle? around)
{if(around is null||style.Family!=around.Value.Family)
if(style.Family.Length>0)d.Append("font-family:").Append(style.Family).Append(';');
if(around is null||style.Size!=around.Value.Size)
d.Append("font-size:").Append(Pt(style.Size)).Append(';');
if(around is null||style.Color!=around.Value.Color)
d.Append("color:").Append(Hex(style.Color)).Append(';');}
/// <summary>Topmost fill under the element's centre that covers at least 60% of it each way; a white fill counts only over an earlier fill.</summary>
public PageFill? Background(double x0,double y0,double x1,double y1)
{var cx=(x0+x1)/2; var cy=(y0+y1)/2;
// Fills are walked from last to first, so the later, topmost fill wins.
for(var i=_fills.Count-1;i>=0;i--)
{var f=_fills[i];
if(cx<f.X0||cx>f.X1||cy<f.Y0||cy>f.Y1)continue;
var overlap=Math.Min(x1,f.X1)-Math.Max(x0,f.X0);
var vertical=Math.Min(y1,f.Y1)-Math.Max(y0,f.Y0);
// The element must lie at least 60% inside the fill each way, so a small fill under a wide
// element's centre is not taken as its background.
if(overlap<0.6*(x1-x0)||vertical<0.6*(y1-y0))continue;
// Only the low 24 bits hold the colour; alpha or flag bits above them are ignored.
if((f.Color&0xFFFFFF)==0xFFFFFF)
{var under=false;// an earlier fill beneath the centre, which the white fill stands out against
for(var j=i-1;j>=0&&!under;j--)under=cx>=_fills[j].X0&&cx<=_fills[j].X1&&cy>=_fills[j].Y0&&cy<=_fills[j].Y1;
if(!under)return null;}
return f;}
return null;}
/// <summary>Rule nearest the boundary within its range that covers at least 60% of the span; dashed when it comes in four or more pieces.</summary>
public PageRule? Border(bool horizontal,(double,double,double) at,double from,double to)
{var rules=horizontal?_horizontal:_vertical;
PageRule? best=null;
var last=double.NaN;
// Only rules with positions inside the boundary's range are tried, starting from the first at or
// past its low end.
for(var i=First(rules,at.Item2);i<rules.Length&&rules[i].Position<=at.Item3;i++)
{var rule=rules[i];
// rules at the position just measured were covered together
if(Math.Abs(rule.Position-last)<=0.5)continue;
last=rule.Position;
// A rule no nearer the boundary than the current best is skipped before its coverage is measured.
if(best is not null&&Math.Abs(rule.Position-at.Item1)>=Math.Abs(best.Value.Position-at.Item1))continue;
if(Covered(rules,rule.Position,from,to,out var pieces)<0.6*(to-from))continue;
best=pieces<4?rule:rule with{Dashed=true};}
return best;}
static int First(PageRule[] rules,double position)
{int lo=0,hi=rules.Length;
// Lower bound: the index of the first rule at or after position, or Length when there is none.
while(lo<hi){var mid=(lo+hi)/2;if(rules[mid].Position<position)lo=mid+1;else hi=mid;}
return lo;}
static double Covered(PageRule[] rules,double position,double from,double to,out int pieces)
{var segments=new List<(double,double)>();
// Rules within half a point of position count as one line; at most 500 segments are gathered so a
// rule heavy page stays bounded.
for(var i=First(rules,position-0.5);i<rules.Length&&rules[i].Position<=position+0.5&&segments.Count<500;i++)
if(rules[i].End>from&&rules[i].Start<to)segments.Add((Math.Max(from,rules[i].Start),Math.Min(to,rules[i].End)));
segments.Sort((a,b)=>a.Item1.CompareTo(b.Item1));
double covered=0,reach=double.MinValue;pieces=0;
foreach(var(start,end) in segments)
{if(start>reach+0.5)pieces++;
if(end>reach){covered+=end-Math.Max(start,reach);reach=end;}}
return covered;}
/// <summary>Column and row boundaries, each with the range in which a rule may lie.</summary>
public static TableGrid Grid(TableBlock table)
{var columns=table.Columns;var rows=table.Rows;
var left=Filled(columns,double.MaxValue);var right=Filled(columns,double.MinValue);
var top=Filled(rows,double.MaxValue);var bottom=Filled(rows,double.MinValue);
var width=0.0;foreach(var cell in table.Cells)
{if(cell.Lines.Count==0)continue;
int column=cell.Column,row=cell.Row;
// Spans are clipped to the grid, so a span past the last column or row ends at the last one.
var last=Math.Min(columns-1,column+cell.ColumnSpan-1);
var row2=Math.Min(rows-1,row+cell.RowSpan-1);
left[column]=Math.Min(left[column],Math.Min(cell.X0,cell.Lines.Min(l=>l.X0)));
right[last]=Math.Max(right[last],Math.Max(cell.X1,cell.Lines.Max(l=>l.X1)));
top[row]=Math.Min(top[row],cell.Lines.Min(l=>l.Top));
bottom[row2]=Math.Max(bottom[row2],cell.Lines.Max(l=>l.Bottom));
width=Math.Max(width,cell.Lines.Max(l=>l.Size));}
// The largest text size sets how far outer rules may lie from the text; 10 is used when no cell
// has text.
if(width<=0)width=10;
// A blank column or row takes the neighbouring boundary.
FillGaps(left,right);FillGaps(top,bottom);
var x=new (double,double,double)[columns+1];var y=new (double,double,double)[rows+1];
// The left edge may sit up to one text size to the left of the text but only half a point inside
// it.
x[0]=(left[0],left[0]-width,left[0]+0.5);
x[columns]=(right[columns-1],right[columns-1]-0.5,right[columns-1]+width);
for(var i=1;i<columns;i++)x[i]=RuleExtends(right[i-1],left[i]);
// Top and bottom boundaries sit a quarter size outside the text and may lie up to 1.2 sizes away;
// with size 12 a top at 100 gives (97, 85.6, 100.5).
y[0]=(top[0]-width/4,top[0]-1.2*width,top[0]+0.5);
y[rows]=(bottom[rows-1]+width/4,bottom[rows-1]-0.5,bottom[rows-1]+1.2*width);
for(var i=1;i<rows;i++)y[i]=RuleExtends(bottom[i-1],top[i]);
return new TableGrid(x,y);
static double[] Filled(int count,double value)
{var v=new double[count];Array.Fill(v,value);return v;}
static void FillGaps(double[] start,double[] end)
{for(var i=0;i<start.Length;i++)
{if(start[i]==double.MaxValue)start[i]=i>0?end[i-1]:end[i]!=double.MinValue?end[i]:0;
if(end[i]==double.MinValue)end[i]=i+1<start.Length&&start[i+1]!=double.MaxValue?start[i+1]:start[i];
// An end left before its start is raised so no column or row has negative extent.
if(end[i]<start[i])end[i]=start[i];}}}
/// <summary>A boundary midway between inner edges <paramref name="end"/> and <paramref name="start"/>; overlapping edges widen its range by <see cref="BorderReach"/> beyond each.</summary>
internal static (double,double,double) RuleExtends(double end,double start)
=>end>start?((end+start)/2,start-BorderReach,end+BorderReach):((end+start)/2,end-0.5,start+0.5);
/// <summary>Insert the image into the group part or table cell whose text starts just below it around its centre; otherwise among the blocks by its top edge.</summary>
public static void Place(List<FlowBlock> blocks,ImageBlock image)
{var centre=(image.X0+image.X1)/2;var height=image.Y1-image.Y0;
// The text top must fall between the image's middle height and 40 points below its bottom.
bool Below(double top)=>top>=image.Y1-0.5*height&&top<=image.Y1+40;
foreach(var block in blocks)
{switch(block)
{case GroupBlock group:
foreach(var part in group.Parts)
{var lines=AllLines(part).ToList();if(lines.Count==0)continue;
if(centre<lines.Min(l=>l.X0)-4||centre>lines.Max(l=>l.X1)+4||!Below(lines.Min(l=>l.Top)))continue;
// The image top is set just above the text so that it sorts before that text inside the part.
image.Top=lines.Min(l=>l.Top)-0.01;image.Nested=true;
int i=0;while(i<part.Count&&part[i].Top<=image.Top)i++;
part.Insert(i,image);return;}
break;
case TableBlock table when table.Cells.Count>0:
var grid=Grid(table);
for(int column=0;column<table.Columns;column++)
{if(centre<grid.X[column].Item1||centre>grid.X[column+1].Item1)continue;
// Cells are tried from the top row down, so the image goes into the highest matching cell in the
// column.
foreach(var cell in table.Cells.Where(t=>t.Column<=column&&column<t.Column+t.ColumnSpan&&t.Lines.Count>0).OrderBy(t=>t.Row))
if(Below(cell.Lines.Min(l=>l.Top)))
{image.Nested=true;(cell.Images??=[]).Add(image);return;}}
break;}}
// Blocks are taken to be ordered by top; a one-point slack puts the image after blocks starting
// level with it.
int slot=0;while(slot<blocks.Count&&blocks[slot].Top<=image.Y0+1)slot++;
blocks.Insert(slot,image);}
public static string BorderValue(PageRule rule)
=>Pt(Math.Max(0.5,Math.Min(rule.Width>0?rule.Width:1,6)))+(rule.Dashed?" dashed ":" solid ")+Hex(rule.Color);
public static IEnumerable<FlowLine> AllLines(IEnumerable<FlowBlock> blocks)
{foreach(var block in blocks)switch(block)
{case TextBlock text:foreach(var line in text.Lines)yield return line;break;
case TableBlock table:foreach(var cell in table.Cells)foreach(var line in cell.Lines)yield return line;break;
case GroupBlock group:foreach(var part in group.Parts)foreach(var line in AllLines(part))yield return line;break;}}
public static string Hex(uint color)
=>'#'+(color&0xFF).ToString("x2",System.Globalization.CultureInfo.InvariantCulture)
+((color>>8)&0xFF).ToString("x2",System.Globalization.CultureInfo.InvariantCulture)
+((color>>16)&0xFF).ToString("x2",System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Values are rounded to the nearest half point so that close sizes share one class.
/// </summary>
public static string Pt(double points)=>HtmlPageWriter.Number(Math.Round(points*2)/2)+"pt";
/// <summary>
/// Weighted luma above 230 of 255 counts as light.
/// </summary>
public static bool Light(uint color)=>0.299*(color&0xFF)+0.587*((color>>8)&0xFF)+0.114*((color>>16)&0xFF)>230;
static readonly ConcurrentDictionary<string,string>Families=new(StringComparer.Ordinal);
static readonly string[]Suffixes={"PSMT","MT","PS","Std","LT"};
/// <summary>CSS font-family value for a PDF font name, cached.</summary>
public static string Family(string fontName)
{if(Families.TryGetValue(fontName,out var cached))return cached;
var family=FamilyOf(fontName);
// The cache stops growing at about 1000 names; names past that are worked out again on each call.
if(Families.Count<1000)Families.TryAdd(fontName,family);
return family;}
static string FamilyOf(string fontName)
{var name=fontName;var plus=name.IndexOf('+',StringComparison.Ordinal);if(plus>=0)name=name[(plus+1)..];
// Font names spell styles as '-Bold' or ',Italic'; the suffix names the face, not the family.
var at=0;while(at<name.Length&&name[at]!=','&&name[at]!='-')at++;
if(at>0)name=name[..at];
foreach(var suffix in Suffixes)
if(name.Length>suffix.Length+2&&name.EndsWith(suffix,StringComparison.Ordinal)){name=name[..^suffix.Length];break;}
var words=new System.Text.StringBuilder();
for(var i=0;i<name.Length;i++)
{var c=name[i];
// Letters and digits are kept, a lower-to-upper change starts a new word, anything else separates words.
if(char.IsAsciiLetterOrDigit(c))
{if(i>0&&char.IsAsciiLetterUpper(c)&&char.IsAsciiLetterLower(name[i-1])&&words.Length>0&&words[^1]!=' ')words.Append(' ');
words.Append(c);}
else if(words.Length>0&&words[^1]!=' ')words.Append(' ');}
var spaced=words.ToString().Trim();
var lower=spaced.ToLowerInvariant();
var generic=lower.Contains("mono",StringComparison.Ordinal)||lower.Contains("courier",StringComparison.Ordinal)||lower.Contains("consol",StringComparison.Ordinal)||lower.Contains("code",StringComparison.Ordinal)?"monospace"
:lower.Contains("sans",StringComparison.Ordinal)?"sans-serif"
:lower.Contains("serif",StringComparison.Ordinal)||lower.Contains("times",StringComparison.Ordinal)||lower.Contains("georgia",StringComparison.Ordinal)||lower.Contains("garamond",StringComparison.Ordinal)||lower.Contains("cambria",StringComparison.Ordinal)||lower.Contains("roman",StringComparison.Ordinal)||lower.Contains("minion",StringComparison.Ordinal)||lower.Contains("book",StringComparison.Ordinal)?"serif"
:"sans-serif";
// Names that are too short, have no lower-case letters or start with "Pdf Pecker" fall back to the
// generic family alone.
if(spaced.Length<3||!spaced.Any(char.IsAsciiLetterLower)||spaced.StartsWith("Pdf Pecker",StringComparison.Ordinal))return generic;
// Names with spaces are quoted, as CSS needs.
var family=spaced.Contains(' ',StringComparison.Ordinal)?'"'+spaced+'"':spaced;
// Metric-compatible substitutes under families PDF content assumes.
return lower switch
{"helvetica"or"arial"=>"Arial,Helvetica,sans-serif",
"times"or"times new roman"=>"\"Times New Roman\",Times,serif",
"courier"or"courier new"=>"\"Courier New\",Courier,monospace",
_=>family+','+generic};
}
}
}
