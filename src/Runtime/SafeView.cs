/*
 * Builds the networked safe prefab and presents each spawned safe on this client. Each live view
 * joins a static registry that Find and LocalActive search by network id. Every frame a view reads
 * the safe's state from SafeNetworking and turns it into trigger availability, hover and scan
 * texts, decoder loop audio, one-shot sounds on mode changes and the door angle. Retiring hides a
 * view at once and queues it. A flush destroys it once its object is no longer spawned, its
 * manager has stopped listening, or the server has despawned it.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
namespace IndustrialGoldSafe.Runtime;public sealed class SafeView:MonoBehaviour{static readonly HashSet<SafeView> views=new();private NetworkObject net;private NetworkManager owningManager;private InteractTrigger trigger;private Transform hinge;private GameObject mountedDecoder;private AudioSource decoderLoop;private ScanNodeProperties scanNode;private float doorAngle;private bool hasAudioState;private IndustrialGoldSafe.Core.SafeMode audioMode;private bool retirementRequested;private static readonly HashSet<SafeView> retiring=new();
/// <summary>
/// Each mesh gets a non-convex MeshCollider sharing its mesh, and a carving box obstacle keeps
/// navigation out of the body.
/// </summary>
internal static GameObject BuildPrefab(AssetBundle bundle)
{var source=bundle.LoadAsset<GameObject>("assets/generated/industrialsafeart.prefab");if(source==null)throw new InvalidOperationException("IndustrialSafeArt prefab missing from bundle.");var root=LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("IndustrialGoldSafe.NetworkSafe.v1");var model=UnityEngine.Object.Instantiate(source,root.transform);model.name="IndustrialSafeArt";model.transform.localPosition=Vector3.zero;model.transform.localRotation=Quaternion.identity;ApplyMaterials(bundle,model);foreach(var f in model.GetComponentsInChildren<MeshFilter>(true))if(f.sharedMesh!=null){var c=f.gameObject.AddComponent<MeshCollider>();c.sharedMesh=f.sharedMesh;c.convex=false;}
var obstacle=root.AddComponent<UnityEngine.AI.NavMeshObstacle>();obstacle.shape=UnityEngine.AI.NavMeshObstacleShape.Box;obstacle.center=new Vector3(0,.65f,.12f);obstacle.size=new Vector3(.9f,1.3f,.945f);obstacle.carving=true;
// Falls back to layer 9 when no layer named InteractableObject exists.
var trigObj=new GameObject("UnlockTrigger");trigObj.transform.SetParent(root.transform,false);trigObj.transform.localPosition=new Vector3(0,.73f,.64f);int interactable=LayerMask.NameToLayer("InteractableObject");trigObj.layer=interactable>=0?interactable:9;trigObj.tag="InteractTrigger";trigObj.AddComponent<BoxCollider>().size=new Vector3(.79f,1.14f,.1f);
// Each non-public UnityEvent field of the new InteractTrigger that is still null receives a fresh
// instance, so raising those events finds an object.
var trigger=trigObj.AddComponent<InteractTrigger>();foreach(var f in typeof(InteractTrigger).GetFields(System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)){if(typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(f.FieldType)&&f.GetValue(trigger)==null)f.SetValue(trigger,Activator.CreateInstance(f.FieldType));}trigger.interactable=true;trigger.holdInteraction=false;trigger.specialCharacterAnimation=false;trigger.isLadder=false;trigger.touchTrigger=false;trigger.triggerOnce=false;trigger.RandomChanceTrigger=false;trigger.disableTriggerMesh=false;trigger.oneHandedItemAllowed=true;trigger.twoHandedItemAllowed=true;trigger.interactCooldown=true;trigger.cooldownTime=.25f;trigger.hoverTip="Unlock safe : [E]";trigger.disabledHoverTip="Syncing safe...";trigger.holdTip="";
SafeScanning.Add(root,new Vector3(0,.7f,.35f),new Vector3(.8f,1.1f,.6f),"Industrial safe","Locked");
root.AddComponent<SafeView>();return root;}
/// <summary>
/// Looks up HDRP/Lit by name, then among loaded materials, and throws if neither finds it.
/// ValidateMaterial lets HDRP derive keywords and stencil values, and the stencil is read
/// beforehand so the log can show before and after.
/// </summary>
private static void ApplyMaterials(AssetBundle bundle,GameObject model)
{var shader=Shader.Find("HDRP/Lit");if(shader==null)foreach(var candidate in Resources.FindObjectsOfTypeAll<Material>())if(candidate!=null&&candidate.shader!=null&&candidate.shader.name=="HDRP/Lit"){shader=candidate.shader;break;}
if(shader==null)throw new InvalidOperationException("Game HDRP/Lit shader was not found; refusing to spawn a pink safe.");var material=new Material(shader){name="IndustrialGoldSafe.HDRP"};material.SetTexture("_BaseColorMap",bundle.LoadAsset<Texture2D>("assets/source/safe_basecolor_512.png"));material.SetTexture("_MaskMap",bundle.LoadAsset<Texture2D>("assets/generated/safe_maskmap_512.png"));material.SetColor("_BaseColor",Color.white);material.SetFloat("_Metallic",1);material.SetFloat("_Smoothness",1);material.SetFloat("_SmoothnessRemapMin",0);material.SetFloat("_SmoothnessRemapMax",1);material.SetFloat("_SurfaceType",0);material.SetFloat("_MaterialID",1);material.SetFloat("_NormalMapSpace",0);var stencil=material.GetInt("_StencilRefGBuffer");
if(!UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material))throw new InvalidOperationException("HDRP could not validate the safe's Lit material.");
foreach(var r in model.GetComponentsInChildren<Renderer>(true)){r.sharedMaterial=material;r.renderingLayerMask=1u;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;r.receiveShadows=true;r.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.BlendProbes;r.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;}
SafePlugin.Log.LogInfo($"Safe HDRP material validated: GBuffer stencil {stencil}->{material.GetInt("_StencilRefGBuffer")}, mask={material.IsKeywordEnabled("_MASKMAP")}, tangentNormals={material.IsKeywordEnabled("_NORMALMAP_TANGENT_SPACE")}, world light layer=1.");}
private void Awake()
{net=GetComponent<NetworkObject>();trigger=GetComponentInChildren<InteractTrigger>(true);scanNode=GetComponentInChildren<ScanNodeProperties>(true);hinge=transform.Find("IndustrialSafeArt/SAFE_ROOT/Door_Hinge_Pivot");
// Replacing onInteract leaves only this listener. It acts only for the local player on a spawned
// safe: a held decoder sends a decoder request with its id, anything else sends a start request.
if(trigger!=null){AssignHoverIcon();trigger.onInteract=new();trigger.onInteract.AddListener(player=>{if(net!=null&&net.IsSpawned&&GameNetworkManager.Instance!=null&&player==GameNetworkManager.Instance.localPlayerController){if(DecoderItems.IsHeldDecoder(player,out var decoderId))SafeNetworking.RequestDecoder(net.NetworkObjectId,decoderId);else SafeNetworking.RequestStart(net.NetworkObjectId);}});}}
private void OnEnable(){
    // Reset so the first Update records the mode silently instead of playing a change sound.
    hasAudioState=false;
    // A retiring view stays out of the registry even if enabled again.
    if(!retirementRequested)views.Add(this);
}
private void OnDisable(){StopDecoderAudio();views.Remove(this);}
private void OnDestroy(){StopDecoderAudio();views.Remove(this);retiring.Remove(this);}
private void StopDecoderAudio(){SafeAudio.StopLoop(decoderLoop);decoderLoop=null;}
private void Update()
{if(net==null||!net.IsSpawned||trigger==null){StopDecoderAudio();return;}
     // Cached so RetireWorldObjects can tell which session owned this safe.
     if(owningManager==null)owningManager=net.NetworkManager;
    AssignHoverIcon();
    if(!SafeNetworking.TryGetState(net.NetworkObjectId,out var state)){trigger.interactable=false;trigger.disabledHoverTip="Syncing safe...";StopDecoderAudio();return;}
    DecoderItems.ObserveMount(state);
    if(state.DecoderObjectId!=ulong.MaxValue&&mountedDecoder==null&&hinge!=null)mountedDecoder=DecoderItems.CreateMountedArt(hinge);
    var heldDecoder=DecoderItems.IsHeldDecoder(GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null,out _);
    // Open on a Locked safe, or on a Jammed one while the local player holds a decoder; other
    // modes show the disabled tip.
    trigger.interactable=state.Mode==IndustrialGoldSafe.Core.SafeMode.Locked||(state.Mode==IndustrialGoldSafe.Core.SafeMode.Jammed&&heldDecoder);
    var network=Unity.Netcode.NetworkManager.Singleton;
    // The loop plays only while decoding and before DecodeDeadline on the server clock. A new loop
    // is started with the non-negative time already elapsed since DecodeStartedAt, and an existing
    // one is refreshed.
    if(state.Mode==IndustrialGoldSafe.Core.SafeMode.Decoding&&network!=null&&network.IsListening&&network.ServerTime.Time<state.DecodeDeadline){if(decoderLoop==null)decoderLoop=SafeAudio.StartDecoderLoop(hinge!=null?hinge:transform,Math.Max(0,network.ServerTime.Time-state.DecodeStartedAt));else SafeAudio.RefreshDecoderLoop(decoderLoop);}
    else StopDecoderAudio();
    // Only a change seen after the first state plays a sound: Open plays the completion sound and
    // Jammed plays the jam sound.
    if(hasAudioState&&state.Mode!=audioMode){if(state.Mode==IndustrialGoldSafe.Core.SafeMode.Open)SafeAudio.WorldCompletion(transform.position);else if(state.Mode==IndustrialGoldSafe.Core.SafeMode.Jammed)SafeAudio.World(SafeSound.Jam,transform.position,1f);} 
    audioMode=state.Mode;
    hasAudioState=true;
    // Failed, Expired and Locked all read as Locked.
    if(scanNode!=null)scanNode.subText=state.Mode==IndustrialGoldSafe.Core.SafeMode.Open?"Opened":state.Mode==IndustrialGoldSafe.Core.SafeMode.Jammed?"Jammed":state.Mode==IndustrialGoldSafe.Core.SafeMode.Decoding?"Decoding":state.Mode==IndustrialGoldSafe.Core.SafeMode.Active?"In use":"Locked";
    trigger.hoverTip=heldDecoder?"Attach decoder : [E]":"Unlock safe : [E]";
    // The countdown rounds up, so deadline 100 at server time 93.4 shows 7s; without a
    // NetworkManager it counts from DecodeStartedAt. The operator of an Active safe sees no tip,
    // and Jammed, Failed and Expired get the permanently locked text.
    trigger.disabledHoverTip=state.Mode==IndustrialGoldSafe.Core.SafeMode.Decoding?"Decoding... "+Mathf.CeilToInt((float)Math.Max(0,state.DecodeDeadline-(Unity.Netcode.NetworkManager.Singleton!=null?Unity.Netcode.NetworkManager.Singleton.ServerTime.Time:state.DecodeStartedAt)))+"s":state.Mode==IndustrialGoldSafe.Core.SafeMode.Active?(Unity.Netcode.NetworkManager.Singleton!=null&&state.OperatorClientId==Unity.Netcode.NetworkManager.Singleton.LocalClientId?"":"Safe in use"):state.Mode==IndustrialGoldSafe.Core.SafeMode.Open?"Safe opened":"Safe permanently locked";
    // The door eases toward 105 degrees when Open and back to 0 otherwise, at 130 degrees per
    // second, so a full swing takes about 0.8 s.
    doorAngle=Mathf.MoveTowards(doorAngle,state.Mode==IndustrialGoldSafe.Core.SafeMode.Open?105:0,Time.deltaTime*130);if(hinge!=null)hinge.localRotation=Quaternion.Euler(0,doorAngle,0);
}
/// <summary>
/// Repeated each frame because the local player may not exist at Awake; an icon once set is kept.
/// </summary>
private void AssignHoverIcon(){if(trigger==null||trigger.hoverIcon!=null||GameNetworkManager.Instance==null)return;var local=GameNetworkManager.Instance.localPlayerController;if(local!=null&&local.grabItemIcon!=null)trigger.hoverIcon=local.grabItemIcon;}
internal static bool Find(ulong id,out SafeView result){foreach(var view in views){if(view!=null&&view.net!=null&&view.net.IsSpawned&&view.net.NetworkObjectId==id){result=view;return true;}}result=null;return false;}
internal static void RetireObject(NetworkObject safe)
{
    if(safe==null||safe.gameObject==SafePlugin.Prefab)return;
    var view=safe.GetComponent<SafeView>();
    if(view!=null)view.Retire();
}
internal static void RetireWorldObjects(NetworkManager previousManager)
{
    // FindObjectsOfTypeAll includes inactive objects and assets, and the scene check keeps only
    // instances placed in a scene.
    foreach(var view in UnityEngine.Resources.FindObjectsOfTypeAll<SafeView>())
    {
        if(view==null||view.gameObject==SafePlugin.Prefab||!view.gameObject.scene.IsValid())continue;
        var network=view.net!=null?view.net:view.GetComponent<NetworkObject>();
        var owner=view.owningManager!=null?view.owningManager:network!=null?network.NetworkManager:null;
        // A safe still spawned under a manager other than previousManager is kept; a null
        // previousManager retires every scene instance.
        if(previousManager!=null&&network!=null&&network.IsSpawned&&owner!=null&&owner!=previousManager)continue;
        view.Retire();
    }
    FlushRetirements();
}
private void Retire()
{
    // Runs once per view. Renderers, colliders, obstacles and the trigger go off immediately, so
    // the safe vanishes and stops blocking while destruction may still wait on the network.
    if(retirementRequested)return;
    retirementRequested=true;
    StopDecoderAudio();views.Remove(this);
    net=net!=null?net:GetComponent<NetworkObject>();
    if(owningManager==null&&net!=null)owningManager=net.NetworkManager;
    foreach(var renderer in GetComponentsInChildren<Renderer>(true))renderer.enabled=false;
    foreach(var collider in GetComponentsInChildren<Collider>(true))collider.enabled=false;
    foreach(var obstacle in GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(true))obstacle.enabled=false;
    if(trigger!=null)trigger.interactable=false;
    enabled=false;retiring.Add(this);FlushRetirements();
}
internal static void FlushRetirements()
{
    // Iterates a copy because entries are removed inside the loop; destroyed views compare equal
    // to null and are dropped.
    foreach(var view in new List<SafeView>(retiring))
    {
        if(view==null){retiring.Remove(view);continue;}
        var network=view.net;
        var manager=network!=null?network.NetworkManager:null;
        if(network!=null&&network.IsSpawned&&manager!=null&&manager.IsListening)
        {
            // A spawned safe is despawned only by the server, and only when the spawn table maps
            // its id to this exact object. Otherwise, or if Despawn throws, the view stays queued
            // for a later flush.
            if(!manager.IsServer||manager.SpawnManager==null||!manager.SpawnManager.SpawnedObjects.TryGetValue(network.NetworkObjectId,out var serverSafe)||network!=serverSafe)continue;
            try{network.Despawn(true);}
            catch(Exception ex){SafePlugin.Log?.LogWarning("Safe despawn deferred: "+ex.Message);continue;}
        }
        // Reached when the object is not spawned, its manager is not listening, or the server
        // despawned it.
        retiring.Remove(view);
        view.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(view.gameObject);
    }
}

/// <summary>
/// Returns the first registered safe that is Active with the local client as operator, and only
/// while the NetworkManager is listening.
/// </summary>
internal static bool LocalActive(out IndustrialGoldSafe.Core.SafeSnapshot result)
{var manager=Unity.Netcode.NetworkManager.Singleton;if(manager!=null&&manager.IsListening)foreach(var view in views)if(view!=null&&view.net!=null&&view.net.IsSpawned&&SafeNetworking.TryGetState(view.net.NetworkObjectId,out var state)&&state.Mode==IndustrialGoldSafe.Core.SafeMode.Active&&state.OperatorClientId==manager.LocalClientId){result=state;return true;}result=null;return false;}
}
