/*
 * Turns the item hashes stored in a ZDO's equipment slots into prefab names, then adds names from
 * registered providers. It looks the hashes up in a table built from ObjectDB.instance's items.
 * The table is rebuilt only when that instance or its item count changes, and Reset forces the
 * next read to rebuild it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HideName.Domain; namespace HideName.Equipment;
internal static class EquipmentObserver{static readonly int[] slots={ZDOVars.s_leftItem,ZDOVars.s_rightItem,ZDOVars.s_chestItem,ZDOVars.s_legItem,ZDOVars.s_helmetItem,ZDOVars.s_shoulderItem,ZDOVars.s_utilityItem,ZDOVars.s_trinketItem}; static int count=-1; static ObjectDB observed; static readonly Dictionary<int,string> names=new(); internal static void Reset(){observed=null;count=-1;names.Clear();}
 static void RefreshRegistry(Action<string> warning){ObjectDB db=ObjectDB.instance; if(db==observed && (db==null || db.m_items.Count==count))return; observed=db; count=db==null?-1:db.m_items.Count; names.Clear(); if(db==null)return;
 // Two different names with the same hash map to null, so that hash matches no slot. TryAdd keeps
 // the first entry when the same name repeats.
 foreach(GameObject item in db.m_items){if(item==null)continue; int h=item.name.GetStableHashCode(); if(names.TryGetValue(h,out string old)&&old!=item.name){names[h]=null; warning("Prefab hash collision: ambiguous equipment does not activate rules."); continue;} names.TryAdd(h,item.name);}}
 public static HashSet<string> Read(ZDO zdo,Action<string> warning){HashSet<string> items=new(StringComparer.Ordinal); RefreshRegistry(warning); if(ObjectDB.instance!=null)foreach(int s in slots){int h=zdo.GetInt(s); if(h!=0 && names.TryGetValue(h,out string n) && n!=null)items.Add(n);} EquipmentIntegration.Append(zdo,items,warning); return items;}
 public static bool Available(string name)=>ObjectDB.instance!=null&&ObjectDB.instance.GetItemPrefab(name) is GameObject item&&item!=null&&item.name==name;
}
