/*
 * Writes diagnostic events as JSON lines into a pair of session log files, one for inventory
 * events and one for fueling events, opening them lazily on the first write. Each event carries
 * shared context such as the time, session, world, player, target and the current Context string,
 * followed by the caller's key/value pairs. Write starts a new file pair when the current pair
 * would exceed its size limit, and drops events the total storage budget cannot hold. Transfer
 * logs a fuel transfer and queues a watch. Pump must be called repeatedly to emit that watch's
 * follow-ups and to flush the files. Shutdown writes one closing event and then blocks all later
 * writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace NorleMex {
  internal static class Diagnostics {
    internal static ConfigEntry<bool> Enabled;
    internal static string Context="unattributed";
    internal static readonly Dictionary<Inventory,FuelerAudit> Containers=new Dictionary<Inventory,FuelerAudit>();
    static string session,directory;
    static StreamWriter inventory,fuel;
    static long sequence;
    static float nextFlush;
    static bool shuttingDown;
    static long storedBytes;
    static long pairBytes;
    static string[] activeFiles=new string[0];
    sealed class Watch { public Component target;public string supplier,transfer;public float before,after,seconds,due;public int stage; }
    static readonly List<Watch> watches=new List<Watch>();
    internal static void Init(ConfigFile config){
      // On by default. If it is turned off, Pump closes the files, and turning it back on makes
      // the next Write start a new session.
      Enabled=config.Bind("Diagnostics","Enable diagnostic logs",true,L10n.Text("cfg_logging_desc"));
      directory=Path.Combine(BepInEx.Paths.BepInExRootPath,"ImmersiveAutoFuelers-Logs");
      // A cleanup failure at startup only logs a warning, so plugin start-up goes on.
      try{storedBytes=LogStorage.Trim(directory,activeFiles,LogStorage.MaximumBytes);}
      catch(Exception e){Plugin.Log.LogWarning("Diagnostic log cleanup failed: "+e.Message);}
    }
    static string Escape(string s){return (s??"").Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","\\r").Replace("\n","\\n").Replace("\t","\\t");}
    /// <summary>
    /// Formats numbers with the invariant culture, so floats always use a dot whatever the player's
    /// locale is.
    /// </summary>
    static string Value(object v){return v is IFormattable f?f.ToString(null,CultureInfo.InvariantCulture):v==null?"":v.ToString();}
    internal static string Id(Component c){var z=c?c.GetComponent<ZNetView>():null;return z&&z.IsValid()?z.GetZDO().m_uid.ToString():"unavailable";}
    /// <summary>
    /// Produces entries such as "Wood:10:q1@0,0" (name, stack, quality, grid x,y) joined by
    /// semicolons, using the drop prefab name when there is one.
    /// </summary>
    internal static string Items(Inventory inv){return string.Join(";",inv.GetAllItems().Select(i=>(i.m_dropPrefab?i.m_dropPrefab.name:i.m_shared.m_name)+":"+i.m_stack+":q"+i.m_quality+"@"+i.m_gridPos.x+","+i.m_gridPos.y).ToArray());}
    internal static void Write(bool fueling,string kind,Component c,params object[] fields){
      if(shuttingDown||Enabled==null||!Enabled.Value)return;
      try{
        // The session id is the UTC start time plus the first 8 hex digits of a new GUID.
        if(inventory==null){session=DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);directory=Path.Combine(BepInEx.Paths.BepInExRootPath,"ImmersiveAutoFuelers-Logs");Directory.CreateDirectory(directory);Open();Plugin.Log.LogInfo("Diagnostic session "+session+" logs: "+directory);}
        var parts=new List<string>();
        // Fields are read as key/value pairs, so a trailing unpaired element is ignored. Every
        // value, including numbers and booleans, is written as an escaped JSON string.
        foreach(var group in new[]{new object[]{"utc",DateTime.UtcNow.ToString("o"),"session",session,"event_id",++sequence,"event",kind,"version","1.1.1","world",ZNet.instance?ZNet.instance.GetWorldUID().ToString():"","peer",ZNet.instance?ZNet.GetUID().ToString():"","game_time_ticks",ZNet.instance?ZNet.instance.GetTime().Ticks.ToString():"","server",ZNet.instance&&ZNet.instance.IsServer(),"local_player",Player.m_localPlayer?Player.m_localPlayer.GetPlayerName():"","player_id",Player.m_localPlayer?Player.m_localPlayer.GetPlayerID().ToString():"","container_or_target",Id(c),"position",c?c.transform.position.ToString("F3"):"","context",Context},fields}) for(int i=0;i+1<group.Length;i+=2)parts.Add("\""+Escape(Value(group[i]))+"\":\""+Escape(Value(group[i+1]))+"\"");
        var line="{"+string.Join(",",parts.ToArray())+"}";
        long bytes=Encoding.UTF8.GetByteCount(line+Environment.NewLine);
        // An event that could never fit in one file pair is rejected, and the catch below turns
        // this into a warning.
        if(bytes>LogStorage.PairBytes)throw new IOException("Diagnostic event exceeds log part size limit.");
        // Open tags the new pair with the event id that was just incremented, so each rollover
        // gets unique file names.
        if(pairBytes+bytes>LogStorage.PairBytes){Close();Open();}
        if(storedBytes+bytes>LogStorage.MaximumBytes){
          inventory.Flush();fuel.Flush();
          storedBytes=LogStorage.Trim(directory,activeFiles,LogStorage.MaximumBytes,bytes);
          // If trimming leaves no room, the event is dropped silently even though its event_id was
          // already used, leaving a gap in the sequence.
          if(storedBytes+bytes>LogStorage.MaximumBytes)return;
        }
        (fueling?fuel:inventory).WriteLine(line);
        storedBytes+=bytes;pairBytes+=bytes;
      }catch(Exception e){Plugin.Log.LogWarning("Diagnostic logging failed (gameplay continues): "+e.Message);}
    }
    static void Open(){
      string tag=session+"-"+sequence;
      activeFiles=new[]{Path.Combine(directory,"inventory-"+tag+".jsonl"),Path.Combine(directory,"fueling-"+tag+".jsonl")};
      inventory=new StreamWriter(activeFiles[0]);fuel=new StreamWriter(activeFiles[1]);
      pairBytes=0;
      storedBytes=LogStorage.Trim(directory,activeFiles,LogStorage.MaximumBytes);
    }
    internal static void Transfer(Privozo supplier,Component target,string consumed,int count,float before,float after,float seconds){
      Write(true,"fuel_transfer",target,"supplier",Id(supplier),"supplier_type",supplier.DisplayName,"consumed",consumed,"quantity",count,"fuel_before",before,"fuel_after",after,"target_type",Utils.GetPrefabName(target.gameObject),"inventory_after",Items(supplier.GetComponent<Container>().GetInventory()));
      // Holds at most 5000 pending watches. The transfer id pairs the session with the event_id of
      // the fuel_transfer written just before.
      if(Enabled!=null&&Enabled.Value&&watches.Count<5000)watches.Add(new Watch{target=target,supplier=Id(supplier),transfer=session+":"+sequence,before=before,after=after,seconds=seconds,due=Time.unscaledTime+2});
    }
    internal static void Pump(){
      if(Enabled==null||!Enabled.Value){if(inventory!=null)Close();watches.Clear();return;}
      // Walks backwards so that RemoveAt does not skip the next watch.
      for(int i=watches.Count-1;i>=0;i--){var w=watches[i];if(Time.unscaledTime<w.due)continue;var z=w.target?w.target.GetComponent<ZNetView>():null;
        Write(true,"deposit_followup",w.target,"transfer",w.transfer,"supplier",w.supplier,"stage",w.stage,"fuel_deposited",w.after,"fuel_now",z&&z.IsValid()?z.GetZDO().GetFloat(ZDOVars.s_fuel,0).ToString("R",CultureInfo.InvariantCulture):"unloaded","owner",z&&z.IsValid()?z.GetZDO().GetOwner().ToString():"","seconds_per_fuel",w.seconds);
        // A watch starts at stage 0, due 2 s after the transfer. It then reports again 13 s and 45
        // s later, roughly 2, 15 and 60 s in all, and is removed after its third report. It is
        // removed early once the target has no valid network view, after an "unloaded" report.
        if(++w.stage>=3||!z||!z.IsValid())watches.RemoveAt(i);else w.due=Time.unscaledTime+(w.stage==1?13:45);
      }
      // Flushes at most every 2 s of unscaled time. A flush failure only logs a warning.
      if(Time.unscaledTime>=nextFlush&&inventory!=null){try{inventory.Flush();fuel.Flush();}catch(Exception e){Plugin.Log.LogWarning(e.Message);}nextFlush=Time.unscaledTime+2;}
    }
    /// <summary>
    /// Dispose errors are swallowed so that shutdown and rollover still reset the writers and the
    /// active-file list.
    /// </summary>
    internal static void Close(){try{if(inventory!=null)inventory.Dispose();if(fuel!=null)fuel.Dispose();}catch{}fuel=null;inventory=null;activeFiles=new string[0];}
    /// <summary>
    /// The flag is set only after the final event, so session_end itself is still written, and only
    /// once.
    /// </summary>
    internal static void Shutdown(){if(!shuttingDown)Write(false,"session_end",null);shuttingDown=true;Close();}
  }
}
