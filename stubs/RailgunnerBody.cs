// Stand-in for the game's content that the plugin skins, built in code since the game's assets can't be had: the
// RailgunnerBody prefab, whose ModelLocator points at its model mdlRailGunner. The model holds a CharacterModel, a
// ModelSkinController with the default skin, five renderers in the game's order (0 backpack, 1 one the skin leaves
// alone, 2 body, 3 body extension, 4 gun) and the armature, whose bones the skinned renderers share.
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public static class RailgunnerBodyPrefab
    {
        public static GameObject Build()
        {
            var body = new GameObject("RailgunnerBody");
            var model = new GameObject("mdlRailGunner");
            model.transform.SetParent(body.transform, false);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            var renderers = new Renderer[]
            {
                Child(model.transform, "RailgunnerBackpackMesh").gameObject.AddComponent<SkinnedMeshRenderer>(),
                Child(model.transform, "RailgunnerScopeMesh").gameObject.AddComponent<Renderer>(),
                Child(model.transform, "RailgunnerBodyMesh").gameObject.AddComponent<SkinnedMeshRenderer>(),
                Child(model.transform, "RailgunnerBodyExtMesh").gameObject.AddComponent<SkinnedMeshRenderer>(),
                Child(model.transform, "RailgunnerGunMesh").gameObject.AddComponent<SkinnedMeshRenderer>()
            };

            // ROOT > base > stomach > chest > neck > head > jaw, with bones after head and base that are not under them
            var root = Child(Child(model.transform, "RailGunnerArmature"), "ROOT");
            var bodyBase = Child(root, "base");
            var chest = Child(Child(bodyBase, "stomach"), "chest");
            Child(Child(Child(chest, "neck"), "head"), "jaw");
            Child(chest, "upper_arm.l");
            Child(bodyBase, "thigh.l");
            Child(root, "IKLegTarget.l");
            var bones = root.GetComponentsInChildren<Transform>(true);
            foreach (var skinned in renderers.OfType<SkinnedMeshRenderer>())
                skinned.bones = bones;

            model.AddComponent<CharacterModel>().baseRendererInfos = renderers
                .Select(renderer => new CharacterModel.RendererInfo { renderer = renderer, defaultShadowCastingMode = ShadowCastingMode.On })
                .ToArray();
            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinRailGunnerDefault";
            defaultSkin.nameToken = "RAILGUNNER_DEFAULT_SKIN_NAME";
            defaultSkin.rootObject = model;
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return body;
        }

        private static Transform Child(Transform parent, string name)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }
    }
}
