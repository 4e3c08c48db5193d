using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Lucia_RailGunner;
using RoR2;
using UnityEngine;
using Xunit;

// The plugin's state is static, as in the game, where it starts once: the tests share one game and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game as it joins the plugin, once for the whole run: the Railgunner in the body catalog, the plugin loaded by
// BepInEx and started by Unity, then the catalog made available.
public static class Game
{
    public const string Token = "SYDELIN_SKIN_LUCIA_RAINGUNNER_NAME";
    public static readonly GameObject Body = RailgunnerBodyPrefab.Build();
    public static readonly GameObject Model = ModelOf(Body);

    /// <summary>
    /// Field initializers run before this body, so Body and Model already exist when the catalog is
    /// given the body.
    /// </summary>
    static Game()
    {
        BodyCatalog.SetBodyPrefabs(new[] { Body });
        LoadLog = Log(() => Plugin = Chainloader.LoadPlugin(typeof(Lucia_RailGunnerPlugin)));
        // the real tail is a skinned mesh: its placeholder prefab gets a skinned renderer too
        var bundle = (AssetBundle)typeof(Lucia_RailGunnerPlugin).GetField("assetBundle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var tailMesh = new GameObject("TailMesh");
        tailMesh.AddComponent<SkinnedMeshRenderer>();
        tailMesh.transform.SetParent(bundle.LoadAsset<GameObject>("Tail_1.prefab").transform, false);
        // This comes last, so that work done when the catalog becomes available sees the
        // Railgunner, the loaded plugin and the tail placeholder with its renderer.
        BodyCatalog.availability.MakeAvailable();
    }

    public static BaseUnityPlugin Plugin { get; private set; }

    public static string LoadLog { get; private set; }

    /// <summary>
    /// The plugin's skin is added after the default, so index 0 stays the default.
    /// </summary>
    public static SkinDef Default => Model.GetComponent<ModelSkinController>().skins[0];

    public static SkinDef Lucia => Lucia_RailGunnerPlugin.SkinDefs[Token];

    public static GameObject ModelOf(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

    public static GameObject NewModel() => ModelOf(RailgunnerBodyPrefab.Build());

    // the bones of the body renderer, renderer 2
    public static Transform[] Bones(GameObject model) => ((SkinnedMeshRenderer)model.GetComponentsInChildren<Renderer>(true)[2]).bones;

    public static DynamicBone[] DynamicBones(GameObject model) => model.GetComponentsInChildren<DynamicBone>(true);

    // what action prints to the console, where the plugin's and Unity's logs go
    public static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // If action throws, finally still gives the console back before the exception leaves, and
        // what was printed is lost.
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }
}
