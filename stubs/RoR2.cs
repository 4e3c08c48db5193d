// Stand-in for Risk of Rain 2's own code (RoR2), which no registry serves: the skin, model, body catalog and language
// types that the plugin touches. SkinDef.Awake, SkinDef.Apply and Language.LoadStrings are the plugin's hook points and
// have plain bodies, since nothing here renders or reads the game's language files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }

        /// <summary>
        /// Empty here, so applying a skin changes only what hooks change; the game's Apply sets the
        /// model's renderers, materials and meshes from the skin.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
        }

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
    }

    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
        public static readonly ResourceAvailability availability = new ResourceAvailability();

        // also takes each body's skins from its model's ModelSkinController
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform?.gameObject
                .GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        // runs callback now, or once the resource is made available
        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available)
                return;
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        // the token itself while it has no text
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
    }
}
