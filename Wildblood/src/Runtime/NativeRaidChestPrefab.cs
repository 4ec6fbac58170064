/*
 * Registers a buildable chest piece and animates its lid. Initialize hooks Register onto Jotunn's
 * vanilla-prefabs event. Register clones the game's "piece_chest" donor and hides the donor's
 * visuals and colliders. It then attaches a model loaded from an embedded asset bundle whose
 * SHA-256 must match a fixed value, and adds the result to the Hammer table disabled. Tick later
 * decides whether players may build the piece, and Shutdown removes the event hook.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace ZalraRia.Wildblood.Runtime;

internal static class NativeRaidChestPrefab
{
    internal const string PrefabName = "mw_raid_chest";
    /// <summary>
    /// The clone held after a successful Register. Unity's overloaded null check makes Registered
    /// false until then, or once the object is destroyed.
    /// </summary>
    private static GameObject prefab;
    private static bool initialized;

    internal static bool Registered => prefab;

    internal static void Initialize()
    {
        // The flag stops a second call from subscribing Register twice.
        if (initialized) return;
        initialized = true;
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    internal static void Shutdown()
    {
        if (!initialized) return;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        initialized = false;
    }

    internal static void Tick()
    {
        // This is recomputed on every call, so the piece can be built only while every condition
        // holds. Missing settings count as disabled.
        if (prefab) prefab.GetComponent<Piece>().m_enabled = Plugin.Running && WildbloodModules.ProductActive(out _) &&
            (Plugin.Settings?.Get<bool>(Config.WildbloodSettings.General.Enabled) ?? false) &&
            !NativeRaidAdmission.SourcePresent;
    }

    private static void Register()
    {
        // Once a prefab is held, later raises of the event return here.
        if (prefab) return;
        // These are declared outside the try so that catch and finally can release whatever was
        // created before a failure.
        AssetBundle bundle = null;
        GameObject model = null;
        Material forgedMaterial = null;
        try
        {
            bool linux = Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxServer;
            // Any other platform throws here, so the catch logs the error and prefab stays null.
            if (!linux && Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsServer)
                throw new System.PlatformNotSupportedException("Original raid chest requires the retained Windows or Linux bundle.");
            // The resource name and the expected hash both depend on the platform. The expected
            // value is uppercase hex, the same form the comparison below produces.
            string key = "Wildblood.raids." + (linux ? "linux" : "windows") + ".bundle", expected = linux ? "ADFBF0A6125237B0A4CA576AD74A4F26D5E3E48764F48730090EB5BDE0E96475" : "B5B33712B3E4C7B04CAE798B9A898A13E9035C8AB7180F6F85B1587464A76F8A";
            byte[] data;
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(key) ?? throw new InvalidDataException("Missing original chest resource: " + key))
            using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); data = memory.ToArray(); }
            // BitConverter yields uppercase pairs joined by dashes. Stripping the dashes leaves 64
            // characters to compare, and a mismatch stops before anything is loaded.
            using (SHA256 sha = SHA256.Create()) if (System.BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "") != expected) throw new InvalidDataException("Original raid chest bundle identity mismatch.");
            bundle = AssetBundle.LoadFromMemory(data);
            if (!bundle) throw new InvalidDataException("Original chest bundle did not load.");
            string[] names = bundle.GetAllAssetNames();
            // Single throws if no asset name, or more than one, ends with this suffix.
            GameObject modelAsset = bundle.LoadAsset<GameObject>(System.Linq.Enumerable.Single(names, n => n.EndsWith("/mw_raid_chest_model.prefab")));
            Sprite icon = System.Linq.Enumerable.Single(bundle.LoadAssetWithSubAssets<Sprite>(System.Linq.Enumerable.Single(names, n => n.EndsWith("/mw_raid_chest_icon.png"))));
            // The model must carry no scripts and exactly three box colliders.
            if (!modelAsset || !icon || modelAsset.GetComponentsInChildren<MonoBehaviour>(true).Length != 0 || modelAsset.GetComponents<BoxCollider>().Length != 3) throw new InvalidDataException("Original chest asset contract mismatch.");
            GameObject donor = PrefabManager.Instance.GetPrefab("piece_chest"); if (!donor) throw new System.InvalidOperationException("Native chest donor unavailable.");
            // The donor must have exactly one "ironchest" renderer, and that renderer must have
            // exactly one material using the Custom/Piece shader.
            Material donorMaterial = System.Linq.Enumerable.Single(System.Linq.Enumerable.Single(donor.GetComponentsInChildren<MeshRenderer>(true), r => r.name == "ironchest").sharedMaterials, m => m.shader.name == "Custom/Piece");
            model = PrefabManager.Instance.CreateClonedPrefab(PrefabName, donor); if (!model) throw new System.InvalidOperationException("Original raid chest prefab clone unavailable.");
            // The donor's renderers and colliders are turned off before the bundle model is
            // instantiated. Only the bundle model's own colliders therefore stay enabled.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            GameObject visual = Object.Instantiate(modelAsset, model.transform); visual.name = "wildblood_original_chest"; visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity;
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("piece");
            // Copying the donor material keeps the game's shader. The albedo comes from the first
            // mesh renderer in the bundle model.
            forgedMaterial = new Material(donorMaterial) { name = "Wildblood original chest" };
            forgedMaterial.mainTexture = modelAsset.GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture;
            forgedMaterial.mainTextureScale = Vector2.one; forgedMaterial.mainTextureOffset = Vector2.zero;
            // Clearing the extra maps and the keywords below leaves only the albedo texture
            // shaping the surface.
            foreach (string property in new[] { "_BumpMap", "_NormalMap", "_MetallicGlossMap", "_OcclusionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap", "_EmissionMap", "_StyleTex" }) if (forgedMaterial.HasProperty(property)) forgedMaterial.SetTexture(property, null);
            foreach (string property in new[] { "_UseGlossmap", "_Metallic", "_Style" }) if (forgedMaterial.HasProperty(property)) forgedMaterial.SetFloat(property, 0);
            if (forgedMaterial.HasProperty("_Glossiness")) forgedMaterial.SetFloat("_Glossiness", .1f);
            if (forgedMaterial.HasProperty("_Color")) forgedMaterial.SetColor("_Color", Color.white);
            if (forgedMaterial.HasProperty("_EmissionColor")) forgedMaterial.SetColor("_EmissionColor", Color.black);
            forgedMaterial.DisableKeyword("_NORMALMAP"); forgedMaterial.DisableKeyword("_METALLICGLOSSMAP"); forgedMaterial.DisableKeyword("_EMISSION");
            // Every renderer in the new model shares this single material.
            foreach (MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = forgedMaterial;
            // The open and closed visuals are cleared because the donor's objects are hidden.
            // NativeRaidChestLid animates the lid instead.
            Container container = model.GetComponent<Container>(); container.m_name = "Raid chest"; container.m_open = container.m_closed = null;
            // All three wear states point at the same model, so damage never swaps in a different
            // mesh.
            WearNTear wear = model.GetComponent<WearNTear>(); wear.m_new = wear.m_worn = wear.m_broken = visual; wear.m_wet = null; wear.m_fragmentRoots = null;
            // The piece starts unbuildable until Tick enables it.
            Piece piece = model.GetComponent<Piece>(); piece.m_name = "Raid chest"; piece.m_description = "A chest for a host-started paid raid. Store Coins here, then use wildblood_raid start."; piece.m_icon = icon; piece.m_enabled = false;
            model.AddComponent<NativeRaidChestLid>();
            if (!PieceManager.Instance.AddPiece(new CustomPiece(model, false, new PieceConfig { PieceTable = "Hammer", Enabled = false, AllowedInDungeons = piece.m_allowedInDungeons }))) throw new System.InvalidOperationException("Original raid chest piece registration rejected.");
            // Nulling the locals hands ownership to prefab. In finally, Unload(false) frees the
            // bundle while keeping the icon, texture and instantiated objects it produced.
            prefab = model; model = null; forgedMaterial = null; Plugin.NativeLogger?.LogInfo("Registered original raid chest; native recipe, access, inventory, wear and save behavior retained.");
        }
        catch (System.Exception ex) { if (model) Object.Destroy(model); if (forgedMaterial) Object.Destroy(forgedMaterial); Plugin.NativeLogger?.LogError("Original raid chest registration failed: " + ex); }
        finally { if (bundle) bundle.Unload(false); }
    }
}

internal sealed class NativeRaidChestLid : MonoBehaviour
{
    private Container chest;
    private ZNetView view;
    private Transform lid;

    /// <summary>
    /// If the lid path is missing from the model, lid stays null and Update does nothing.
    /// </summary>
    private void Awake()
    {
        chest = GetComponent<Container>();
        view = GetComponent<ZNetView>();
        lid = transform.Find("wildblood_original_chest/model/lid");
    }

    private void Update()
    {
        if (!chest || !lid || !view || !view.IsValid()) return;
        // The owner reads the container's local state. Other peers read the synced in-use value,
        // where 1 means open.
        bool open = view.IsOwner() ? chest.IsInUse() : view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        // The lid turns at up to 300 degrees per second, so swinging between 0 and -100 takes
        // about a third of a second.
        lid.localRotation = Quaternion.RotateTowards(lid.localRotation, Quaternion.Euler(open ? -100 : 0, 0, 0), 300 * Time.deltaTime);
    }
}
