/*
 * Checks the plugin through the shared Game, which built the Railgunner, loaded the plugin and
 * made the body catalog available once for the whole run. JobTests check what loading left behind:
 * the plugin attribute, the skin list, the materials and meshes, the language token and the
 * shader. They then apply Lucia to fresh models from Game.NewModel, so the shared model keeps its
 * state. RuleTests check that repeated skins change nothing and that broken bodies or models are
 * reported in the log instead of throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Lucia_RailGunner;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

// One test a job of shared/JOBS.md.
public class JobTests
{
    [Fact]
    public void Load_StartsThePluginWithEveryAccessoryPrefab()
    {
        var plugin = typeof(Lucia_RailGunnerPlugin).GetCustomAttribute<BepInPlugin>();
        Assert.Equal(("com.SydeLin.Lucia_RailGunner", "Lucia_RailGunner", "1.0.0"), (plugin.GUID, plugin.Name, plugin.Version.ToString()));
        Assert.Same(Game.Plugin, Lucia_RailGunnerPlugin.Instance);
        // Starting the plugin must print no message that something was not loaded.
        Assert.DoesNotContain("was not loaded", Game.LoadLog);
    }

    [Fact]
    public void Skin_IsAddedToRailgunnerWithItsMaterialsAndMeshes()
    {
        var skins = Game.Model.GetComponent<ModelSkinController>().skins;
        Assert.Equal(new[] { "skinRailGunnerDefault", "Lucia_raingunner" }, skins.Select(skin => skin.name));
        // The catalog's skins for this body must be the very array on the model's controller, not
        // a copy.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Game.Body)]);
        Assert.Same(skins[1], Game.Lucia);
        Assert.Equal((Game.Token, "Lucia_raingunnerIcon"), (skins[1].nameToken, skins[1].icon.name));
        var renderers = Game.Model.GetComponentsInChildren<Renderer>(true);
        // Renderer 1, the one the skin leaves alone, has no entry, and the entries follow the
        // order 2, 3, 0, 4.
        Assert.Equal(new[] { "2 LucyBreMat", "3 LucyBreMat", "0 MatRailGun", "4 MatRailGun" },
            skins[1].rendererInfos.Select(info => $"{Array.IndexOf(renderers, info.renderer)} {info.defaultMaterial.name}"));
        Assert.Equal(new[] { "2 Braixen", "3 BraixenExt", "0 mdlRailgunBackpackMesh", "4 mdlRailgunProto" },
            skins[1].meshReplacements.Select(replacement => $"{Array.IndexOf(renderers, replacement.renderer)} {replacement.mesh.name}"));
    }

    [Fact]
    public void Name_ReadsLuciaInALoadedLanguage()
    {
        var language = new Language();
        language.LoadStrings();
        Assert.Equal("Lucia", language.GetLocalizedStringByToken(Game.Token));
    }

    [Fact]
    public void Shaders_TheSkinsMaterialsWearTheGamesHGStandardShader()
    {
        var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        Assert.All(Game.Lucia.rendererInfos, info => Assert.Same(shader, info.defaultMaterial.shader));
    }

    [Fact]
    public void Accessories_JoinTheSkeletonWithTheirDynamicBonesAndRenderers()
    {
        var model = Game.NewModel();
        Game.Lucia.Apply(model);

        // New bones go just past their parent's last descendant, as FindBoneIndex gives. The ear
        // and face bones follow jaw, the last bone under head, and come before upper_arm.l. Tail_1
        // follows thigh.l, the last bone under base, and comes before IKLegTarget.l. TailMesh
        // follows Tail_1 as its child.
        Assert.Equal(new[] { "ROOT", "base", "stomach", "chest", "neck", "head", "jaw",
                "ear_L_001", "earfluff_1_L", "ear_R_001", "earfluff_1_R", "FaceFeeler_L", "FaceFeeler_R",
                "upper_arm.l", "thigh.l", "Tail_1", "TailMesh", "IKLegTarget.l" },
            Game.Bones(model).Select(bone => bone.name));
        // Each skinned renderer among the five base renderers must hold the same lengthened bone
        // array as the body renderer.
        Assert.All(model.GetComponentsInChildren<Renderer>(true).Take(5).OfType<SkinnedMeshRenderer>(),
            renderer => Assert.Equal(Game.Bones(model), renderer.bones));
        Assert.Equal(7, Game.DynamicBones(model).Length);
        var tail = Game.DynamicBones(model).Single(dynamicBone => dynamicBone.name == "Tail_1");
        Assert.Same(tail.transform, tail.m_Root);
        Assert.Equal("base", tail.transform.parent.name);
        Assert.Equal((0.27f, 0.14f, 0.1f, "(0, -0.04, 0)"), (tail.m_Damping, tail.m_Elasticity, tail.m_Stiffness, tail.m_Force.ToString()));
        Assert.Empty(tail.m_Colliders);
        Assert.Empty(tail.m_Exclusions);
        Assert.Equal(DynamicBone.FreezeAxis.None, tail.m_FreezeAxis);
        var rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
        // There are five base renderers plus the skinned TailMesh that Game put into the
        // placeholder tail prefab.
        Assert.Equal(6, rendererInfos.Length);
        Assert.Equal("TailMesh", rendererInfos[5].renderer.name);
    }

    [Fact]
    public void Removal_AnotherSkinTakesTheAccessoriesOff()
    {
        var model = Game.NewModel();
        var original = Game.Bones(model);
        Game.Lucia.Apply(model);
        var tail = Game.DynamicBones(model).Single(dynamicBone => dynamicBone.name == "Tail_1");
        // a second model, such as a display model, wears the skin at the same time and is the last one skinned
        var other = Game.NewModel();
        Game.Lucia.Apply(other);
        var otherBones = Game.Bones(other);

        // Default on the first model must undo only that model's accessories, even though other
        // was skinned after it.
        Game.Default.Apply(model);

        Assert.Equal(original, Game.Bones(model));
        Assert.Empty(Game.DynamicBones(model));
        // Unity's bool operator gives false for a destroyed object, so both the tail component and
        // its GameObject must be gone.
        Assert.False(tail);
        Assert.False(tail.gameObject);
        Assert.Equal(otherBones, Game.Bones(other));
        Assert.Equal(7, Game.DynamicBones(other).Length);
        // Wearing Lucia again after removal rebuilds all seven dynamic bones.
        Game.Lucia.Apply(model);
        Assert.Equal(7, Game.DynamicBones(model).Length);
    }
}

// The rules and error paths that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void Skins_ChangeNothingTwiceAndNothingOnAModelThatNeverWoreLucia()
    {
        var model = Game.NewModel();
        var original = Game.Bones(model);
        // Default on a model that never wore Lucia must leave its bones as they were.
        Game.Default.Apply(model);
        Assert.Equal(original, Game.Bones(model));

        Game.Lucia.Apply(model);
        var worn = Game.Bones(model);
        // A second Apply must add nothing, which leaves seven dynamic bones and six renderer
        // infos.
        Game.Lucia.Apply(model);

        Assert.Equal(worn, Game.Bones(model));
        Assert.Equal(7, Game.DynamicBones(model).Length);
        Assert.Equal(6, model.GetComponent<CharacterModel>().baseRendererInfos.Length);
    }

    [Theory]
    [InlineData("no RailgunnerBody", "Failed to add \"Lucia_raingunner\" skin because \"RailgunnerBody\" doesn't exist")]
    [InlineData("no ModelLocator", "Failed to add \"Lucia_raingunner\" skin to \"RailgunnerBody\" because it doesn't have \"ModelLocator\" component")]
    [InlineData("no ModelSkinController", "Failed to add \"Lucia_raingunner\" skin to \"RailgunnerBody\" because it doesn't have \"ModelSkinController\" component")]
    [InlineData("four renderers", "Field causing issue: Renderer Infos")]
    public void SkinBuilder_LogsABrokenBodyAndAddsNoSkin(string broken, string warning)
    {
        // Without ModelLocator the body is a bare GameObject, while each other case breaks one
        // part of a full prefab.
        var body = broken == "no ModelLocator" ? new GameObject("RailgunnerBody") : RailgunnerBodyPrefab.Build();
        if (broken == "no RailgunnerBody")
            body.name = "CommandoBody";
        if (broken == "no ModelSkinController")
            Object.Destroy(Game.ModelOf(body).GetComponent<ModelSkinController>());
        if (broken == "four renderers")
            Object.Destroy(Game.ModelOf(body).GetComponentsInChildren<Renderer>(true)[4].gameObject);
        try
        {
            BodyCatalog.SetBodyPrefabs(new[] { body });
            // BodyCatalogInit is private and static, so it is invoked by reflection once the
            // catalog holds only the broken body.
            var log = Game.Log(() => typeof(Lucia_RailGunnerPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));

            Assert.Contains($"[Warning:Lucia_RailGunner] {warning}", log);
            // The catalog's only body sits at index 0.
            Assert.DoesNotContain(BodyCatalog.skins[0], skin => skin.nameToken == Game.Token);
            // SkinDefs still holds just the skin added when the game loaded.
            Assert.Single(Lucia_RailGunnerPlugin.SkinDefs);
        }
        finally
        {
            // This restores the game's body for the tests that follow, even when an assertion
            // fails.
            BodyCatalog.SetBodyPrefabs(new[] { Game.Body });
        }
    }

    [Fact]
    public void AccessoryFailure_IsLoggedNotThrown()
    {
        var model = Game.NewModel();
        // With the CharacterModel gone, adding accessories fails, and Apply must catch that and
        // log a warning.
        Object.Destroy(model.GetComponent<CharacterModel>());

        var log = Game.Log(() => Game.Lucia.Apply(model));

        Assert.Contains("[Warning:Lucia_RailGunner] An error occured while adding accessories to a skin", log);
        Object.Destroy(model);
    }
}
