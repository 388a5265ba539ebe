/*
 * Provides file I/O, the player database and a small YAML reader. AtomicFile reads and writes
 * UTF-8 text of at most 1 MiB. PlayerDatabase keeps records keyed per account and character and
 * rewrites the whole file on each change. StrictYaml parses the YAML subset used by both the
 * database and the rule file. Commit works only after a successful Load, and it stops writing if
 * the file on disk no longer matches the text last read or written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HideName.Domain; namespace HideName.Persistence;
public interface IAtomicFile{string Read(string path);void Write(string path,string text);}
public sealed class AtomicFile:IAtomicFile
{
 /// <summary>
 /// The length check rejects large files early, and the running total in the loop also catches a
 /// file that grows during the read. Leading U+FEFF characters are trimmed.
 /// </summary>
 public string Read(string path){using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read); if(stream.Length>1048576)throw new FormatException("File exceeds the size limit."); using MemoryStream memory=new(); byte[] buffer=new byte[4096]; int read;while((read=stream.Read(buffer,0,buffer.Length))>0){if(memory.Length+read>1048576)throw new FormatException("File exceeds the size limit.");memory.Write(buffer,0,read);} return TextPolicy.Utf8.GetString(memory.ToArray()).TrimStart('\uFEFF');}
 public void Write(string path,string text)
 {
  // Text is written to a uniquely named temp file beside the target and flushed to disk. It is
  // then swapped in with File.Replace, or moved into place when no target exists. The finally
  // block deletes the temp file if the swap never happened.
  byte[] data=TextPolicy.Utf8.GetBytes(text); if(data.Length>1048576)throw new IOException("File exceeds the size limit."); Directory.CreateDirectory(Path.GetDirectoryName(path)!); string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{using(FileStream stream=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(data,0,data.Length);stream.Flush(true);} if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}
 }}
internal static class LegacyData
{
 /// <summary>
 /// The old database is validated through a read-only snapshot of the text just read, so the bytes
 /// that get checked are the same bytes that get copied. Returns false when the target already
 /// exists or the source is missing.
 /// </summary>
 public static bool CopyDatabase(string oldPath,string newPath,IAtomicFile file){if(File.Exists(newPath)||!File.Exists(oldPath))return false;string text=file.Read(oldPath);PlayerDatabase old=new(oldPath,new SnapshotFile(text));old.Load(true);file.Write(newPath,text);return true;}
 public static bool CopyConfiguration(string oldPath,string newPath,IAtomicFile file){if(File.Exists(newPath)||!File.Exists(oldPath))return false;string text=file.Read(oldPath);Configuration.RuleConfiguration.Parse(text);file.Write(newPath,text);return true;}
 sealed class SnapshotFile:IAtomicFile{readonly string text;public SnapshotFile(string text){this.text=text;}public string Read(string path)=>text;public void Write(string path,string value)=>throw new InvalidOperationException("Migration snapshot is read-only.");}
}
public sealed class PlayerDatabase
{
 /// <summary>
 /// records is only ever replaced as a whole, never edited. diskText holds the exact text last
 /// loaded or written, and Commit compares the disk against it.
 /// </summary>
 readonly object gate=new(); readonly IAtomicFile file;readonly string path; Dictionary<string,PlayerRecord> records=new(StringComparer.Ordinal);string diskText; public long Revision{get;private set;} public bool Writable{get;private set;}
 public PlayerDatabase(string path,IAtomicFile file){this.path=path;this.file=file;}
 public void Load(bool exists)
 {
  // Writable stays false if any step throws, which leaves the database refusing commits. When
  // exists is false, the current records are written with revision 0 to create the file.
  lock(gate){Writable=false;if(!exists){diskText=Serialize(records,0);file.Write(path,diskText);Writable=true; return;}string text=file.Read(path);Dictionary<string,object> root=StrictYaml.Map(StrictYaml.Parse(text));StrictYaml.Keys(root,"schemaVersion","revision","players");
  if(StrictYaml.Number(root,"schemaVersion")!=1)throw new FormatException("Unsupported database schema.");
  long revision=StrictYaml.Number(root,"revision"); if(revision<0)throw new FormatException("Invalid revision."); Dictionary<string,PlayerRecord> loaded=new(StringComparer.Ordinal);
  // Records are collected into a separate dictionary, so a bad entry leaves the loaded state
  // untouched. A 4097th record or a repeated Key throws.
  if(!root.TryGetValue("players",out object list))throw new FormatException("Missing players list."); foreach(object item in StrictYaml.List(list)){Dictionary<string,object> map=StrictYaml.Map(item);StrictYaml.Keys(map,"steamId","characterId","originalName","displayName","color");PlayerRecord record=new(){Account=StrictYaml.String(map,"steamId"),Character=StrictYaml.Number(map,"characterId"),Original=TextPolicy.Name(StrictYaml.String(map,"originalName")),Display=TextPolicy.Name(StrictYaml.String(map,"displayName")),Color=map.ContainsKey("color")?TextPolicy.Color(StrictYaml.String(map,"color")):null};ValidateIdentity(record);if(loaded.Count>=4096||loaded.ContainsKey(record.Key))throw new FormatException("Too many or duplicate records.");loaded.Add(record.Key,record);} records=loaded;Revision=revision;diskText=text;Writable=true;}}
 /// <summary>
 /// The account must be exactly 17 ASCII digits and the character id nonzero. A null account is
 /// checked as an empty string and fails.
 /// </summary>
 static readonly Regex Steam=new("^[0-9]{17}$"); public static void ValidateIdentity(PlayerRecord record){if(!Steam.IsMatch(record.Account??"")||record.Character==0)throw new FormatException("Invalid Steam or character identity.");}
 public PlayerRecord Get(string key){lock(gate) return records.TryGetValue(key,out PlayerRecord r)?r.Copy():null;}
 public void Commit(PlayerRecord record){ lock(gate){
  if(!Writable)throw new IOException("Database unavailable; preserve and repair the file while the server is stopped.");
  ValidateIdentity(record);TextPolicy.Name(record.Original);TextPolicy.Name(record.Display);TextPolicy.Color(record.Color);
  // A commit that changes none of the three fields returns before touching the disk, so repeating
  // an identical rename does not raise the revision.
  if(records.TryGetValue(record.Key,out PlayerRecord old)&&old.Original==record.Original&&old.Display==record.Display&&old.Color==record.Color)return;
  // A mismatch means something else edited the file. Writable is cleared, so every later Commit
  // fails until Load succeeds again.
  if(file.Read(path)!=diskText){Writable=false;throw new IOException("Database changed during runtime; validate the file and restart.");}
  ValidateIdentity(record);TextPolicy.Name(record.Original);TextPolicy.Name(record.Display);TextPolicy.Color(record.Color);
  // The new map is built separately, and the fields change only after the file write succeeds. For
  // example, revision 41 plus a new key writes revision 42, while a 4097th record throws before
  // any write.
  Dictionary<string,PlayerRecord> next=new(records,StringComparer.Ordinal);next[record.Key]=record.Copy();
  if(next.Count>4096||Revision==long.MaxValue)throw new IOException("Database limit reached."); long candidateRevision=Revision+1; string candidateText=Serialize(next,candidateRevision);
  file.Write(path,candidateText);records=next;Revision=candidateRevision;diskText=candidateText;
 }}
 /// <summary>
 /// Ordinal key order makes the same records always produce the same text. An empty set writes
 /// "players: []". characterId is written quoted and reads back as a string that Number parses.
 /// </summary>
 static string Serialize(Dictionary<string,PlayerRecord> data,long revision){StringBuilder b=new("schemaVersion: 1\nrevision: "+revision.ToString(CultureInfo.InvariantCulture)+"\nplayers:");if(data.Count==0)return b.Append(" []\n").ToString();b.Append('\n');foreach(PlayerRecord player in data.Values.OrderBy(p=>p.Key,StringComparer.Ordinal)){b.Append("  - steamId: ").Append(StrictYaml.Quote(player.Account)).Append("\n    characterId: ").Append(StrictYaml.Quote(player.Character.ToString(CultureInfo.InvariantCulture))).Append("\n    originalName: ").Append(StrictYaml.Quote(player.Original)).Append("\n    displayName: ").Append(StrictYaml.Quote(player.Display)).Append('\n');if(player.Color!=null)b.Append("    color: ").Append(StrictYaml.Quote(player.Color)).Append('\n');}return b.ToString();}
}
public static class StrictYaml
{
 public static object Parse(string text)
 {
  // Only spaces may indent, in steps of two up to 12, and at most 20000 lines are kept. A lone
  // carriage return is rejected. Blank and comment lines are dropped before nesting is worked out,
  // and the root node must consume every remaining line.
  if(TextPolicy.Utf8.GetByteCount(text)>1048576)throw new FormatException("YAML exceeds 1 MiB."); List<Line> lines=new(); foreach(string raw in text.Replace("\r\n","\n").Split('\n')){string rawWithoutTrailingSpace=raw.TrimEnd(' '); if(string.IsNullOrWhiteSpace(rawWithoutTrailingSpace)||rawWithoutTrailingSpace.TrimStart().StartsWith("#"))continue;if(rawWithoutTrailingSpace.IndexOf('\t')>=0||rawWithoutTrailingSpace.IndexOf('\r')>=0)throw new FormatException("YAML requires spaces and valid line endings.");int indent=rawWithoutTrailingSpace.Length-rawWithoutTrailingSpace.TrimStart(' ').Length;if(indent%2!=0||indent>12||lines.Count>=20000)throw new FormatException("Invalid indentation or line count.");lines.Add(new Line{Indent=indent,Text=rawWithoutTrailingSpace.Substring(indent)});} if(!lines.Any()||lines[0].Indent!=0)throw new FormatException("Empty or indented YAML document."); int index=0;object root=Node(lines,ref index,0);if(index!=lines.Count)throw new FormatException("Invalid YAML structure.");return root;
 }
 static object Node(List<Line> lines,ref int index,int indent)
 {
  // A line starting with "- " or consisting of "-" alone begins a list at this indent, and
  // anything else is a mapping. A bare "-" takes its value from the lines two spaces deeper. "-
  // key: value" opens a mapping whose further keys sit two spaces deeper.
  if(lines[index].Indent!=indent)throw new FormatException("Unexpected indentation."); if(!lines[index].Text.StartsWith("- ")&&lines[index].Text!="-")return Mapping(lines,ref index,indent,null); List<object> result=new();
  while(index<lines.Count&&lines[index].Indent==indent&&(lines[index].Text.StartsWith("- ")||lines[index].Text=="-")){string rest=lines[index++].Text.Substring(1).TrimStart();if(rest.Length==0){if(index==lines.Count)throw new FormatException("Empty list item.");result.Add(Node(lines,ref index,indent+2));}else if(Colon(rest)>=0&&rest[0]!='"'&&rest[0]!='\'')result.Add(Mapping(lines,ref index,indent+2,rest));else result.Add(Scalar(rest));}return result;
 }
 static Dictionary<string,object> Mapping(List<Line> lines,ref int index,int indent,string first)
 {
  // Keys are an ASCII letter followed by letters or digits, unique within one map. An empty value
  // needs the next line exactly two spaces deeper, as "players:" followed by "  - steamId: ..." in
  // the database.
  Dictionary<string,object> map=new(StringComparer.Ordinal); while(first!=null||(index<lines.Count&&lines[index].Indent==indent&&!lines[index].Text.StartsWith("- "))){string text=first??lines[index++].Text;first=null; int colon=Colon(text);if(colon<1)throw new FormatException("Invalid YAML mapping.");string key=text.Substring(0,colon);if(!Regex.IsMatch(key,"^[A-Za-z][A-Za-z0-9]*$")||map.ContainsKey(key))throw new FormatException("Duplicate or invalid key."); string value=text.Substring(colon+1).TrimStart(); object child; if(value.Length!=0)child=Scalar(value);else {if(index==lines.Count||lines[index].Indent!=indent+2)throw new FormatException("Missing YAML value."); child=Node(lines,ref index,indent+2);} map.Add(key,child);}return map;
 }
 /// <summary>
 /// Finds the first colon outside double quotes that ends the text or is followed by a space, so
 /// "a:b" has no separator. Backslash skips the next character only inside quotes.
 /// </summary>
 static int Colon(string text){bool quoted=false;for(int i=0;i<text.Length;i++){char c=text[i]; if(c=='\\'&&quoted){i++;continue;} if(c=='"')quoted=!quoted; if(!quoted&&c==':'&&(i+1==text.Length||text[i+1]==' '))return i;}return -1;}
 /// <summary>
 /// Quoted values accept only the backslash escapes n, r, t, backslash and double quote, and
 /// nothing may follow the closing quote. Unquoted values are rejected if they contain syntax
 /// characters or a separator colon, and "[]" is the only empty list.
 /// </summary>
 static object Scalar(string value){if(value=="[]")return new List<object>();if(value.StartsWith("\"")){StringBuilder b=new();bool ended=false;int i;for(i=1;i<value.Length;i++){char c=value[i];if(c=='"'){ended=true;break;}if(c=='\\'){if(++i==value.Length)throw new FormatException("Invalid YAML escape.");c=value[i];if(c=='n')c='\n';else if(c=='r')c='\r';else if(c=='t')c='\t';else if(c!='\\'&&c!='"')throw new FormatException("Unsupported YAML escape.");}b.Append(c);}if(!ended||i<value.Length-1)throw new FormatException("Invalid YAML scalar.");return b.ToString();}if(Colon(value)>=0||value.IndexOfAny(new[]{'&','*','!','{','}','[',']','|','>','\'','"','#'})>=0||value=="---"||value=="..."||value.StartsWith("%"))throw new FormatException("Use double quotes; tags, aliases, flow syntax and multiline scalars are unsupported.");return value;}
 public static string Quote(string value)=>"\""+value.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\n","\\n").Replace("\r","\\r").Replace("\t","\\t")+"\"";
 /// <summary>
 /// Keys only rejects unknown fields; required ones are checked where they are read. Number allows
 /// a leading sign but no spaces, decimals or thousands separators.
 /// </summary>
 public static Dictionary<string,object> Map(object value)=>value as Dictionary<string,object>??throw new FormatException("Expected a mapping."); public static List<object> List(object value)=>value as List<object>??throw new FormatException("Expected a YAML list."); public static string String(Dictionary<string,object> map,string key){if(!map.TryGetValue(key,out object value)||!(value is string s))throw new FormatException("Missing or invalid field: "+key);return s;} public static long Number(Dictionary<string,object> map,string key){if(!long.TryParse(String(map,key),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out long value))throw new FormatException("Invalid number: "+key);return value;} public static void Keys(Dictionary<string,object> map,params string[] keys){foreach(string key in map.Keys)if(!System.Array.Exists(keys,k=>k==key))throw new FormatException("Unknown field: "+key);} private sealed class Line{public int Indent;public string Text;}
}
