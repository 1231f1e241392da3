// Does the game's part for SwapAllSceneShaders: loads a scene with some mesh renderers, adds the
// script with a configured material and calls its Start as the engine does, then prints every slot.
// Usage: dotnet run --project examples/SwapShadersExample -- ACTIVE_SCENE SCENE_ID [MODDED_SCENE_NAME]
using System;
using System.Reflection;
using HeatGlobals;
using UnityEngine;
using UnityEngine.SceneManagement;

// The active scene is set before Start runs; the tests show that whether any slot is swapped
// depends on this name matching the chosen scene.
SceneManager.LoadScene(args[0]);

// Each texture is named after the material and its property, so the printed names show where each
// source texture ended up; _Mode 0 marks an opaque material.
Material Standard(string name, float mode)
{
    var material = new Material(Shader.Find("Standard")) { name = name };
    material.SetFloat("_Mode", mode);
    foreach (var property in new[] { "_MainTex", "_MetallicGlossMap", "_BumpMap", "_DetailMask" })
    {
        material.SetTexture(property, new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name + property });
    }
    material.color = new Color(0.5f, 0.25f, 1f, 1f);
    return material;
}

var shared = Standard("Brick", 0);
// Wall holds one Brick material in two slots plus a _Mode 1 Glass; Car holds a Standard, a
// non-Standard and an empty slot; these are the cases the tests cover.
new MeshRenderer { name = "Wall", sharedMaterials = new[] { shared, Standard("Glass", 1), shared } };
new MeshRenderer { name = "Car", sharedMaterials = new[] { Standard("Paint", 0), new Material(Shader.Find("Unlit/Texture")) { name = "Decal" }, null } };

// Copies made from this material keep its shader and its _Outline value.
var configured = new Material(Shader.Find("Custom/Toon")) { name = "Toon" };
configured.SetFloat("_Outline", 0.1f);
configured.color = new Color(1f, 1f, 1f, 1f);

var script = new SwapAllSceneShaders
{
    sceneToShade = Enum.Parse<SceneEntry.SceneID>(args[1]),
    moddedSceneName = args.Length > 2 ? args[2] : "",
    materialWithConfiguredShader = configured,
    shaderMainTextureName = "_BaseMap",
    shaderColorName = "_Color",
    shaderMetallicMapName = "_MetallicMap",
    shaderNormalMapName = "_NormalMap",
    shaderDetailMaskName = "",
};
// Start is not public, so it is found by reflection and called with no arguments, as the engine
// would.
typeof(SwapAllSceneShaders).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(script, null);

foreach (var renderer in Resources.FindObjectsOfTypeAll<MeshRenderer>())
{
    var materials = renderer.sharedMaterials;
    for (var i = 0; i < materials.Length; i++)
    {
        var material = materials[i];
        if (material == null)
        {
            Console.WriteLine($"{renderer.name}[{i}]: empty");
            continue;
        }
        var textures = "";
        foreach (var property in new[] { script.shaderMainTextureName, script.shaderMetallicMapName, script.shaderNormalMapName, script.shaderDetailMaskName })
        {
            // A property with an empty name is left out, so with shaderDetailMaskName "" no detail
            // mask is printed; a texture that is not set prints as an empty name.
            textures += property == "" ? "" : $" {property}={material.GetTexture(property)?.name}";
        }
        var color = material.color;
        Console.WriteLine($"{renderer.name}[{i}]: {material.name} ({material.shader.name}){textures} _Color=({color.r},{color.g},{color.b},{color.a})");
    }
}
