// Does the host's part with the stand-ins of stubs/, in the game's order: the body catalog gets its prefabs, BepInEx
// loads the plugin and Unity starts it, the catalog becomes available, a language loads, and skins are applied.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Lucia_RailGunner;
using RoR2;
using UnityEngine;

// The body has to be in the catalog before the plugin loads, because SetBodyPrefabs copies each
// body's skins out of its model's ModelSkinController at this point.
var body = RailgunnerBodyPrefab.Build();
BodyCatalog.SetBodyPrefabs(new[] { body });

var plugin = typeof(Lucia_RailGunnerPlugin).GetCustomAttribute<BepInPlugin>();
Console.WriteLine($"Loading [{plugin.Name} {plugin.Version}]");
// Start runs here while the catalog is still unavailable, so any work handed to
// BodyCatalog.availability.CallWhenAvailable is queued until MakeAvailable below.
Chainloader.LoadPlugin(typeof(Lucia_RailGunnerPlugin));

BodyCatalog.availability.MakeAvailable();
var language = new Language();
// LoadStrings has an empty body, so any text the tokens get comes from whatever hooks it.
language.LoadStrings();

var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
// Collected once, before any skin is applied: the indices printed below and renderers[2] follow
// this order, and a renderer that isn't in it prints as -1.
var renderers = model.GetComponentsInChildren<Renderer>(true);
var skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
Console.WriteLine($"{body.name} skins:");
foreach (var skin in skins)
    Console.WriteLine($"  {skin.name}: {skin.nameToken} reads \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");

// Single throws unless the plugin's SkinDefs holds exactly one skin.
var lucia = Lucia_RailGunnerPlugin.SkinDefs.Values.Single();
Console.WriteLine($"{lucia.name} renderer infos:");
foreach (var info in lucia.rendererInfos)
    Console.WriteLine($"  renderer {Array.IndexOf(renderers, info.renderer)} ({info.renderer.name}): material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
Console.WriteLine($"{lucia.name} mesh replacements:");
foreach (var replacement in lucia.meshReplacements)
    Console.WriteLine($"  renderer {Array.IndexOf(renderers, replacement.renderer)} ({replacement.renderer.name}): mesh {replacement.mesh.name}");

lucia.Apply(model);
PrintBones($"after applying {lucia.name}");
foreach (var dynamicBone in model.GetComponentsInChildren<DynamicBone>(true))
    Console.WriteLine($"  DynamicBone {dynamicBone.m_Root.name}: damping {dynamicBone.m_Damping}, elasticity {dynamicBone.m_Elasticity}, stiffness {dynamicBone.m_Stiffness}, force {dynamicBone.m_Force}");

// Applying the catalog's first skin after Lucia's shows which of her changes it undoes.
skins[0].Apply(model);
PrintBones($"after applying {skins[0].name}");
Console.WriteLine($"  DynamicBones left: {model.GetComponentsInChildren<DynamicBone>(true).Length}");

void PrintBones(string when)
{
    Console.WriteLine($"Bones of {renderers[2].name} {when}:");
    Console.WriteLine("  " + string.Join(", ", ((SkinnedMeshRenderer)renderers[2]).bones.Select(bone => bone.name)));
}
