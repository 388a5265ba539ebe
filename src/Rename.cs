/*
 * Recognises the /hidename command and splits its double-quoted arguments into an original name, a
 * new name and an optional colour. Each argument is passed through TextPolicy. FromConsole accepts
 * the command with or without its leading slash and returns null for anything else.
 */
using System;
using HideName.Domain; namespace HideName.Commands;
public sealed class RenameCommand{public string Original,Name,Color;}
public static class CommandParser
{
 public static string FromConsole(string input){if(input==null)return null;input=input.TrimStart();if(IsCommand(input))return input;string slash="/"+input;return IsCommand(slash)?slash:null;}
 /// <summary>
 /// The prefix match ignores case and must be followed by whitespace or the end of the input, so
 /// "/hidenamex" is not a command.
 /// </summary>
 public static bool IsCommand(string input){if(input==null)return false;input=input.TrimStart();return input.StartsWith("/hidename",System.StringComparison.OrdinalIgnoreCase)&&(input.Length==9||(input.Length>9&&char.IsWhiteSpace(input[9])));}
 public static RenameCommand Parse(string input)
 {
  if(!IsCommand(input)||TextPolicy.Utf8.GetByteCount(input)>1024)throw new FormatException("Invalid or oversized command.");input=input.TrimStart();System.Collections.Generic.List<string> args=new();int i=9;
  // Index 9 is just past "/hidename". Arguments are separated by spaces or tabs, must be fully
  // quoted, and may escape only a double quote or a backslash. For example, /hidename "Old" "New"
  // "#66CCFF" gives three arguments, and a fourth throws.
  while(i<input.Length){while(i<input.Length&&(input[i]==' '||input[i]=='\t'))i++; if(i==input.Length)break; if(input[i++]!='"')throw new FormatException("All arguments must be enclosed in double quotes.");System.Text.StringBuilder b=new();bool closed=false;while(i<input.Length){char c=input[i++];if(c=='"'){closed=true;break;}if(c=='\\'){if(i==input.Length||(input[i]!='\\'&&input[i]!='"'))throw new FormatException("Supported escapes: double quote and backslash.");c=input[i++];}b.Append(c);}if(!closed||(i<input.Length&&input[i]!=' '&&input[i]!='\t'))throw new FormatException("Invalid quotes or argument separator.");args.Add(b.ToString());if(args.Count>3)throw new FormatException("Too many arguments.");}
  if(args.Count<2)throw new FormatException("Usage: /hidename \"Original Name\" \"New Name\" [\"#RRGGBB\"].");return new RenameCommand{Original=TextPolicy.Name(args[0]),Name=TextPolicy.Name(args[1]),Color=args.Count==3?TextPolicy.Color(args[2]):null};
 }
}
