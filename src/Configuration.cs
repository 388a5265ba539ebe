/*
 * Parses equipment-rule YAML into lists of EquipmentRule, rewrites schema 1 files into schema 2
 * form, and reloads the file when it changes. Apply replaces Rules only if parsing succeeds, so a
 * bad file keeps the previous rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text;
using HideName.Domain;
using HideName.Persistence; namespace HideName.Configuration;
public sealed class RuleConfiguration
{
 public const string Empty="schemaVersion: 2\nequipmentRules: []\n";
 public const string Example="# Example only: this file is not loaded automatically.\n# Copy rules to config.yaml and replace the fictional prefab names.\n# Any listed equipped item activates the rule; inventory/hotbar does not.\n# Optional color overrides the personal color only while equipped.\nschemaVersion: 2\nequipmentRules:\n  - id: \"hide-identity-helmets\"\n    displayName: \"???\"\n    equippedItems:\n      - \"Helmet1\"\n      - \"Helmet2\"\n      - \"Helmet3\"\n    priority: 100\n    # color: \"#66CCFF\"\n";
 public IReadOnlyList<EquipmentRule> Rules { get; private set; }=new List<EquipmentRule>(); public void Apply(string yaml)=>Rules=Parse(yaml);
 public static IReadOnlyList<EquipmentRule> Parse(string yaml)
 {
  Dictionary<string,object> root=StrictYaml.Map(StrictYaml.Parse(yaml));
  // The version picks the key names. Version 1 reads regrasEquipamento and per-rule keys such as
  // Prioridade, version 2 reads equipmentRules and priority, and any other version throws.
  long version=StrictYaml.Number(root,"schemaVersion"); bool v1=version==1; string list=v1?"regrasEquipamento":"equipmentRules"; StrictYaml.Keys(root,"schemaVersion",list); if(version!=1&&version!=2||!root.ContainsKey(list))throw new FormatException("Unsupported configuration schema.");
 List<EquipmentRule> result=new(); HashSet<string> ids=new(StringComparer.Ordinal);
 foreach(object value in StrictYaml.List(root[list]))
 {
  Dictionary<string,object> map=StrictYaml.Map(value);
  string idKey=v1?"Id":"id",nameKey=v1?"NovoNome":"displayName",itemsKey=v1?"ItemEquipado":"equippedItems",priorityKey=v1?"Prioridade":"priority",colorKey=v1?"Cor":"color";
  StrictYaml.Keys(map,idKey,nameKey,itemsKey,priorityKey,colorKey);
  long priority=StrictYaml.Number(map,priorityKey);
  // The bound of plus or minus 1,000,000 keeps the int cast below exact.
  if(priority< -1000000||priority>1000000)throw new FormatException("Priority is outside the allowed range.");
  EquipmentRule rule=new(){Id=TextPolicy.RuleId(StrictYaml.String(map,idKey)),Name=TextPolicy.Name(StrictYaml.String(map,nameKey)),Priority=(int)priority,Color=map.ContainsKey(colorKey)?TextPolicy.Color(StrictYaml.String(map,colorKey)):null};
  // The checks run before adding, so rule ids must be unique and the 257th rule throws. The items
  // key is required.
  if(!ids.Add(rule.Id)||result.Count>=256||!map.ContainsKey(itemsKey))throw new FormatException("Duplicate rule or invalid limit.");
  // Items must be strings and unique after TextPolicy.Prefab, and adding a 129th item throws.
  foreach(object item in StrictYaml.List(map[itemsKey])) { if(!(item is string raw) || !rule.Items.Add(TextPolicy.Prefab(raw)) || rule.Items.Count>128) throw new FormatException("Invalid or duplicate prefab list.");}
  if(rule.Items.Count==0)throw new FormatException("Rule has no equipped items.");
  result.Add(rule);
 } return result;
}
public static string Upgrade(string yaml)
{
 IReadOnlyList<EquipmentRule> rules=Parse(yaml);
 // Schema 2 text comes back unchanged, so Poll writes back only schema 1 files after upgrading
 // them.
 if(StrictYaml.Number(StrictYaml.Map(StrictYaml.Parse(yaml)),"schemaVersion")==2)return yaml;
 if(rules.Count==0)return Empty;
 StringBuilder text=new("schemaVersion: 2\nequipmentRules:\n"); foreach(EquipmentRule rule in rules)
 {
  text.Append("  - id: ").Append(StrictYaml.Quote(rule.Id)).Append("\n    displayName: ").Append(StrictYaml.Quote(rule.Name)).Append("\n    equippedItems:\n");
  foreach(string item in rule.Items) text.Append("      - ").Append(StrictYaml.Quote(item)).Append('\n');
  text.Append("    priority: ").Append(rule.Priority.ToString(CultureInfo.InvariantCulture)).Append('\n'); if(rule.Color!=null)text.Append("    color: ").Append(StrictYaml.Quote(rule.Color)).Append('\n');
 } return text.ToString();}}
public sealed class StableReload
{
 readonly string path; readonly IAtomicFile file; readonly RuleConfiguration config; bool pending; int attempts; long stamp=-1,length=-1;
 public StableReload(string path,IAtomicFile file,RuleConfiguration config){this.path=path;this.file=file;this.config=config;}
 /// <summary>
 /// Returns true only when rules were applied. A change is first only recorded, and a later call
 /// that sees the same timestamp and length reads it, so a file still being edited is skipped. Each
 /// change gets three attempts, and every failure is rethrown to the caller.
 /// </summary>
 public bool Poll()
 {
  FileInfo info=new(path); if(!info.Exists)return false;
  if(stamp!=info.LastWriteTimeUtc.Ticks||length!=info.Length){stamp=info.LastWriteTimeUtc.Ticks;length=info.Length;pending=true;attempts=0;return false;}
  if(!pending||attempts>=3)return false;
  // Recording the rewritten file's stamp and length stops this write from counting as a new edit.
  attempts++;try{string text=file.Read(path);string upgraded=RuleConfiguration.Upgrade(text);if(upgraded!=text){file.Write(path,upgraded);info.Refresh();stamp=info.LastWriteTimeUtc.Ticks;length=info.Length;}config.Apply(upgraded);pending=false;return true;}
  catch{if(attempts>=3)pending=false;throw;}
 }}
