/*
 * Runs Valheim vault storage pieces. The plugin polls every loaded VaultPart each 0.75 s,
 * rebuilding the node list that Network.Resolve links into hearts and modules, then sizes each
 * heart container's inventory to its row count. Owners store the rows in the ZDO under SavedRows,
 * so other clients and Container.Awake read the same height; before a shrink that would strand
 * items, a client first asks the server for a ticketed row count over routed RPCs. Items outside
 * the rows are packed into free cells, and what still overflows is queued and dropped on the
 * ground a few per frame. Harmony patches gate upgrade tiers behind global keys, extend hover text
 * and keep vanilla Inventory calls consistent with inventories holding more items than cells,
 * while VaultArt swaps in embedded meshes, textures and icons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
namespace Runevault;

/// <summary>
/// Both dependencies are soft: the plugin loads without them, and Awake only binds to each one when
/// the chainloader lists it.
/// </summary>
[BepInEx.BepInPlugin("com.runevault.storage","RunevaultStorage","0.6.0")][BepInEx.BepInDependency("treextr.pathofvalheiman",BepInEx.BepInDependency.DependencyFlags.SoftDependency)][BepInEx.BepInDependency("randyknapp.mods.epicloot",BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin:BepInEx.BaseUnityPlugin{
internal static Plugin Instance;Harmony patches;float nextRefresh;
/// <summary>
/// PatchAll runs first so every patch is in place before the optional integrations are bound. Only
/// a failed Install is reported; a missing Path of Valheiman is silent.
/// </summary>
void Awake(){Instance=this;patches=new("com.runevault.storage");patches.PatchAll();gameObject.AddComponent<LinkHighlights>();if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot",out var epicLoot))VaultSearch.BindEpicLoot(epicLoot.Instance.GetType().Assembly);if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman",out var pathPlugin)&&!BuildingFromHearts.Install(patches,pathPlugin.Instance.GetType().Assembly))Logger.LogWarning("This Path of Valheiman version does not expose its expected nearby-building methods.");Logger.LogInfo("RunevaultStorage 0.6.0 loaded");}
void Update(){if(!ZNetScene.instance)return;
// Refresh runs on unscaled time, so pausing or time scaling does not change the 0.75 s cadence.
// Drain runs every frame and handles at most one queued container per call.
if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+.75f;VaultPart.Refresh();}VaultCapacity.Drain();}
internal void Log(string message)=>Logger.LogInfo(message);
void OnDestroy(){if(patches!=null)patches.UnpatchSelf();}}

public sealed class VaultPart:MonoBehaviour{
/// <summary>
/// kind and tier are serialized per prefab; State is the Node this part hands to Network.Resolve
/// and reads back Heart and Rows from.
/// </summary>
public int kind;public int tier;internal readonly Node State=new();
static readonly HashSet<VaultPart> live=new();internal static IEnumerable<VaultPart> LoadedParts=>live;internal static readonly List<Node> nodes=new();
/// <summary>
/// request is a ticket counter that ties each capacity reply to its request, and confirmed holds
/// the last accepted reply. layoutChanged starts true so the first Refresh always resolves the
/// network.
/// </summary>
bool wasPresent,wasOwner;int request,confirmed;float requestedAt=float.NegativeInfinity;static bool layoutChanged=true;internal static bool LayoutChanged=>layoutChanged;

ZNetView view;
internal Container Box;
internal const string SavedRows="runevault.rows.v1";
[SerializeField]internal Renderer runeSurface;[SerializeField]internal Material unlinkedFinish;[SerializeField]internal Material linkedFinish;bool lit;
/// <summary>
/// The material is only swapped when the connected state flips, so Refresh can call this on every
/// pass without touching the renderer.
/// </summary>
void ShowConnection(){bool connected=State.Heart!=null&&wasPresent;if(lit==connected||!runeSurface)return;runeSurface.sharedMaterial=connected?linkedFinish:unlinkedFinish;lit=connected;}
/// <summary>
/// While ZNetView.m_forceDisableInit is set, a module also gets a BoxCollider sized to the bounds
/// of its mesh collider's mesh.
/// </summary>
void Awake(){view=GetComponent<ZNetView>();Box=GetComponent<Container>();if(kind==(int)Part.Module&&ZNetView.m_forceDisableInit){var collider=GetComponentInChildren<MeshCollider>(true);if(collider&&collider.sharedMesh){var join=collider.gameObject.AddComponent<BoxCollider>();join.center=collider.sharedMesh.bounds.center;join.size=collider.sharedMesh.bounds.size;}}}
void OnEnable(){live.Add(this);layoutChanged=true;}
/// <summary>
/// Clearing wasPresent makes ShowConnection fall back to the unlinked finish, and the ticket bump
/// discards any capacity reply still in flight for this part.
/// </summary>
void OnDisable(){live.Remove(this);wasPresent=wasOwner=false;ShowConnection();layoutChanged=true;ResetConfirmation();}
/// <summary>
/// Setting requestedAt to negative infinity makes the next ConfirmedCapacity call send a request at
/// once instead of waiting out the 2 s gap.
/// </summary>
void ResetConfirmation(){request++;confirmed=0;requestedAt=float.NegativeInfinity;}
/// <summary>
/// A layout change is any part appearing or vanishing, or a change in ZDO id, exact position, kind
/// or tier. Only parts with a valid view enter nodes, so Resolve never sees unloaded pieces.
/// </summary>
internal static void Refresh(){nodes.Clear();foreach(var part in live){bool present=part.view&&part.view.IsValid();if(part.wasPresent!=present)layoutChanged=true;part.wasPresent=present;if(!present)continue;var id=part.view.GetZDO().m_uid;var node=part.State;var p=part.transform.position;if(node.Id!=id.ID||node.User!=id.UserID||node.X!=p.x||node.Y!=p.y||node.Z!=p.z||(int)node.Part!=part.kind||node.Tier!=part.tier)layoutChanged=true;node.User=id.UserID;node.Id=id.ID;node.X=p.x;node.Y=p.y;node.Z=p.z;node.Part=(Part)part.kind;node.Tier=part.tier;nodes.Add(node);}
// A new layout can change every heart's rows, so pending drops computed for the old rows are
// cancelled and all outstanding capacity confirmations are voided before resolving.
if(layoutChanged){VaultCapacity.CancelPending();foreach(var part in live)if(part.Box)part.ResetConfirmation();Network.Resolve(nodes);layoutChanged=false;}
// The owner trusts the freshly resolved State.Rows, while other clients show the owner's saved
// rows and fall back to State.Rows until one is written. On gaining ownership, Container.Load is
// called before resizing.
foreach(var part in live){if(part.kind==(int)Part.Module)part.ShowConnection();if(!part.Box||!part.view||!part.view.IsValid())continue;var inv=part.Box.GetInventory();if(inv==null)continue;var record=part.view.GetZDO();var owner=part.view.IsOwner();if(owner!=part.wasOwner)part.ResetConfirmation();int rows=owner?part.State.Rows:record.GetInt(SavedRows,part.State.Rows);if(owner&&!part.wasOwner)VaultCapacity.LoadOwnerState(part.Box);part.wasOwner=owner;
// If the owner holds more items than the local row count shows, or a stack in a row it would
// lose, the height is kept until the server confirms a size, so nothing is moved or dropped on an
// unconfirmed shrink. A confirmed size only ever raises rows here.
if(owner&&(inv.NrOfItems()>rows*inv.GetWidth()||inv.GetAllItems().Exists(item=>item.m_gridPos.y>=rows))){int confirmedRows=part.ConfirmedCapacity(record);if(confirmedRows<=0)continue;rows=Math.Max(rows,confirmedRows);}part.Box.m_height=rows;VaultCapacity.Resize(part.Box,inv,rows,owner);if(owner&&record.GetInt(SavedRows,-1)!=rows)record.Set(SavedRows,rows);}}
/// <summary>
/// Returns 0 for "not known yet"; callers then skip the resize for this pass.
/// </summary>
int ConfirmedCapacity(ZDO record){if(!ZNet.instance)return 0;
// The server answers from WorldVaults directly. A client uses a reply only if it came within 4 s
// of its request, and re-asks at most every 2 s. Example: asked at t=10, answered by t=10.75, so
// that Refresh uses it; if the next check is at t=14.2, the reply is stale and a new request with
// a higher ticket goes out.
if(ZNet.instance.IsServer())return WorldVaults.Rows(record);if(confirmed>0&&Time.unscaledTime-requestedAt<4){int rows=confirmed;confirmed=0;return rows;}if(Time.unscaledTime-requestedAt>2&&ZNet.instance.GetServerPeer()!=null){requestedAt=Time.unscaledTime;confirmed=0;ZRoutedRpc.instance.InvokeRoutedRPC("Runevault_CheckCapacity",record.m_uid,++request);}return 0;}
/// <summary>
/// The reply is ignored unless it carries the current ticket, this client still owns the view, and
/// the rows lie within BaseRows to MaxRows.
/// </summary>
internal void AcceptRows(int ticket,int rows){if(ticket==request&&view&&view.IsOwner()&&rows>=Rules.BaseRows&&rows<=Rules.MaxRows)confirmed=rows;}

/// <summary>
/// Without a live inventory, the heart capacity falls back to the resolved rows, never below
/// BaseRows, times Rules.Width.
/// </summary>
internal string Detail(){var n=State;if(kind==(int)Part.Heart){var inventory=Box?Box.GetInventory():null;int capacity=inventory!=null?inventory.GetWidth()*inventory.GetHeight():Math.Max(Rules.BaseRows,n.Rows)*Rules.Width;
return n.Count+(n.Count==1?" linked module":" linked modules")+"  ·  Capacity "+capacity+"/"+Rules.MaxSlots+" slots"+(inventory==null?"":"\n"+VaultCapacity.UsageText(VaultCapacity.UsedSlots(inventory),capacity));}
// Any kind other than heart or module gets the retired-seal text.
if(kind==(int)Part.Module)return n.Heart==null?"Disconnected  ·  place within 3 m of a heart or linked module":Rules.Tiers[tier].Name+"  ·  +"+(Rules.Tiers[tier].Rows*Rules.Width)+" slots";return "Retired seal. Dismantle to recover its materials.";}
}

public sealed class ModuleLabel:MonoBehaviour,Hoverable{public string GetHoverName()=>GetComponent<Piece>().m_name;public string GetHoverText()=>GetHoverName()+"\n"+GetComponent<VaultPart>().Detail();public float GetHoverOffset()=>0;}

/// <summary>
/// Runs after other prefixes and before Container.Awake's own body, so the container starts with
/// the saved row count clamped to BaseRows through MaxRows, or BaseRows when none is saved.
/// </summary>
[HarmonyPatch(typeof(Container),"Awake")][HarmonyPriority(Priority.Last)]
static class RestoreSize{static void Prefix(Container __instance){if(!__instance.GetComponent<VaultPart>())return;var view=__instance.GetComponent<ZNetView>();if(view&&view.IsValid())__instance.m_height=Mathf.Clamp(view.GetZDO().GetInt(VaultPart.SavedRows,Rules.BaseRows),Rules.BaseRows,Rules.MaxRows);}}

/// <summary>
/// Registered on each routed RPC the game creates. The server answers a capacity check with the rows
/// of the heart's ZDO, and the client hands the answer to the loaded part with that ZDO.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc),MethodType.Constructor,new Type[]{typeof(bool)})]
static class CapacityCheck{static void Postfix(ZRoutedRpc __instance){__instance.Register<ZDOID,int>("Runevault_CheckCapacity",(sender,id,ticket)=>{var zdo=ZDOMan.instance.GetZDO(id);if(zdo!=null)__instance.InvokeRoutedRPC(sender,"Runevault_CapacityRows",id,ticket,WorldVaults.Rows(zdo));});
 // A server that cannot find the ZDO sends no reply, so the client simply retries after 2 s. Every
 // loaded part with the matching ZDO id is offered the reply, and AcceptRows filters out stale
 // tickets.
 __instance.Register<ZDOID,int,int>("Runevault_CapacityRows",(sender,id,ticket,rows)=>{foreach(var part in VaultPart.LoadedParts){var view=part.GetComponent<ZNetView>();if(view&&view.IsValid()&&view.GetZDO().m_uid==id)part.AcceptRows(ticket,rows);}});}}

[HarmonyPatch(typeof(Container),"GetHoverText")]
static class ChestLabel{
 /// <summary>
 /// Extra text is only added when CheckAccess passes at the chest's position; otherwise the vanilla
 /// hover text is left unchanged.
 /// </summary>
 static void Postfix(Container __instance,ref string __result){var part=__instance.GetComponent<VaultPart>();if(!part||!PrivateArea.CheckAccess(__instance.transform.position,0,false,false))return;
 // The heart's own name replaces the localized prefab name only when the hover text starts with it
 // exactly (ordinal), so the rest of the vanilla text is kept.
 var heart=HeartNames.Read(__instance);if(heart.Length>0){var prefab=Localization.instance.Localize(__instance.m_name);if(__result.StartsWith(prefab,StringComparison.Ordinal))__result=heart+__result.Substring(prefab.Length);}
 __result=__result+"\n"+part.Detail();}}

/// <summary>
/// True for no piece, non-vault pieces and tier 0; higher tiers need their tier's global key, and
/// with no ZoneSystem they are refused.
/// </summary>
static class Unlock{public static bool Allows(Piece piece)=>!piece||!piece.GetComponent<VaultPart>()||piece.GetComponent<VaultPart>().tier==0||ZoneSystem.instance&&ZoneSystem.instance.GetGlobalKey(Rules.Tiers[piece.GetComponent<VaultPart>().tier].Key);}
/// <summary>
/// The postfix can only turn an allowed recipe into a refused one, never the reverse.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.HaveRequirements),new Type[]{typeof(Piece),typeof(Player.RequirementMode)})]
static class RecipeGate{static void Postfix(Piece piece,ref bool __result){if(__result)__result=Unlock.Allows(piece);}}
/// <summary>
/// A blocked placement skips the original method, returns false and shows the tier's boss in a
/// centre message.
/// </summary>
[HarmonyPatch(typeof(Player),"TryPlacePiece")]
static class BuildGate{static bool Prefix(Player __instance,Piece piece,ref bool __result){if(Unlock.Allows(piece))return true;var tier=Rules.Tiers[piece.GetComponent<VaultPart>().tier];__instance.Message(MessageHud.MessageType.Center,"Defeat "+tier.Boss+" to build this upgrade.",0,null,false);__result=false;return false;}}
static class VaultArt{
 static Mesh body,lid,mallet;static Material finish;static Sprite hammerIcon,heartIcon;static Mesh[] moduleModels,moduleCollisions;static Texture2D moduleIcons,runeMask,timberSurface,metalSurface;
 static readonly string[] moduleArt={"wood","bronze","iron","silver","blackmetal","eitr","flametal","bloodgold"};
 /// <summary>
 /// A missing embedded resource throws, so a broken art bundle fails loudly instead of leaving null
 /// meshes.
 /// </summary>
 static Stream Resource(string name)=>typeof(VaultArt).Assembly.GetManifestResourceStream("Runevault.Art."+name)??throw new InvalidDataException("Missing Runevault art resource "+name);
 static Mesh ReadMesh(BinaryReader reader,string name)
 {
  // Mesh record layout: vertex count and index count as Int32, then per vertex eight floats
  // (position, normal, UV), then UInt16 indices.
  int vertexCount=reader.ReadInt32(),indexCount=reader.ReadInt32();
  // The 65535 vertex cap matches the 16-bit indices read below; the index count must describe
  // whole triangles.
  if(vertexCount<3||vertexCount>65535||indexCount<3||indexCount>300000||indexCount%3!=0)throw new InvalidDataException("Invalid Runevault mesh dimensions for "+name);
  var vertices=new Vector3[vertexCount];var normals=new Vector3[vertexCount];var uvs=new Vector2[vertexCount];
  for(int i=0;i<vertexCount;i++)
  {
   vertices[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
   normals[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
   uvs[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
  }
  var triangles=new int[indexCount];
  // Each index is checked against the vertex count before the Mesh is built, so a corrupt record
  // throws instead of producing a bad mesh.
  for(int i=0;i<indexCount;i++){triangles[i]=reader.ReadUInt16();if(triangles[i]>=vertexCount)throw new InvalidDataException("Invalid mesh index for "+name);}
  var mesh=new Mesh{name=name,vertices=vertices,normals=normals,uv=uvs,triangles=triangles};mesh.RecalculateBounds();mesh.RecalculateTangents();return mesh;
 }
 static Texture2D Texture(string name,bool mipmaps,bool linear=false)
 {
  // The 2×2 size is a placeholder that LoadImage replaces. Pass linear as true for data maps such
  // as metallic surfaces so they are not colour-corrected.
  var texture=new Texture2D(2,2,TextureFormat.RGBA32,mipmaps,linear){name="Runevault "+name,filterMode=mipmaps?FilterMode.Trilinear:FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
  using(var stream=Resource(name+".png"))using(var output=new MemoryStream()){stream.CopyTo(output);if(!texture.LoadImage(output.ToArray(),true))throw new InvalidDataException("Invalid Runevault texture "+name);}
  return texture;
 }
 static Sprite Icon(string name)
 {
  var source=Texture(name,false);
  var icon=Sprite.Create(source,new Rect(0,0,source.width,source.height),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect);icon.name="Runevault "+name+" icon";return icon;
 }
 static void Load(Material original)
 {
  // The shared finish is built once; later hearts reuse the meshes, icons and material.
  if(finish)return;
  // The three meshes are read in a fixed order after the header check: body, lid, then mallet.
  using(var reader=new BinaryReader(Resource("models.rvmesh"))){if(reader.ReadUInt32()!=0x314D5652u)throw new InvalidDataException("Invalid Runevault mesh header");body=ReadMesh(reader,"Runevault strongbox");lid=ReadMesh(reader,"Runevault barrel lid");mallet=ReadMesh(reader,"Runevault forgehammer");}
  hammerIcon=Icon("hammer");heartIcon=Icon("heart");
  var material=new Material(original.shader){name="Runevault silver and runewood"};
  material.mainTexture=Texture("albedo",true);if(material.HasProperty("_Color"))material.color=Color.white;
  // Each property is set only if the copied shader has it, so an unexpected shader still yields a
  // usable textured material.
  if(material.HasProperty("_MetallicTex")){material.SetTexture("_MetallicTex",Texture("surface",true,true));material.SetFloat("_Metallic",1);material.SetFloat("_Glossiness",.48f);material.SetFloat("_MetallicAlphaGloss",1);material.SetColor("_MetalColor",Color.white);material.EnableKeyword("_METALLICGLOSSMAP");}
  if(material.HasProperty("_EmissionMap")){material.SetTexture("_EmissionMap",Texture("emission",true));material.SetColor("_EmissionColor",Color.white*1.9f);material.EnableKeyword("_EMISSION");}
  finish=material;
 }
 static void Replace(Transform model,Mesh mesh){model.GetComponent<MeshFilter>().sharedMesh=mesh;model.GetComponent<MeshRenderer>().sharedMaterial=finish;}
 internal static void ApplyHeart(GameObject heart,Container chest,Piece piece)
 {
  // Skipped on a headless process (Null graphics device), where there is nothing to render.
  if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return;
  var model=heart.transform.Find("New/ironchest");Load(model.GetComponent<MeshRenderer>().sharedMaterial);
  var closed=chest.m_closed.transform;var open=chest.m_open.transform;Replace(model,body);Replace(closed,lid);Replace(open,lid);
  // The open lid is rotated 64° about X around the hinge point, not around its own origin: adding
  // hinge − R·hinge (scaled and rotated into the parent) keeps the hinge fixed while the rest of
  // the lid swings.
  var hinge=new Vector3(0,.758f,.485f);var toward=Quaternion.AngleAxis(64,Vector3.right);open.localRotation=closed.localRotation*toward;open.localScale=closed.localScale;open.localPosition=closed.localPosition+closed.localRotation*Vector3.Scale(closed.localScale,hinge-toward*hinge);piece.m_icon=heartIcon;
 }
 internal static void ApplyHammer(GameObject hammer,ItemDrop drop)
 {
  if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return;
  Replace(hammer.transform.Find("attach/hammer"),mallet);drop.m_itemData.m_shared.m_icons=new[]{hammerIcon};
 }
 static Mesh[] ReadModuleSet(string file)
 {
  // Each module file holds one mesh per moduleArt entry in that order, so the arrays are indexed
  // by tier (0 to 7).
  using(var reader=new BinaryReader(Resource("modules/"+file+".rvmesh"))){if(reader.ReadUInt32()!=0x314D5652u)throw new InvalidDataException("Invalid module mesh header");var meshes=new Mesh[moduleArt.Length];for(int i=0;i<meshes.Length;i++)meshes[i]=ReadMesh(reader,"Runevault "+moduleArt[i]+" "+file);return meshes;}
 }
 internal static void ApplyModule(GameObject module,Piece piece,int tier)
 {
  // Collision meshes load even when nothing is rendered, since placement and physics need the
  // collider on headless processes too.
  var collider=module.GetComponentInChildren<MeshCollider>(true);if(moduleCollisions==null)moduleCollisions=ReadModuleSet("collision");
  collider.convex=false;collider.sharedMesh=moduleCollisions[tier];
  if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return;
  if(moduleModels==null){moduleModels=ReadModuleSet("modules");moduleIcons=Texture("modules/icons",false);runeMask=Texture("modules/runes",true);timberSurface=Texture("modules/timber-surface",true,true);metalSurface=Texture("modules/metal-surface",true,true);}
  var renderer=collider.GetComponent<MeshRenderer>();
  // Copies finish, so ApplyHeart's Load must already have built it.
  var material=new Material(finish){name=Rules.Tiers[tier].Name+" Runevault finish"};
  material.mainTexture=Texture("modules/"+moduleArt[tier],true);
  material.SetTexture("_MetallicTex",tier==0?timberSurface:metalSurface);material.SetFloat("_Metallic",tier==0?.06f:.48f);material.SetFloat("_Glossiness",tier==0?.16f:.31f);material.SetFloat("_MetallicAlphaGloss",.42f);
  // The unlinked finish has black emission, so the rune mask stays dark until ShowConnection swaps
  // in the linked copy below.
  material.SetTexture("_EmissionMap",runeMask);material.SetColor("_EmissionColor",Color.black);
  collider.GetComponent<MeshFilter>().sharedMesh=moduleModels[tier];renderer.sharedMaterial=material;
  var lit=new Material(material){name=Rules.Tiers[tier].Name+" Runevault linked finish"};lit.SetColor("_EmissionColor",new Color(.86f,1.48f,1.45f));
  var part=module.GetComponent<VaultPart>();part.runeSurface=renderer;part.unlinkedFinish=material;part.linkedFinish=lit;
  var originalSurface=module.transform.Find("floor_2x2_snow");if(originalSurface)originalSurface.GetComponent<MeshFilter>().sharedMesh=null;var group=collider.GetComponentInParent<LODGroup>(true);if(group)group.RecalculateBounds();
  // The icon sheet is 4 columns by 2 rows of 128 px, with origin bottom-left: tiers 0–3 sit in the
  // upper row. Example: tier 5 gives x=128, y=0; tier 2 gives x=256, y=128.
  var icons=new Rect((tier%4)*128,(1-tier/4)*128,128,128);piece.m_icon=Sprite.Create(moduleIcons,icons,new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect);piece.m_icon.name=Rules.Tiers[tier].Name+" Runevault module icon";
 }
}

internal static class VaultCapacity
{
 internal const int DropsPerFrame=6;
 /// <summary>
 /// Maps each vault inventory to its container without keeping either alive; membership is what
 /// IsHeart and the Inventory patches test.
 /// </summary>
 static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory,Container> hearts=new();
 internal static readonly Func<Container,bool> LoadOwnerState=AccessTools.MethodDelegate<Func<Container,bool>>(AccessTools.Method(typeof(Container),"Load"));
 /// <summary>
 /// queued mirrors pending so a container is never enqueued twice.
 /// </summary>
 static readonly Queue<Container> pending=new();static readonly HashSet<Container> queued=new();
 static readonly Action<Inventory,bool,bool> changed=AccessTools.MethodDelegate<Action<Inventory,bool,bool>>(AccessTools.Method(typeof(Inventory),"Changed"));
 internal static bool IsHeart(Inventory inv)=>inv!=null&&hearts.TryGetValue(inv,out _);
 internal static int UsedSlots(Inventory inv)
 {
  int used=0,width=inv.GetWidth(),height=inv.GetHeight();
  // Only items inside the current grid count, so items stranded beyond the rows are not shown as
  // used slots.
  foreach(var item in inv.GetAllItems()){var position=item.m_gridPos;if(position.x>=0&&position.x<width&&position.y>=0&&position.y<height)used++;}
  return used;
 }
 internal static string UsageText(int used,int capacity)=>used+"/"+capacity+" slots used";
 internal static void CancelPending(){pending.Clear();queued.Clear();}
 internal static void Resize(Container box,Inventory inv,int rows,bool owner)
 {
  // Registration happens for owners and non-owners alike, so the Inventory patches apply to every
  // loaded vault.
  if(!IsHeart(inv))hearts.Add(inv,box);
  int width=inv.GetWidth();
  if(inv.GetHeight()!=rows)inv.SetHeight(rows);
  // Only the owner repacks or drops items; other clients only change the grid height.
  if(!owner)return;
  var items=inv.GetAllItems();int capacity=rows*width;
  int visible=0;foreach(var item in items){var s=item.m_gridPos;if(s.y>=0&&s.y<rows&&s.x>=0&&s.x<width)visible++;}
  // Repacking runs only when some item is off-grid and at least one cell is free.
  if(visible<items.Count&&visible<capacity)
  {
   bool[] occupied=new bool[capacity];
   var displaced=new List<ItemDrop.ItemData>();
   foreach(var item in items){var s=item.m_gridPos;if(s.y>=rows||s.y<0||s.x<0||s.x>=width)displaced.Add(item);else occupied[s.y*width+s.x]=true;}
   int next=0;bool moved=false;
   // Displaced items fill free cells in row-major order, sorted by their old row then column.
   // Example: width 8, rows 2, cells 0–5 taken: an item at (3,4) moves to cell 6, i.e. (6,0).
   displaced.Sort((a,b)=>{var c=a.m_gridPos.y.CompareTo(b.m_gridPos.y);return c==0?a.m_gridPos.x.CompareTo(b.m_gridPos.x):c;});
   foreach(var item in displaced)
   {
    while(next<capacity&&occupied[next])next++;
    // Once the grid is full, the remaining displaced items keep their off-grid positions and are
    // left to Drain.
    if(next==capacity)break;
    item.m_gridPos=new Vector2i(next%width,next/width);next++;moved=true;
   }
   if(moved)inv.m_onChanged?.Invoke();
  }
  // Items beyond capacity are queued for dropping rather than dropped here, spreading the work
  // across frames.
  if(items.Count>capacity&&queued.Add(box))pending.Enqueue(box);
 }
 internal static void Drain()
 {
  // While a layout change is pending, nothing is dropped; the next Refresh cancels the queue and
  // recomputes rows first.
  if(pending.Count==0||VaultPart.LayoutChanged)return;
  var box=pending.Dequeue();queued.Remove(box);
  if(!box||!box.IsOwner())return;
  var inv=box.GetInventory();
  int capacity=inv.GetWidth()*box.m_height;var items=inv.GetAllItems();
  int pushed=0;long watch=System.Diagnostics.Stopwatch.GetTimestamp();
  try
  {
   // Works from the end of the list and stops as soon as the count fits. Only items below the
   // visible rows that have a drop prefab are dropped; a failed DropItem is skipped.
   for(int i=items.Count-1;i>=0&&items.Count>capacity;i--)
   {
    var item=items[i];
    if(item.m_gridPos.y<box.m_height||!item.m_dropPrefab)continue;
    var sideways=UnityEngine.Random.insideUnitCircle*.65f;
    var location=box.transform.position+new Vector3(sideways.x,1,sideways.y);
    if(!ItemDrop.DropItem(item,item.m_stack,location,Quaternion.Euler(0,UnityEngine.Random.Range(0,360),0)))continue;
    items.Remove(item);pushed++;
    // Stops after DropsPerFrame drops or about 3 ms (Frequency × 0.003 ticks), whichever comes
    // first.
    if(pushed>=DropsPerFrame||System.Diagnostics.Stopwatch.GetTimestamp()-watch>=System.Diagnostics.Stopwatch.Frequency*.003)break;
   }
  }
  finally{if(pushed>0)changed(inv,false,false);}
  // A container is requeued only if this pass dropped something; one with nothing droppable is
  // queued again by Resize on a later Refresh while it stays over capacity.
  if(pushed>0&&items.Count>capacity&&queued.Add(box))pending.Enqueue(box);
 }
}
[HarmonyPatch(typeof(Container),"UpdateRows")]
static class VaultLoadedRows
{
 static void Postfix(Container __instance)
 {
  // Whatever UpdateRows leaves, a registered vault inventory is set back to the container's
  // m_height chosen by Refresh.
  var inv=__instance.GetInventory();if(VaultCapacity.IsHeart(inv))inv.SetHeight(__instance.m_height);
 }
}
[HarmonyPatch(typeof(Inventory),nameof(Inventory.AddItem),new Type[]{typeof(ItemDrop.ItemData),typeof(Vector2i)})]
static class VaultDepositPosition
{
 static bool Prefix(Inventory __instance,Vector2i pos,ref bool __result)
 {
  // In-grid positions and non-vault inventories fall through to the original method; only an
  // off-grid deposit into a vault is refused.
  if(pos.x>=0&&pos.y>=0&&pos.x<__instance.GetWidth()&&pos.y<__instance.GetHeight())return true;
  if(!VaultCapacity.IsHeart(__instance))return true;
  __result=false;return false;
 }
}
[HarmonyPatch(typeof(Inventory),nameof(Inventory.GetEmptySlots))]
static class VaultEmptySlots
{
 /// <summary>
 /// A negative count is reported as 0 for vault inventories only.
 /// </summary>
 static void Postfix(Inventory __instance,ref int __result){if(__result<0&&VaultCapacity.IsHeart(__instance))__result=0;}
}
[HarmonyPatch(typeof(Inventory),nameof(Inventory.CanAddItem),new Type[]{typeof(ItemDrop.ItemData),typeof(int)})]
static class VaultStackSpace
{
 static void Postfix(Inventory __instance,ItemDrop.ItemData item,int stack,ref bool __result)
 {
  // Only overrides a refusal on a vault that holds more items than cells. There the item is
  // allowed if existing matching stacks have room: stack ≤ 0 means the item's whole stack.
  // Example: 20 items in 16 cells, adding 5 wood, passes if wood stacks have 5 free.
  if(__result||__instance.NrOfItems()<=__instance.GetWidth()*__instance.GetHeight()||!VaultCapacity.IsHeart(__instance))return;
  __result=__instance.FindFreeStackSpace(item.m_shared.m_name,item.m_worldLevel)>=(stack>0?stack:item.m_stack);
 }
}
