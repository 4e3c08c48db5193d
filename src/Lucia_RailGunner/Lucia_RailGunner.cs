using DynamicSkinBuilder;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using RuneFoxMods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AddressableAssets;

namespace Lucia_RailGunner
{

    // This attribute is required, and lists metadata for your plugin.
    [BepInEx.BepInPlugin("com.SydeLin.Lucia_RailGunner", "Lucia_RailGunner", "1.0.0")]

    public class Lucia_RailGunnerPlugin : BepInEx.BaseUnityPlugin
    {
        // Modifications
        //Default values that are not assigned inside the modification are only added for reference to see what fields exist an what variables can be given
        private Modification Lucia_raingunnerear_L_001Modification;
        private Modification Lucia_raingunnerearfluff_1_LModification;
        private Modification Lucia_raingunnerear_R_001Modification;
        private Modification Lucia_raingunnerearfluff_1_RModification;
        private Modification Lucia_raingunnerFaceFeeler_LModification;
        private Modification Lucia_raingunnerFaceFeeler_RModification;
        private Modification Lucia_raingunnerTail_1Modification;
        /// <summary>
        /// Keyed by nameToken. This token must equal the Modification.parentSkinToken values and
        /// the token set in LanguageLoadStrings.
        /// </summary>
        public static Dictionary<string, SkinDef> SkinDefs = new Dictionary<string, SkinDef>();
        private static List<Modification> ModificationList = new List<Modification>();
        /// <summary>
        /// Keyed by the model object that currently carries accessories. Destroyed models are
        /// pruned on every Apply.
        /// </summary>
        private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new Dictionary<GameObject, AppliedModifications>();
        /// <summary>
        /// Hook on SkinDef.Apply. The original runs first, so the skin itself is applied before any
        /// accessory is added or removed. The model is tracked per GameObject, so applying a skin
        /// to one model never touches another model's accessories.
        /// </summary>
        private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            //its stupid that Rex can affect lily, so GameObject needs to be more ensured
            orig(self, modelObject);
            // Unity's overloaded null check treats destroyed objects as false. Without this
            // pruning, dead models would stay as keys.
            RemoveInvalidModelObjects();
            ModifiedObjects.TryGetValue(modelObject, out var modifications);

            try
            {
                // Only skins registered in SkinDefs get accessories. Any other skin clears
                // whatever a previous skin left on this model.
                var activeModification = SkinDefs.TryGetValue(self.nameToken, out var mod);

                if (!activeModification)
                {
                    if (modifications != null)
                    {
                        ClearSkinModifications(modelObject, modifications);
                    }
                    return;
                }

                // Accessories are only built when none are recorded for this model. Re-applying
                // the same skin therefore adds no duplicates.
                if (modifications == null)
                {
                    modifications = new AppliedModifications();
                    // The model is recorded before applying. If an exception stops the loop
                    // partway, the accessories already added are still tracked and get cleared on
                    // the next skin change.
                    ModifiedObjects.Add(modelObject, modifications);
                    ApplySkinModifications(self, modelObject, modifications);
                }

            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"An error occured while adding accessories to a skin");
                InstanceLogger.LogError(e);
            }

        }

        private static void RemoveInvalidModelObjects()
        {
            // ToList takes a snapshot of the keys, because the dictionary cannot be changed while
            // its Keys are being enumerated.
            foreach (var key in ModifiedObjects.Keys.Where(el => !el).ToList())
            {
                ModifiedObjects.Remove(key);
            }
        }

        /// <summary>
        /// Removes every accessory from the model and forgets the model. The next matching Apply
        /// will rebuild them from scratch.
        /// </summary>
        private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            // Basemodel modifications need to be removed in, otherwise other modifications of the same type applied afterwards might not work for dynamic bones
            while (modifications.BaseModelModifications.Count != 0)
            {
                // Popping reverses insertion order, which keeps each stored boneIndex valid.
                // Example: A inserts 3 bones at 5, then B inserts 2 bones at 5, which pushes A to
                // 7..9. Removing B first with RemoveRange(5,2) puts A back at 5..7.
                var modification = modifications.BaseModelModifications.Pop();
                clearModification(modification, modelObject, modifications);
            }
            while (modifications.OtherModifications.Count != 0)
            {
                // clearModification removes the entry from OtherModifications, and that removal is
                // what lets this loop end.
                clearModification(modifications.OtherModifications[0], modelObject, modifications);
            }

            // Without this, the next Apply of the skin would find an empty record and add nothing.
            ModifiedObjects.Remove(modelObject);
                
            
        }
        /// <summary>
        /// Each model gets a Copy of the template, so per-model fields (instance, bones, colliders)
        /// are never shared. The copy is shallow, so prefab and dynamicBoneData stay shared and
        /// read-only.
        /// </summary>
        private static void ApplySkinModifications(SkinDef skindef, GameObject modelObject, AppliedModifications modifications)
        {
            var characterModel = modelObject.GetComponent<CharacterModel>();
            
            foreach (var toApply in ModificationList)
            {
                // Only modifications whose parentSkinToken matches the applied skin's nameToken
                // are used.
                if (toApply.parentSkinToken == skindef.nameToken)
                    ApplyModification(modelObject, characterModel, toApply.Copy(), modifications);
            }
        }

        /// <summary>
        /// Instantiates one accessory on the model, optionally adds a DynamicBone, and appends its
        /// renderers to the CharacterModel. Every result is recorded in modifications so it can be
        /// undone.
        /// </summary>
        private static void ApplyModification(GameObject modelObject, CharacterModel characterModel, Modification modification, AppliedModifications modifications)
        {
            // we can always assume this since it is checked before
            string ParentName = modification.parentname;

            // ParentName must exist in the model hierarchy. For base-model accessories it is both
            // the instantiate parent and the anchor for FindBoneIndex.
            Transform newmodel_parent = modelObject.transform.FindChildInTree(ParentName);
            GameObject new_model;
            if (modification.affectsbasemodel)
            {
                // Passing false keeps the prefab's local transform relative to the parent bone.
                new_model = UnityEngine.Object.Instantiate(modification.prefab, newmodel_parent, false);
                new_model.name = Utils.RemoveCloneNaming(new_model.name);
                modification.instance = new_model;
                modification.inst_armature = new_model;
                SkinnedMeshRenderer[] renderers = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
                // Renderer 0's bone list is taken as the layout shared by all base renderers, so
                // at least one base renderer must exist.
                List<Transform> baseModelBones = renderers[0].bones.ToList();
                // new_model does not need to be a game object since only its hierarchy is interesting, so we can use the transform everywhere
                int boneIndex = DynamicSkinHelpers.FindBoneIndex(newmodel_parent, baseModelBones);
                Transform[] newBones =
                DynamicSkinHelpers.BoneArrayBuilder(modification.instance.transform);
                // Example: with 60 bones, index 12 and 4 new bones, the list grows to 64. Entries
                // 12..15 are the new bones and old 12..59 move to 16..63. The stored index and
                // count are what clearModification removes.
                baseModelBones.InsertRange(boneIndex, newBones);
                modification.boneIndex = boneIndex;
                modification.boneCount = newBones.Length;
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    // Every base renderer receives the same layout. Each one gets its own array
                    // from ToArray.
                    renderer.bones = baseModelBones.ToArray();
                }

                // The stack order is what lets ClearSkinModifications undo bone insertions in
                // reverse.
                modifications.BaseModelModifications.Push(modification);
            }
            else
            {
                // Non-base accessories live under the model root. Only their armature is moved
                // onto the named bone, so it follows that bone.
                new_model = GameObject.Instantiate(modification.prefab, modelObject.transform, false);
                new_model.name = Utils.RemoveCloneNaming(new_model.name);

                modification.instance = new_model;


                Transform prefab_armature = DynamicSkinHelpers.GetArmature(new_model);
                // Passing false keeps the armature's local pose under the new parent. It is no
                // longer a child of instance, which is why it is destroyed separately.
                prefab_armature.transform.SetParent(newmodel_parent, false);
                modification.inst_armature = prefab_armature.gameObject;
            }
           

            modification.instance = new_model;
            if (modification.dynamicBoneData != null)
            {
                // For base-model accessories, instance and inst_armature are the same object, so
                // the bone is added to the armature itself.
                DynamicBone skinnedDynamicBone = modification.instance.AddComponent<DynamicBone>();
                modification.inst_dynamicBone = skinnedDynamicBone;
                List<DynamicBoneCollider> permaColliders = new List<DynamicBoneCollider>();


                // adds Dynamic Bone Colliders used in the set
                foreach (DynamicBoneColliderData collider in modification.dynamicBoneData.m_Colliders)
                {
                    // m_parent_name must name a transform in the model. The collider goes onto the
                    // model's own transform, not into the accessory.
                    Transform col_parent = modelObject.transform.FindChildInTree(collider.m_parent_name);

                    var DBColliderInstance = col_parent.gameObject.AddComponent<DynamicBoneCollider>();
                    DBColliderInstance.m_Direction = collider.m_Direction;
                    DBColliderInstance.m_Center = collider.m_Center;
                    DBColliderInstance.m_Bound = collider.m_Bound;
                    DBColliderInstance.m_Radius = collider.m_Radius;
                    DBColliderInstance.m_Height = collider.m_Height;
                    permaColliders.Add(DBColliderInstance);
                }
               
                // This replaces the list the copy shared with its template, so colliders are
                // tracked per model.
                modification.inst_DB_colliders = permaColliders;

                // m_Root is searched only inside this accessory's armature, so it must be a bone
                // of the prefab.
                Transform mod_db_root = modification.inst_armature.transform.FindChildInTree(modification.dynamicBoneData.m_Root);

                skinnedDynamicBone.m_Root = mod_db_root;
                skinnedDynamicBone.m_Damping = modification.dynamicBoneData.m_Damping;
                skinnedDynamicBone.m_DampingDistrib = modification.dynamicBoneData.m_DampingDistrib;
                skinnedDynamicBone.m_Elasticity = modification.dynamicBoneData.m_Elasticity;
                skinnedDynamicBone.m_ElasticityDistrib = modification.dynamicBoneData.m_ElasticityDistrib;
                skinnedDynamicBone.m_Stiffness = modification.dynamicBoneData.m_Stiffness;
                skinnedDynamicBone.m_StiffnessDistrib = modification.dynamicBoneData.m_StiffnessDistrib;
                skinnedDynamicBone.m_Inert = modification.dynamicBoneData.m_Inert;
                skinnedDynamicBone.m_InertDistrib = modification.dynamicBoneData.m_InertDistrib;
                skinnedDynamicBone.m_Radius = modification.dynamicBoneData.m_Radius;
                skinnedDynamicBone.m_RadiusDistrib = modification.dynamicBoneData.m_RadiusDistrib;
                skinnedDynamicBone.m_EndLength = modification.dynamicBoneData.m_EndLength;
                skinnedDynamicBone.m_EndOffset = modification.dynamicBoneData.m_EndOffset;
                skinnedDynamicBone.m_Gravity = modification.dynamicBoneData.m_Gravity;
                skinnedDynamicBone.m_Force = modification.dynamicBoneData.m_Force;
                skinnedDynamicBone.m_Colliders = permaColliders;
                // A fresh list per model, filled only with exclusions found under the root.
                skinnedDynamicBone.m_Exclusions = new List<Transform>();

                foreach (string exclude_name in modification.dynamicBoneData.m_Exclusions)
                {
                    // Missing exclusion names only log a warning and are skipped.
                    Transform exclude_parent = mod_db_root.FindChildInTree(exclude_name);
                    if (exclude_parent != null)
                        skinnedDynamicBone.m_Exclusions.Add(exclude_parent);
                    else
                        Debug.LogWarning("Tried to exclude a transform that could not be found");
                }

                skinnedDynamicBone.m_FreezeAxis = modification.dynamicBoneData.m_FreezeAxis;
            }


            // renderer applying
            var allToAdd = new_model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Grows baseRendererInfos by the number of skinned renderers in the accessory,
            // inactive ones included.
            Array.Resize(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + allToAdd.Length);
            if (allToAdd.Length != 0)
            {
                // Fills the new tail in order. Example: length 5 grown to 7 with 2 renderers. With
                // index 2, slot 5 gets allToAdd[0]; with index 1, slot 6 gets allToAdd[1].
                var index = allToAdd.Length;
                foreach (var SkinRenderer in allToAdd)
                {
                    characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - index] = new RoR2.CharacterModel.RendererInfo
                    {
                        renderer = allToAdd[allToAdd.Length - index],
                        ignoreOverlays = false,
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        defaultMaterial = SkinRenderer.sharedMaterial
                    };
                    index--;
                }
            }

           

            // Every modification, base-model ones included, is listed here. clearModification
            // relies on finding it here to remove it.
            modifications.OtherModifications.Add(modification);
        }

    


        /// <summary>
        /// Undoes one ApplyModification. The colliders and the armature sit outside instance, so
        /// each is destroyed separately.
        /// </summary>
        private static void clearModification(Modification mod, GameObject modelObject, AppliedModifications modifications)
        {
            // mod.instance would be destroyed, but not removed from armatures
            // this unncessarily causes the ragdoll controller to mess up, which leads to issues with ror on rails stage

            if (mod.inst_DB_colliders != null)
            {
                foreach (var collider in mod.inst_DB_colliders)
                {
                    // These colliders live on the model's own transforms and would survive
                    // destroying the accessory.
                    Destroy(collider);
                }
            }
            if (mod.affectsbasemodel)
            {

                SkinnedMeshRenderer[] renderers = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
                List<Transform> boneTransforms = renderers[0].bones.ToList();

                // The index and count must match the current bone layout, which the LIFO order in
                // ClearSkinModifications guarantees.
                boneTransforms.RemoveRange(mod.boneIndex, mod.boneCount);

                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    renderer.bones = boneTransforms.ToArray();
                }
            }


            // Object.Destroy is deferred to the end of the frame, while the bone arrays above
            // change immediately.
            Destroy(mod.inst_dynamicBone);
            // For non-base accessories the armature was re-parented onto the model bone, so
            // destroying instance alone would leave it behind.
            Destroy(mod.inst_armature);
            Destroy(mod.instance);

            // A failed removal is only logged.
            var RemoveWasSuccessful = modifications.OtherModifications.Remove(mod);
            if (!RemoveWasSuccessful)
                InstanceLogger.LogError("Skin Modification was not removed");
        }
        // The Plugin Instance name
        internal static Lucia_RailGunnerPlugin Instance { get; private set; }

        /// <summary>
        /// Null until Start assigns Instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Template for one accessory. Templates hold configuration, and ApplyModification fills
        /// the inst_* fields on per-model copies.
        /// </summary>
        class Modification
        {
            public Modification(string PrefabPath, string ParentName, string BodyName, string ParentSkinToken, bool AffectsBaseModel, AssetBundle assetBundle)
            {
                bodyname = BodyName;
                prefabpath = PrefabPath;
                parentname = ParentName;
                parentSkinToken = ParentSkinToken;
                affectsbasemodel = AffectsBaseModel;
                // Loaded immediately, so the asset bundle must already be loaded when a
                // Modification is constructed. A missing prefab only warns here and fails later at
                // Instantiate.
                prefab = assetBundle.LoadAsset<GameObject>(prefabpath);
                if (prefab == null)
                {
                    Debug.LogWarning("Asset at " + PrefabPath + " was not loaded");
                }
            }
            public string prefabpath;
            public string bodyname;
            public string parentname;
            public UnityEngine.GameObject prefab;
            public bool affectsbasemodel;
            public DynamicBoneData dynamicBoneData;
            public string parentSkinToken;
            // only change these onward if you want to change from last data
            public int boneIndex;
            public int boneCount;
            public UnityEngine.GameObject instance;
            public UnityEngine.GameObject inst_armature;
            // mostly because otherwise the other colliders would be effected which would mess it up
            public DynamicBone inst_dynamicBone;
            /// <summary>
            /// Starts empty so clearModification can always iterate it.
            /// </summary>
            public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();
            // each model gets its own copy, so that the fields above hold that model's instances and bones
            public Modification Copy() => (Modification)MemberwiseClone();
        }

        /// <summary>
        /// Per-model record of applied copies.
        /// </summary>
        class AppliedModifications
        {
            /// <summary>
            /// Base-model accessories are kept as a stack so their bone ranges are removed in
            /// reverse order.
            /// </summary>
            public Stack<Modification> BaseModelModifications = new Stack<Modification>();
            public List<Modification> OtherModifications = new List<Modification>();
        }

        // container for DynamicBone for data saving reasons
        class DynamicBoneData
        {
            /// <summary>
            /// Plain data. The values are copied onto a new DynamicBone each time an accessory is
            /// applied.
            /// </summary>
            public DynamicBoneData ( // root is the name of the root, not a transform, so recommended to be used for armor pieces that do not need the main body to be in the armature
                // everything else can be found in the dynamicBone, though easier than accessing since this allows for prefab replacements
                    string root,
                    float damping,
             AnimationCurve damping_dist,
                    float elasticity,
             AnimationCurve elasticity_dist,
                    float stiffness,
             AnimationCurve stiffness_dist,
                    float inert,
             AnimationCurve inert_dist,
                    float radius,
             AnimationCurve radius_dist,
                    float end_length,
              Vector3 end_offset,
                      Vector3 gravity,
              Vector3 force,
              List<DynamicBoneColliderData> colliders,
              List<string> exclusions,
           DynamicBone.FreezeAxis freeze_axis)
            {
                m_Root = root;
                m_Damping = damping;
                m_DampingDistrib = damping_dist;
                m_Elasticity = elasticity;
                m_ElasticityDistrib = elasticity_dist;
                m_Stiffness = stiffness;
                m_StiffnessDistrib = stiffness_dist;
                m_Inert = inert;
                m_InertDistrib = inert_dist;
                m_Radius = radius;
                m_RadiusDistrib = radius_dist;
                m_EndLength = end_length;
                m_EndOffset = end_offset;
                m_Gravity = gravity;
                m_Force = force;
                m_Colliders = colliders;
                m_Exclusions = exclusions;
                m_FreezeAxis = freeze_axis;

            }
            // If you need more values these need to be added and changed in modifications as well
            public string m_Root; // name of the root transform, looked up inside the armature
            public float m_Damping;
            public AnimationCurve m_DampingDistrib;
            public float m_Elasticity;
            public AnimationCurve m_ElasticityDistrib;
            public float m_Stiffness;
            public AnimationCurve m_StiffnessDistrib;
            public float m_Inert;
            public AnimationCurve m_InertDistrib;
            public float m_Radius;
            public AnimationCurve m_RadiusDistrib;
            public float m_EndLength;
            public Vector3 m_EndOffset;
            public Vector3 m_Gravity;
            public Vector3 m_Force;
            // instead of the shenanigans i do in my unity editor classes, colliders are made via their data
            public List<DynamicBoneColliderData> m_Colliders;
            public List<string> m_Exclusions;
            public DynamicBone.FreezeAxis m_FreezeAxis;
        }
        // Made for the same reason as DynamicBoneData
        class DynamicBoneColliderData
        {
            /// <summary>
            /// Plain data. A DynamicBoneCollider is created from this on the named model transform
            /// each time an accessory is applied.
            /// </summary>
            public DynamicBoneColliderData(
                // name of the parent of the collider
                    string parent_name,
                    DynamicBoneCollider.Direction direction,
                    Vector3 Center,
                    DynamicBoneCollider.Bound bound,
                    float radius,
                    float height)
            { 
                m_parent_name = parent_name;
                m_Direction = direction;
                m_Center = Center;
                m_Bound = bound;
                m_Radius = radius;
                m_Height = height;
            }
            public string m_parent_name;
            public DynamicBoneCollider.Direction m_Direction;
            public Vector3 m_Center;
            public DynamicBoneCollider.Bound m_Bound;
            public float m_Radius;
            public float m_Height;
        }

        /// <summary>
        /// Message carries the label of the skin field whose setup failed.
        /// </summary>
        class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }


        /// <summary>
        /// Loaded in Start. ReplaceShaders, the Modification constructors and the skin build all
        /// read it, so they must run after the load.
        /// </summary>
        private static AssetBundle assetBundle;

        private void Start()
        {


            // Set the plugin instance.
            Lucia_RailGunnerPlugin.Instance = this;
            // The SkinDef.Apply hook is installed before anything else.
            BeforeStart();


            // Retrieve the embedded asset from the assembly. The format for the name of the embedded resource is "assemblyName.fileName".
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lucia_RailGunner.sydelinlucia_railgunner"))
            {
                // Put the asset bundle into the class-level variable.
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // The skin is built once the body catalog is ready, because FindBodyPrefab and
            // FindBodyIndex need it.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // After the game loads its strings, the skin's display name is added on top.
            HookEndpointManager.Add(typeof(RoR2.Language).GetMethod("LoadStrings"), (Action<Action<RoR2.Language>, RoR2.Language>)LanguageLoadStrings);

            // Must follow the bundle load, since it loads materials from the bundle.
            ReplaceShaders();

            // Builds the accessory templates. This also needs the loaded bundle.
            AfterStart();


        }

        private void BeforeStart()
        {
            Lucia_RailGunnerPlugin.Instance = this;


            // Installs SkinDefApply around SkinDef.Apply for every skin.
            new Hook(typeof(SkinDef).GetMethod("Apply"), (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)SkinDefApply).Apply();
        }

        private void AfterStart()
        {
            //def vars
            Lucia_raingunnerear_L_001Modification = new Modification(
                $"ear_L_001.prefab",
                "head", // the name where the whole skinned object is added should be here, since the root is recalulated afterwards, while the parent is only used as a external parent for the accessorie if it does not affect the model
                "RailgunnerBody",
                "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME",
                           true,
                           assetBundle);
            
            

            
            

            
            
            
            // Every template passes true for AffectsBaseModel, so each one inserts its bones into
            // the base renderers.
            Lucia_raingunnerearfluff_1_LModification = new Modification(
                $"earfluff_1_L.prefab",
                "head", // the name where the whole skinned object is added should be here, since the root is recalulated afterwards, while the parent is only used as a external parent for the accessorie if it does not affect the model
                "RailgunnerBody",
                "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME",
                           true,
                           assetBundle);
            
            

            
            

            
            
            
            Lucia_raingunnerear_R_001Modification = new Modification(
                $"ear_R_001.prefab",
                "head", // the name where the whole skinned object is added should be here, since the root is recalulated afterwards, while the parent is only used as a external parent for the accessorie if it does not affect the model
                "RailgunnerBody",
                "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME",
                           true,
                           assetBundle);
            
            

            
            

            
            
            
            Lucia_raingunnerearfluff_1_RModification = new Modification(
                $"earfluff_1_R.prefab",
                "head", // the name where the whole skinned object is added should be here, since the root is recalulated afterwards, while the parent is only used as a external parent for the accessorie if it does not affect the model
                "RailgunnerBody",
                "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME",
                           true,
                           assetBundle);
            
            

            
            

            
            
            
            Lucia_raingunnerFaceFeeler_LModification = new Modification(
                $"FaceFeeler_L.prefab",
                "head", // the name where the whole skinned object is added should be here, since the root is recalulated afterwards, while the parent is only used as a external parent for the accessorie if it does not affect the model
                "RailgunnerBody",
                "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME",
                           true,
                           assetBundle);
            
            

            
            

            
            
            
            Lucia_raingunnerFaceFeeler_RModification = new Modification(
                $"FaceFeeler_R.prefab",
                "head", // the name where the whole skinned object is added should be here, since the root is recalulated afterwards, while the parent is only used as a external parent for the accessorie if it does not affect the model
                "RailgunnerBody",
                "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME",
                           true,
                           assetBundle);
            
            

            
            

            
            
            
            // The tail anchors at "base" rather than "head". Its bones are inserted at the index
            // FindBoneIndex gives for that transform.
            Lucia_raingunnerTail_1Modification = new Modification(
                $"Tail_1.prefab",
                "base", // the name where the whole skinned object is added should be here, since the root is recalulated afterwards, while the parent is only used as a external parent for the accessorie if it does not affect the model
                "RailgunnerBody",
                "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME",
                           true,
                           assetBundle);
            
            

            
            

            
            // We need to make sure to properly initialize and create EACH modification, so that each instance is unique and doesnt reference the same memory
            // Dynamic Bone Applying
            Lucia_raingunnerear_L_001Modification.dynamicBoneData = new DynamicBoneData(
                
                    "ear_L_001", // transform name of the bone parent
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0 ,
                  null,
                    0f,
                  null,
                    0f, // every knot length multiplies by the radius
             new Vector3(0f, 0f, 0f), // offset of ending bone ONLY
             new Vector3(0f, 0f, 0f), // gravity
             new Vector3(0f, 0f, 0f), // force
     new List<DynamicBoneColliderData>(), // name of collider transforms
     new List<string>(),
         DynamicBone.FreezeAxis.None
                );
            // Each root name must be a bone inside that prefab's armature, because it is searched
            // under inst_armature. The argument order is root, damping, elasticity, stiffness,
            // inert, radius, end length, with every curve null.
            Lucia_raingunnerearfluff_1_LModification.dynamicBoneData = new DynamicBoneData(
                
                    "earfluff_1_L", // transform name of the bone parent
                    0.4f,
                  null,
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0 ,
                  null,
                    0f,
                  null,
                    0f, // every knot length multiplies by the radius
             new Vector3(0f, 0f, 0f), // offset of ending bone ONLY
             new Vector3(0f, 0f, 0f), // gravity
             new Vector3(0f, -0.01f, 0f), // force
     new List<DynamicBoneColliderData>(), // name of collider transforms
     new List<string>(),
         DynamicBone.FreezeAxis.None
                );
            Lucia_raingunnerear_R_001Modification.dynamicBoneData = new DynamicBoneData(
                
                    "ear_R_001", // transform name of the bone parent
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0 ,
                  null,
                    0f,
                  null,
                    0f, // every knot length multiplies by the radius
             new Vector3(0f, 0f, 0f), // offset of ending bone ONLY
             new Vector3(0f, 0f, 0f), // gravity
             new Vector3(0f, 0f, 0f), // force
     new List<DynamicBoneColliderData>(), // name of collider transforms
     new List<string>(),
         DynamicBone.FreezeAxis.None
                );
            Lucia_raingunnerearfluff_1_RModification.dynamicBoneData = new DynamicBoneData(
                
                    "earfluff_1_R", // transform name of the bone parent
                    0.4f,
                  null,
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0 ,
                  null,
                    0f,
                  null,
                    0f, // every knot length multiplies by the radius
             new Vector3(0f, 0f, 0f), // offset of ending bone ONLY
             new Vector3(0f, 0f, 0f), // gravity
             new Vector3(0f, -0.01f, 0f), // force
     new List<DynamicBoneColliderData>(), // name of collider transforms
     new List<string>(),
         DynamicBone.FreezeAxis.None
                );
            Lucia_raingunnerFaceFeeler_LModification.dynamicBoneData = new DynamicBoneData(
                
                    "FaceFeeler_L", // transform name of the bone parent
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0 ,
                  null,
                    0f,
                  null,
                    0f, // every knot length multiplies by the radius
             new Vector3(0f, 0f, 0f), // offset of ending bone ONLY
             new Vector3(0f, 0f, 0f), // gravity
             new Vector3(0f, 0f, 0f), // force
     new List<DynamicBoneColliderData>(), // name of collider transforms
     new List<string>(),
         DynamicBone.FreezeAxis.None
                );
            Lucia_raingunnerFaceFeeler_RModification.dynamicBoneData = new DynamicBoneData(
                
                    "FaceFeeler_R", // transform name of the bone parent
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0.1f,
                  null,
                    0 ,
                  null,
                    0f,
                  null,
                    0f, // every knot length multiplies by the radius
             new Vector3(0f, 0f, 0f), // offset of ending bone ONLY
             new Vector3(0f, 0f, 0f), // gravity
             new Vector3(0f, 0f, 0f), // force
     new List<DynamicBoneColliderData>(), // name of collider transforms
     new List<string>(),
         DynamicBone.FreezeAxis.None
                );
            // The tail uses the strongest downward force of the set (y -0.04 against -0.01 on the
            // ear fluff).
            Lucia_raingunnerTail_1Modification.dynamicBoneData = new DynamicBoneData(
                
                    "Tail_1", // transform name of the bone parent
                    0.27f,
                  null,
                    0.14f,
                  null,
                    0.1f,
                  null,
                    0 ,
                  null,
                    0f,
                  null,
                    0f, // every knot length multiplies by the radius
             new Vector3(0f, 0f, 0f), // offset of ending bone ONLY
             new Vector3(0f, 0f, 0f), // gravity
             new Vector3(0f, -0.04f, 0f), // force
     new List<DynamicBoneColliderData>(), // name of collider transforms
     new List<string>(),
         DynamicBone.FreezeAxis.None
                );
            
            
            
            // alot of people forget to add this, and then are confused
            ModificationList.Add(Lucia_raingunnerear_L_001Modification);
            // Only templates in ModificationList are ever applied. ApplySkinModifications filters
            // them by parentSkinToken.
            ModificationList.Add(Lucia_raingunnerearfluff_1_LModification);
            ModificationList.Add(Lucia_raingunnerear_R_001Modification);
            ModificationList.Add(Lucia_raingunnerearfluff_1_RModification);
            ModificationList.Add(Lucia_raingunnerFaceFeeler_LModification);
            ModificationList.Add(Lucia_raingunnerFaceFeeler_RModification);
            ModificationList.Add(Lucia_raingunnerTail_1Modification);
        }


        /// <summary>
        /// The swapped materials are kept in a static list.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private static void ReplaceShaders()
        {

            // These material paths are the same ones used in the skin's rendererInfos.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Skins/Rgunner/BreixenLucy/LucyBreMat.mat", "Assets/Skins/Rgunner/Neo/MatRailGun.mat");
        }



        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // Blocks until the game's shader is loaded, so the swap below has a shader to assign.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string path in materialPaths)
            {
                var material = assetBundle.LoadAsset<Material>(path);
                // Every path must exist in the bundle, or material is null here.
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }
        private static void LanguageLoadStrings(Action<RoR2.Language> orig, RoR2.Language self)
        {
            // The original runs first, so the token set below is not overwritten by the load.
            orig(self);
            self.SetStringByToken("SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME","Lucia");
        }

        /// <summary>
        /// No-op replacement for SkinDef.Awake. It never calls orig, so the original Awake body is
        /// skipped while the hook is active.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }
        private static void BodyCatalogInit()
        {
            // Awake is a non-public instance method, hence the binding flags.
            var awakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // CreateInstance runs Awake before any field of the new SkinDef is set. Replacing it
            // while the skin is built keeps Awake from acting on an empty SkinDef.
            HookEndpointManager.Add(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);


            AddRailgunnerBodyLucia_raingunnerSkin();

            // Removing an equal delegate to the same static method undoes the Add.
            // AddRailgunnerBodyLucia_raingunnerSkin catches every exception, so this line is
            // always reached.
            HookEndpointManager.Remove(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }
        private static void RailgunnerBodyLucia_raingunnerSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            // Dictionary.Add throws if the token is already registered.
            SkinDefs.Add(skinDef.nameToken, skinDef);
        }


        private static void AddRailgunnerBodyLucia_raingunnerSkin()
        {
            string bodyName = "RailgunnerBody";
            string skinName = "Lucia_raingunner";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                if (!bodyPrefab) 
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator) 
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var modelObject = modelLocator.modelTransform.gameObject;
                var modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;

                if (!modelSkinController) 
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Includes inactive renderers. The indices used below (0, 2, 3, 4) depend on this
                // hierarchy order, and renderer 1 is left as it is.
                var renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                
                // Each field is set through TryCatchThrow, so a failure reports which field caused
                // it.
                TryCatchThrow("Icon", () => { skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\Lucia_RailGunner\\Icons\\Lucia_raingunnerIcon.png"); });
                skin.name = skinName;
                skin.nameToken = "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME";
               
                skin.rootObject = modelObject;


                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });

                
        
                TryCatchThrow("Unlockable Name", () => 
                {
                    skin.unlockableDef = null;
                });


                TryCatchThrow("Game Object Activations", () => 
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });



                TryCatchThrow("Renderer Infos", () => 
                {
                    // The renderer indices here must match those in meshReplacements.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Rgunner/BreixenLucy/LucyBreMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[2]
                        }, 
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Rgunner/BreixenLucy/LucyBreMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }, 
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Rgunner/Neo/MatRailGun.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        }, 
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Rgunner/Neo/MatRailGun.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[4]
                        }
                    };
                });



                TryCatchThrow("Mesh Replacements", () => 
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[] 
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Lucia_RailGunner\\Meshes\\Braixen.mesh"),
                            renderer = renderers[2]
                        }, 
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Lucia_RailGunner\\Meshes\\BraixenExt.mesh"),
                            renderer = renderers[3]
                        }, 
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Lucia_RailGunner\\Meshes\\mdlRailgunBackpackMesh.mesh"),
                            renderer = renderers[0]
                        }, 
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Lucia_RailGunner\\Meshes\\mdlRailgunProto.mesh"),
                            renderer = renderers[4]
                        }
                    };
                });



                TryCatchThrow("Minion Skin Replacements", () => 
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });



                TryCatchThrow("Projectile Ghost Replacements", () => 
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });


                // The new skin takes the old array length as its index.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // Array.Resize allocates a new array, so the catalog's per-body skin array has to
                // be replaced with it.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
                RailgunnerBodyLucia_raingunnerSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Wraps any exception in a FieldException labelled with message. A null action does
        /// nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }
    }
}
