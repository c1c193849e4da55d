/*
 * Moves items between world objects the local peer owns: it feeds smelter fuel and ore from nearby
 * chests, and stores ground drops into chests that already hold the same item.
 * OwnerAutomation.Handle decodes a job package, paces it per object and sends it to Process or
 * Store. Both push each single move through TransferSafety.Commit, so the destination is written
 * and verified before the source, and snapshots are restored otherwise. ProcessChestHandoff checks
 * a request to give a chest's ownership to a station's owner, and StoreLease holds the tick-based
 * deadline rules. Any exception escaping a job blocks that object and pauses all automation until
 * Clear is called.
 */
using System; using System.Collections.Generic; using System.Reflection; using UnityEngine; using HarmonyLib;

namespace SolvaVik.Automation
{
    internal static class OwnerAutomation
    {
        internal const string ReadyRpc = "RHSQOL_AutomationReady_v2";
        internal const string JobRpc = "RHSQOL_AutomationJob_v2";
        /// <summary>
        /// Hashed ZDO keys; a chest whose ZDO has either flag set is never treated as eligible.
        /// </summary>
        static readonly int BackpackMarker = "RHSQOL_RustyBackpack".GetStableHashCode();
        static readonly int GraveMarker = "RHSQOL_RustyBackpack_Grave".GetStableHashCode();
        /// <summary>
        /// Earliest real time at which each job object may run again; the whole map is wiped once
        /// it exceeds 4096 entries rather than pruned.
        /// </summary>
        static readonly Dictionary<ZDOID,float> NextJob = new Dictionary<ZDOID,float>();
        /// <summary>
        /// Objects whose job threw; they stay skipped until Clear.
        /// </summary>
        static readonly HashSet<ZDOID> Blocked = new HashSet<ZDOID>();
        /// <summary>
        /// Ground drops already emptied to stack 0 whose Destroy call threw; Tick retries them.
        /// </summary>
        static readonly List<ZDOID> EmptyDrops = new List<ZDOID>();
        /// <summary>
        /// Reflected game methods; each may be null, and every use checks for null and then rejects
        /// or throws instead of invoking.
        /// </summary>
        static readonly MethodInfo SaveContainer = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
        static readonly MethodInfo LoadContainer = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
        static readonly MethodInfo SaveDrop = AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes);
        static readonly MethodInfo QueueOre = AccessTools.Method(typeof(Smelter), "QueueOre", new Type[] { typeof(string), typeof(bool) });
        static readonly MethodInfo SetFuel = AccessTools.Method(typeof(Smelter), "SetFuel", new Type[] { typeof(float) });
        /// <summary>
        /// Set by any exception in Handle; while true every job is ignored, not only the failing
        /// object's.
        /// </summary>
        static bool emergencyPaused;

        /// <summary>
        /// Resets blocking, pacing, pending destroys and the global pause together.
        /// </summary>
        internal static void Clear() { NextJob.Clear(); Blocked.Clear(); EmptyDrops.Clear(); emergencyPaused = false; }
        static bool Owned(ZNetView view) { return view != null && view.IsValid() && view.IsOwner(); }
        static ZNetView View(GameObject obj) { return obj == null ? null : obj.GetComponent<ZNetView>(); }
        static GameObject Instance(ZDOID id) { return ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id); }

        /// <summary>
        /// A chest qualifies only if this peer owns its view, it is not on a wagon, is not
        /// auto-destroyed when empty, is not open or flagged in-use in its ZDO, and carries neither
        /// marker flag. Callers check it again before and inside every commit step because
        /// ownership or use can change between calls.
        /// </summary>
        internal static bool EligibleChest(Container chest, ZNetView view)
        { if (chest == null || !Owned(view) || chest.m_wagon != null || chest.m_autoDestroyEmpty || chest.IsInUse()) return false; ZDO z = view.GetZDO(); return z.GetInt(ZDOVars.s_inUse,0)==0 && !z.GetBool(BackpackMarker,false) && !z.GetBool(GraveMarker,false); }

        /// <summary>
        /// Runs one decoded job. Type 1 reads range, fuel and ore limits clamped to 0–20,
        /// non-negative reserves and up to 64 chest ids, then calls Process. Type 2 reads a target
        /// chest and range, skips a blocked target, and calls Store with the first id as the drop.
        /// Any other type only uses up the pacing slot.
        /// </summary>
        internal static void Handle(ZPackage job, Action<string> log)
        {
            if (emergencyPaused || job==null || ZNetScene.instance==null) return; job.SetPos(0); int typ=job.ReadInt(); ZDOID stationId=job.ReadZDOID(); if(Blocked.Contains(stationId)) return;
            // Pacing example: a type 1 job at time 10.0 pushes that object's next slot to 11.8,
            // and any other type pushes it to 10.5. A job arriving before its slot returns without
            // reading further.
            float now=Time.realtimeSinceStartup, next; if(NextJob.TryGetValue(stationId,out next) && now<next) return; if(NextJob.Count>4096)NextJob.Clear(); NextJob[stationId]=now+(typ==1?1.8f:0.5f);
            // Exceptions caught here include rollback failures thrown by TransferSafety.Commit;
            // they block the first id and set the global pause.
            try {
                // A range outside (0, 64] or a count outside 0–64 discards the whole job; a count
                // of 0 reaches Process with no chests and feeds nothing.
                if(typ==1){ float range=job.ReadSingle(); int maxFuel=Math.Max(0,Math.Min(20,job.ReadInt())); int maxOre=Math.Max(0,Math.Min(20,job.ReadInt())); int reserveFuel=Math.Max(0,job.ReadInt()); int reserveOre=Math.Max(0,job.ReadInt()); int count=job.ReadInt(); if(count<0||count>64||range<=0f||range>64f) return; var ids=new List<ZDOID>(); for(int i=0;i<count;i++) ids.Add(job.ReadZDOID()); Process(stationId,ids,range,maxFuel,maxOre,reserveFuel,reserveOre,log);}
                else if(typ==2){ ZDOID targetId=job.ReadZDOID(); float range=job.ReadSingle(); if(range<=0f||range>64f||Blocked.Contains(targetId)) return; Store(stationId,targetId,range,log);}
            } catch(Exception e){ Blocked.Add(stationId); emergencyPaused=true; log("PAUSED object="+stationId+": "+e); }
        }

        /// <summary>
        /// Destroys pending empty drops this peer still owns. Walking backwards keeps indices valid
        /// while removing. An entry is dropped when the object is gone, no longer owned or
        /// refilled, and kept for the next call when Destroy throws again.
        /// </summary>
        internal static void Tick()
        { for(int i=EmptyDrops.Count-1;i>=0;i--){ GameObject obj=Instance(EmptyDrops[i]); if(obj==null){EmptyDrops.RemoveAt(i);continue;} ZNetView view=View(obj); var drop=obj.GetComponent<ItemDrop>(); if(!Owned(view)||drop==null||drop.m_itemData.m_stack!=0){EmptyDrops.RemoveAt(i);continue;} try{view.Destroy(); EmptyDrops.RemoveAt(i);}catch{} } }

        /// <summary>
        /// Serializes an inventory into a package, giving both the rollback snapshot and the
        /// comparison bytes for Persist.
        /// </summary>
        static byte[] Bytes(Inventory inventory) { ZPackage pkg=new ZPackage(); inventory.Save(pkg); return pkg.GetArray(); }
        /// <summary>
        /// Byte-for-byte equality; null on either side counts as different.
        /// </summary>
        static bool Same(byte[] a,byte[] b) { if(a==null||b==null||a.Length!=b.Length) return false; for(int i=0;i<a.Length;i++) if(a[i]!=b[i]) return false; return true; }
        /// <summary>
        /// Saves the chest through the game's own Save, then proves the write by comparing the ZDO
        /// items array with a fresh serialization. A mismatch or lost ownership throws, so Commit
        /// rolls back.
        /// </summary>
        static void Persist(Container chest, ZNetView view) { if(!Owned(view)|| SaveContainer==null) throw new InvalidOperationException("Container ownership/save unavailable."); SaveContainer.Invoke(chest,null); if(!Same(Bytes(chest.GetInventory()),view.GetZDO().GetByteArray(ZDOVars.s_items))) throw new InvalidOperationException("Container inventory save was not verified."); }
        /// <summary>
        /// Reloads a snapshot into the live inventory and saves it with the same verification, so a
        /// failed restore also throws.
        /// </summary>
        static void Restore(Container chest, ZNetView view, byte[] bytes) { var pkg=new ZPackage(bytes); chest.GetInventory().Load(pkg); Persist(chest,view); }

        /// <summary>
        /// Moves exactly one item of the named kind from chest to smelter. It refuses unless the
        /// chest holds more than the reserve: with reserve 5, 5 items refuse, while 6 feed one and
        /// leave 5. It also refuses when the station is full. Fuel is full when its ceiling reaches
        /// the maximum, so 9.2 of 10 counts as full; ore is full when the queue length reaches the
        /// maximum. Before committing it records the queue slot the next ore will use, the old
        /// fuel, queue and cheated values, and the chest bytes for rollback.
        /// </summary>
        static bool Feed(Smelter smelter,ZNetView station,Container chest,ZNetView chestView,string sharedName,string prefabName,int reserve,bool fuel)
        { if(!Owned(station) || !EligibleChest(chest,chestView)) return false; Inventory inv=chest.GetInventory(); int beforeCount=inv.CountItems(sharedName); if(beforeCount<=reserve)return false; ItemDrop.ItemData item=inv.GetItem(sharedName,-1,false); if(item==null)return false; ZDO zdo=station.GetZDO(); float beforeFuel=zdo.GetFloat(ZDOVars.s_fuel,0f); int beforeQueue=zdo.GetInt(ZDOVars.s_queued,0); if(fuel ? Math.Ceiling((double)beforeFuel)>=smelter.m_maxFuel : beforeQueue>=smelter.m_maxOre)return false; if(fuel && SetFuel==null || !fuel && QueueOre==null)return false; string slotKey="item"+beforeQueue; string oldSlot=zdo.GetString(slotKey,""); bool oldCheated=zdo.GetBool(ZDOVars.s_cheatedQueued,false); byte[] chestBefore=Bytes(inv); float expectedFuel=Math.Min((float)smelter.m_maxFuel,beforeFuel+1f);
            // The smelter is the destination and is written first. Fuel is set to one more unit
            // capped at the maximum, or ore is queued and must show as the queue count plus one
            // with the slot holding the prefab name. Only then is the item removed from the chest
            // and saved. The rollbacks write the recorded station values back and reload the chest
            // snapshot.
            return TransferSafety.Commit(
                () => { if(!Owned(station) || !EligibleChest(chest,chestView)) throw new InvalidOperationException("Ownership changed."); if(fuel) SetFuel.Invoke(smelter,new object[]{expectedFuel}); else QueueOre.Invoke(smelter,new object[]{prefabName,item.m_cheated}); },
                () => Owned(station) && (fuel ? Math.Abs(zdo.GetFloat(ZDOVars.s_fuel,0f)-expectedFuel)<0.001f : zdo.GetInt(ZDOVars.s_queued,0)==beforeQueue+1 && zdo.GetString(slotKey,"")==prefabName),
                () => { if(!EligibleChest(chest,chestView) || !inv.RemoveItem(item,1)) throw new InvalidOperationException("Source removal was rejected."); Persist(chest,chestView); },
                () => Owned(station) && Owned(chestView) && inv.CountItems(sharedName)==beforeCount-1,
                () => { if(!Owned(station)) throw new InvalidOperationException("Cannot restore a processor owned by another peer."); if(fuel) SetFuel.Invoke(smelter,new object[]{beforeFuel}); else { zdo.Set(slotKey,oldSlot); zdo.Set(ZDOVars.s_queued,beforeQueue); zdo.Set(ZDOVars.s_cheatedQueued,oldCheated); } },
                () => Restore(chest,chestView,chestBefore));
        }

        /// <summary>
        /// Feeds one station from the listed chests in order. The fuel and input counters span all
        /// chests, so maxFuel 3 with two chests holding 2 fuel each takes 2 from the first and 1
        /// from the second.
        /// </summary>
        static void Process(ZDOID stationId,List<ZDOID> chests,float range,int maxFuel,int maxOre,int reserveFuel,int reserveOre,Action<string> log)
        {
            GameObject stationObj=Instance(stationId); ZNetView station=View(stationObj); Smelter smelter=stationObj==null?null:stationObj.GetComponent<Smelter>();
            // Only the station's owner writes its state, so an unowned or non-smelter object ends
            // the job without logging.
            if(!Owned(station)||smelter==null)return; int fuel=0,input=0;
            for(int i=0;i<chests.Count;i++){ GameObject obj=Instance(chests[i]); Container chest=obj==null?null:obj.GetComponent<Container>(); ZNetView view=View(obj);
                // A chest is skipped when it is ineligible, farther than range (compared squared),
                // or denied by AccessBlock for the local player id (0 with no player). Otherwise
                // it is refreshed from its ZDO and checked again before anything is taken.
                if(!EligibleChest(chest,view)||(obj.transform.position-stationObj.transform.position).sqrMagnitude>range*range)continue; var localPlayer=Player.m_localPlayer; string denial=ProcessChestHandoff.AccessBlock(chest,localPlayer==null?0L:localPlayer.GetPlayerID()); if(denial!=null){log("PROCESS WAIT station="+stationId+" chest="+chests[i]+" reason="+denial);continue;} if(LoadContainer==null)throw new InvalidOperationException("Container refresh API unavailable."); LoadContainer.Invoke(chest,null); if(!EligibleChest(chest,view))continue;
                // Fuel is fed one unit per call until the shared limit is hit or Feed refuses.
                while(fuel<maxFuel && smelter.m_fuelItem!=null && Feed(smelter,station,chest,view,smelter.m_fuelItem.m_itemData.m_shared.m_name,null,reserveFuel,true)){fuel++;}
                // Ore conversions are tried in list order, so earlier entries take the input
                // budget first; the gameObject name becomes the queued slot value.
                if(smelter.m_conversion!=null)for(int conversion=0;conversion<smelter.m_conversion.Count && input<maxOre;conversion++){ var item=smelter.m_conversion[conversion]; if(item==null||item.m_from==null)continue; while(input<maxOre && Feed(smelter,station,chest,view,item.m_from.m_itemData.m_shared.m_name,item.m_from.gameObject.name,reserveOre,false)){input++;}}
            }
            if(fuel+input>0) log("FED owner-verified station="+stationId+" fuel+="+fuel+" input+="+input);
        }

        /// <summary>
        /// Overload without a rejection callback.
        /// </summary>
        internal static bool Store(ZDOID dropId,ZDOID targetId,float range,Action<string> log) { return Store(dropId,targetId,range,log,null); }
        /// <summary>
        /// Reports the stage name with a fixed prefix and always returns false.
        /// </summary>
        static bool RejectStore(Action<string> rejected,string stage) { if(rejected!=null)rejected("transfer_rejected:"+stage); return false; }
        /// <summary>
        /// Confirms what was actually written. It decodes the drop's saved item data into a clone
        /// whose stack starts at -1, then compares the loaded stack with the expected one. Missing
        /// data, or data of two bytes or fewer, fails.
        /// </summary>
        static bool SavedDropStack(ZNetView view,ItemDrop.ItemData data,int expected) { if(!Owned(view))return false; ZDO zdo=view.GetZDO(); byte[] bytes=zdo.GetByteArray(ZDOVars.s_itemData); if(bytes==null||bytes.Length<=2)return false; var verify=data.Clone(); verify.m_stack=-1; ItemDrop.LoadFromZDO(verify,zdo,-1); return verify.m_stack==expected; }
        /// <summary>
        /// Stores a whole ground stack into a chest that already holds that item. Each refusal
        /// reports a stage name; a zero or negative stack is destroyed and returns false without
        /// reporting.
        /// </summary>
        internal static bool Store(ZDOID dropId,ZDOID targetId,float range,Action<string> log,Action<string> rejected)
        {
            GameObject dropObj=Instance(dropId),targetObj=Instance(targetId); ItemDrop drop=dropObj==null?null:dropObj.GetComponent<ItemDrop>(); Container chest=targetObj==null?null:targetObj.GetComponent<Container>(); ZNetView dropView=View(dropObj), chestView=View(targetObj);
            if(!Owned(dropView))return RejectStore(rejected,"drop_not_owned"); if(!EligibleChest(chest,chestView))return RejectStore(rejected,"chest_unavailable"); if(drop==null||SaveDrop==null)return RejectStore(rejected,"drop_save_unavailable"); var data=drop.m_itemData; if(data==null||data.m_shared==null)return RejectStore(rejected,"drop_data_unavailable"); if(data.m_stack<=0){ dropView.Destroy(); return false; }
            // Eligibility also depends on GroundStoreRules with the piece flag, max stack size and
            // consumable type. The chest must already contain at least one item of that name and
            // accept the full stack; partial stores are never attempted.
            if(!GroundStoreRules.IsEligible(dropView.GetZDO().GetBool(ZDOVars.s_piece,false),data.m_shared.m_maxStackSize,data.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Consumable))return RejectStore(rejected,"drop_excluded"); if((dropObj.transform.position-targetObj.transform.position).sqrMagnitude>range*range)return RejectStore(rejected,"outside_range"); Inventory inv=chest.GetInventory(); string name=data.m_shared.m_name; int beforeCount=inv.CountItems(name); int stack=data.m_stack; if(beforeCount<=0 || !inv.CanAddItem(data,stack))return RejectStore(rejected,"chest_match_or_capacity_changed"); byte[] before=Bytes(inv);
            // Tracks the last step reached, so a failed commit reports where it stopped.
            string stage="destination_ownership";
            // The chest receives a clone of the stack and is saved and verified first. Only then
            // is the drop zeroed and saved, and its saved data must read back as 0. Rollback
            // restores the chest snapshot and writes the original stack back to the drop,
            // verifying that save. On success the empty drop is destroyed, or queued for Tick if
            // Destroy throws.
            if(!TransferSafety.Commit(()=>{ if(!Owned(dropView)||!EligibleChest(chest,chestView))throw new InvalidOperationException("Ownership changed."); ItemDrop.ItemData add=data.Clone(); add.m_stack=stack; stage="destination_add"; if(!inv.AddItem(add))throw new InvalidOperationException("Target chest rejected the stack."); stage="destination_save"; Persist(chest,chestView);},()=>{stage="destination_verify"; return Owned(chestView)&&inv.CountItems(name)==beforeCount+stack;},()=>{ stage="source_ownership_or_count"; if(!Owned(dropView)||data.m_stack!=stack)throw new InvalidOperationException("Ground stack changed."); stage="source_save";data.m_stack=0;SaveDrop.Invoke(drop,null);},()=>{stage="source_verify"; return Owned(dropView)&&data.m_stack==0&&SavedDropStack(dropView,data,0);},()=>Restore(chest,chestView,before),()=>{ if(!Owned(dropView))throw new InvalidOperationException("Cannot restore another peer's ground item."); data.m_stack=stack;SaveDrop.Invoke(drop,null); if(!SavedDropStack(dropView,data,stack))throw new InvalidOperationException("Ground item rollback save was not verified.");}))
             return RejectStore(rejected,stage); try{dropView.Destroy();}catch{EmptyDrops.Add(dropId);} log("STORED owner-verified item="+name+" count="+stack+" drop="+dropId+" chest="+targetId); return true;
        }
    }

    /// <summary>
    /// Decides on a peer's request to take ownership of a chest near its station. When every check
    /// passes, it hands the chest's ZDO to that peer.
    /// </summary>
    internal static class ProcessChestHandoff
    {
        internal const string ReadyRpc = "RHSQOL_ProcessChestReady_v1";
        internal const string JobRpc = "RHSQOL_ProcessChestHandoff_v1";
        internal const string ResultRpc = "RHSQOL_ProcessChestResult_v1";
        /// <summary>
        /// Highest token accepted per chest; wiped once it holds over 4096 entries.
        /// </summary>
        static readonly Dictionary<ZDOID,int> Seen = new Dictionary<ZDOID,int>();
        static readonly MethodInfo LoadChest = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
        static readonly MethodInfo SaveChest = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
        static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        static readonly FieldInfo WardAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes);
        static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside", new Type[] { typeof(Vector3), typeof(float) });
        static readonly MethodInfo WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new Type[] { typeof(long) });

        internal static void Clear() { Seen.Clear(); }
        /// <summary>
        /// Returns null when the player may use the chest, otherwise a reason string.
        /// </summary>
        internal static string AccessBlock(Container chest, long playerId)
        {
            if(chest == null) return "container_missing";
            // Private chests need a known player id and the game's access check. Group and public
            // chests pass this step, and any other privacy value is refused.
            if(chest.m_privacy == Container.PrivacySetting.Private) { if(playerId == 0 || CheckAccess == null) return "private_access_unavailable"; if(!(bool)CheckAccess.Invoke(chest, new object[] { playerId })) return "private_access_denied"; }
            else if(chest.m_privacy != Container.PrivacySetting.Group && chest.m_privacy != Container.PrivacySetting.Public) return "unknown_privacy";
            // Chests that ignore wards are allowed once privacy passes.
            if(!chest.m_checkGuardStone) return null;
            if(WardAreas == null || WardEnabled == null || WardInside == null || WardPermitted == null) return "ward_access_unavailable";
            var wards = WardAreas.GetValue(null) as System.Collections.IEnumerable;
            if(wards == null) return "ward_access_unavailable";
            bool insideWard = false;
            // Every enabled ward whose area contains the chest position is examined. The first
            // such ward created by or permitting the player allows access at once. A containing
            // ward met without a player id or piece refuses outright.
            foreach(object raw in wards) { PrivateArea ward = raw as PrivateArea; if(ward == null || !(bool)WardEnabled.Invoke(ward, null) || !(bool)WardInside.Invoke(ward, new object[] { chest.transform.position, 0f })) continue; if(playerId == 0) return "ward_access_unavailable"; Piece piece = ward.GetComponent<Piece>(); if(piece == null) return "ward_access_unavailable"; if(piece.GetCreator() == playerId || (bool)WardPermitted.Invoke(ward, new object[] { playerId })) return null; insideWard = true; }
            // Denied only if the chest lay inside at least one ward and none allowed the player;
            // outside all wards it is allowed.
            return insideWard ? "ward_denied" : null;
        }

        /// <summary>
        /// Reports whether Feed could take anything from this inventory, using the same
        /// full-station and reserve tests, so ownership is not handed over for nothing.
        /// </summary>
        internal static bool HasInputs(Smelter smelter, ZDO station, Inventory inv, int reserveFuel, int reserveOre)
        {
            if(smelter == null || station == null || inv == null) return false;
            if(smelter.m_fuelItem != null && smelter.m_fuelItem.m_itemData != null && Math.Ceiling((double)station.GetFloat(ZDOVars.s_fuel, 0f)) < smelter.m_maxFuel && inv.CountItems(smelter.m_fuelItem.m_itemData.m_shared.m_name) > reserveFuel) return true;
            // Ore is only considered while the queue is below maxOre.
            if(station.GetInt(ZDOVars.s_queued, 0) >= smelter.m_maxOre || smelter.m_conversion == null) return false;
            foreach(var conversion in smelter.m_conversion) if(conversion != null && conversion.m_from != null && conversion.m_from.m_itemData != null && inv.CountItems(conversion.m_from.m_itemData.m_shared.m_name) > reserveOre) return true;
            return false;
        }

        /// <summary>
        /// Checks again that the lease is still live, the chest still eligible, the station still
        /// owned by the recipient, both objects within range and access still allowed.
        /// </summary>
        static bool ReadyToGrant(Container chest,ZNetView chestView,ZNetView stationView,long recipient,long playerId,float range,long deadline)
        {
            if(!StoreLease.IsLive(ZNet.instance.GetTime().Ticks,deadline) || !OwnerAutomation.EligibleChest(chest,chestView)||!stationView.IsValid()||stationView.GetZDO().GetOwner()!=recipient) return false;
            if((stationView.transform.position-chestView.transform.position).sqrMagnitude>range*range) return false; return AccessBlock(chest,playerId)==null;
        }

        /// <summary>
        /// Validates and carries out one ownership handoff, returning "granted" or a reason.
        /// chestId and token are assigned as soon as they are read, so the caller has them even on
        /// failure. Exceptions become a handoff_error reason.
        /// </summary>
        internal static string Handle(ZPackage pkg, Action<long,ZDOID> replicate, out ZDOID chestId, out int token)
        {
            chestId = ZDOID.None; token = 0;
            try {
                if(pkg == null || ZNet.instance == null || ZNetScene.instance == null) return "not_loaded";
                // Field order: station, chest, token, deadline, recipient, player id, range, fuel
                // reserve, ore reserve.
                pkg.SetPos(0); ZDOID stationId = pkg.ReadZDOID(); chestId = pkg.ReadZDOID(); token = pkg.ReadInt(); long deadline = pkg.ReadLong(); long recipient = pkg.ReadLong(); long playerId = pkg.ReadLong();
                float range = pkg.ReadSingle(); int reserveFuel = pkg.ReadInt(); int reserveOre = pkg.ReadInt();
                long now = ZNet.instance.GetTime().Ticks;
                // The deadline must still be live and no more than 100000000 ticks ahead; at 100
                // ns per DateTime tick that is ten seconds.
                if(stationId.IsNone() || chestId.IsNone() || stationId == chestId || token <= 0 || recipient == 0 || float.IsNaN(range) || float.IsInfinity(range) || range <= 0f || range > 64f || reserveFuel < 0 || reserveFuel > 999 || reserveOre < 0 || reserveOre > 999 || !StoreLease.IsLive(now, deadline) || deadline - now > 100000000L) return "invalid_or_expired";
                // Tokens must rise per chest: once token 7 is recorded, 7 or lower is answered
                // "replayed". The token is recorded before the remaining checks, so a rejected
                // request still uses it up.
                int reported; if(Seen.TryGetValue(chestId, out reported) && reported >= token) return "replayed"; if(Seen.Count > 4096) Seen.Clear(); Seen[chestId] = token;
                GameObject stationObj = ZNetScene.instance.FindInstance(stationId), chestObj = ZNetScene.instance.FindInstance(chestId);
                ZNetView station = stationObj == null ? null : stationObj.GetComponent<ZNetView>(), chestView = chestObj == null ? null : chestObj.GetComponent<ZNetView>();
                Smelter smelter = stationObj == null ? null : stationObj.GetComponent<Smelter>(); Container chest = chestObj == null ? null : chestObj.GetComponent<Container>();
                if(station == null || !station.IsValid() || smelter == null) return "station_not_loaded";
                if(station.GetZDO().GetOwner() != recipient) return "station_owner_changed";
                if(!OwnerAutomation.EligibleChest(chest, chestView)) return "chest_unavailable";
                // Tombstones and objects whose name contains "private" in any letter case are not
                // handed over.
                if(chestObj.GetComponent<TombStone>() != null || chestObj.name.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0) return "chest_excluded";
                // A recipient that already owns the chest needs no grant.
                if(chestView.GetZDO().GetOwner() == recipient) return "already_owned";
                if((stationObj.transform.position - chestObj.transform.position).sqrMagnitude > range * range) return "outside_range";
                string denial = AccessBlock(chest, playerId); if(denial != null) return denial; if(LoadChest == null || SaveChest == null || replicate == null) return "handoff_api_unavailable";
                // The chest is refreshed from its ZDO and checked again before its contents are
                // judged.
                LoadChest.Invoke(chest, null); if(!OwnerAutomation.EligibleChest(chest, chestView)) return "chest_changed";
                Inventory inv = chest.GetInventory(); if(!HasInputs(smelter, station.GetZDO(), inv, reserveFuel, reserveOre)) return "no_needed_inputs";
                // The chest is saved and its stored bytes are compared to a fresh serialization,
                // so the recipient receives the current contents.
                SaveChest.Invoke(chest, null); ZPackage mirror = new ZPackage(); inv.Save(mirror); byte[] expected = mirror.GetArray(); byte[] saved = chestView.GetZDO().GetByteArray(ZDOVars.s_items); if(saved == null || expected.Length != saved.Length) return "save_not_verified"; for(int i = 0; i < saved.Length; i++) if(saved[i] != expected[i]) return "save_not_verified";
                if(!ReadyToGrant(chest, chestView, station, recipient, playerId, range, deadline)) return "state_changed";
                // The replicate callback runs between two identical checks; state that changed
                // meanwhile aborts before ownership moves.
                replicate(recipient, chestId); if(!ReadyToGrant(chest, chestView, station, recipient, playerId, range, deadline)) return "state_changed";
                // Ownership is set and read back; a mismatch yields grant_not_verified.
                chestView.GetZDO().SetOwner(recipient); return chestView.GetZDO().GetOwner() == recipient ? "granted" : "grant_not_verified";
            } catch(Exception exception) { return "handoff_error:" + exception.GetType().Name; }
        }
    }

    /// <summary>
    /// Lease timing in 100 ns ticks: a lease lasts ten seconds, and a new one may be dispatched
    /// three seconds after the previous deadline.
    /// </summary>
    internal static class StoreLease
    {
        internal const long DurationTicks = 100000000L;
        internal const long QuietTicks = 30000000L;
        /// <summary>
        /// A deadline of 0 or less is never live; a lease ending at tick 500 is live at 499 and
        /// expired at 500.
        /// </summary>
        internal static bool IsLive(long now, long deadline) { return deadline > 0 && now < deadline; }
        /// <summary>
        /// Example: a previous deadline of 1000 allows a new dispatch from tick 30001000; with no
        /// previous deadline it is allowed at once.
        /// </summary>
        internal static bool CanDispatch(long now, long previousDeadline) { return previousDeadline <= 0 || now >= previousDeadline + QuietTicks; }
        /// <summary>
        /// A report matches only with a positive, equal token from the peer recorded as owner.
        /// </summary>
        internal static bool Matches(int token, long owner, int reportedToken, long sender) { return token > 0 && token == reportedToken && owner == sender; }
    }

    internal static class TransferSafety
    {
        /// <summary>
        /// Runs a two-sided move: the destination step and its check, then the source step and its
        /// check. Any throw or failed check undoes the touched sides in reverse order, source
        /// first, and returns false. If a restore itself throws, the original and restore errors
        /// are thrown together so the caller can pause.
        /// </summary>
        internal static bool Commit(Action destination,Func<bool> destinationAccepted,Action source,Func<bool> sourceCommitted,Action restoreDestination,Action restoreSource)
        {
            // Each flag is set before its step runs, so a step that throws midway is still
            // restored.
            bool destinationTouched=false,sourceTouched=false;
            try {
                destinationTouched=true; destination(); if(!destinationAccepted())throw new InvalidOperationException("Destination did not accept the transfer.");
                sourceTouched=true; source(); if(!sourceCommitted())throw new InvalidOperationException("Source did not commit the transfer.");
                return true;
            } catch(Exception original) {
                Exception failure=null;
                if(sourceTouched) { try{restoreSource();}catch(Exception e){failure=e;} }
                // The destination restore is still attempted when the source restore failed; the
                // first restore error is the one reported.
                if(destinationTouched) { try{restoreDestination();}catch(Exception e){if(failure==null)failure=e;} }
                if(failure!=null) throw new InvalidOperationException("Transfer rollback failed; automation is paused for these objects.",new AggregateException(original,failure));
                return false;
            }
        }
    }
}
