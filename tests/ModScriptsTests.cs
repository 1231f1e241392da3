/*
 * Tests SwapAllSceneShaders by putting Standard-shader materials on one mesh renderer, starting
 * the script through reflection and reading back the renderer's slots; a last test round-trips
 * WorkshopUploadConfig through JsonUtility. Run is the shared path. It makes the named scene
 * active, creates the renderer and the script, calls the non-public Start, then returns the
 * renderer's slots as they stand afterwards. The tests check which slots get a fresh copy of the
 * configured material, with the source's textures and colour moved onto the configured property
 * names, and which slots are left alone, depending on the active scene and the chosen scene.
 */
using System.Reflection;
using HeatGlobals;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ModScriptsTests
{
    /// <summary>
    /// Set on every source material and expected to carry over to each copy.
    /// </summary>
    private static readonly Color OldColor = new Color(0.5f, 0.25f, 1f, 1f);

    /// <summary>
    /// Each texture gets its own object, so Assert.Same can tell which source property a copied
    /// texture came from.
    /// </summary>
    private static Material Standard(string name, float mode)
    {
        var material = new Material(Shader.Find("Standard")) { name = name };
        material.SetFloat("_Mode", mode);
        foreach (var property in new[] { "_MainTex", "_MetallicGlossMap", "_BumpMap", "_DetailMask" })
        {
            material.SetTexture(property, new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name + property });
        }
        material.color = OldColor;
        return material;
    }

    // Loads the scene, adds a renderer and the script, and starts it as the engine does.
    private static Material[] Run(string activeScene, SceneEntry.SceneID sceneToShade, string moddedSceneName, Material[] slots, Material configured, string detailMaskName)
    {
        SceneManager.LoadScene(activeScene);
        var renderer = new MeshRenderer { sharedMaterials = slots };
        var script = new SwapAllSceneShaders
        {
            sceneToShade = sceneToShade,
            moddedSceneName = moddedSceneName,
            materialWithConfiguredShader = configured,
            shaderMainTextureName = "_BaseMap",
            shaderColorName = "_Color",
            shaderMetallicMapName = "_MetallicMap",
            shaderNormalMapName = "_NormalMap",
            shaderDetailMaskName = detailMaskName,
        };
        typeof(SwapAllSceneShaders).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(script, null);
        return renderer.sharedMaterials;
    }

    /// <summary>
    /// The configured material has no textures or colour; _Outline is there to show that copies
    /// keep the configured values.
    /// </summary>
    private static Material Configured()
    {
        var configured = new Material(Shader.Find("Custom/Toon")) { name = "Toon" };
        configured.SetFloat("_Outline", 0.1f);
        return configured;
    }

    [Fact]
    public void ChosenSceneGetsOwnCopiesForOpaqueStandardSlotsOnly()
    {
        var shared = Standard("Brick", 0);
        var transparent = Standard("Glass", 1);
        var other = new Material(Shader.Find("Unlit/Texture"));
        var configured = Configured();

        // The slots hold the same opaque Brick material twice, a _Mode 1 Glass, a non-Standard
        // material and an empty slot.
        var slots = Run("Garage", SceneEntry.SceneID.GARAGE, "", new[] { shared, transparent, shared, other, null }, configured, "_Detail");

        // Two slots that share one source still get separate copies.
        Assert.NotSame(slots[0], slots[2]);
        foreach (var copy in new[] { slots[0], slots[2] })
        {
            Assert.NotSame(configured, copy);
            Assert.Equal("Brickreshaded", copy.name);
            Assert.Same(configured.shader, copy.shader);
            Assert.Equal(0.1f, copy.GetFloat("_Outline"));
            // Textures move from the Standard property names to the configured ones as the same
            // objects, not duplicates.
            Assert.Same(shared.GetTexture("_MainTex"), copy.GetTexture("_BaseMap"));
            Assert.Same(shared.GetTexture("_MetallicGlossMap"), copy.GetTexture("_MetallicMap"));
            Assert.Same(shared.GetTexture("_BumpMap"), copy.GetTexture("_NormalMap"));
            Assert.Same(shared.GetTexture("_DetailMask"), copy.GetTexture("_Detail"));
            Assert.Equal(OldColor, copy.color);
        }
        // The configured material itself is left unchanged.
        Assert.Null(configured.GetTexture("_BaseMap"));
        // The transparent, non-Standard and empty slots are kept as they were.
        Assert.Equal(new[] { transparent, other, null }, new[] { slots[1], slots[3], slots[4] });
    }

    [Fact]
    public void OtherScenesStayAndModdedSceneMatchesByName()
    {
        var brick = Standard("Brick", 0);
        // Nothing changes when the active scene is not the chosen one, whether the choice is a
        // built-in scene or a modded scene name.
        Assert.Same(brick, Run("City", SceneEntry.SceneID.GARAGE, "", new[] { brick }, Configured(), "_Detail")[0]);
        Assert.Same(brick, Run("City", SceneEntry.SceneID.MODDED_SCENE, "MyTrack", new[] { brick }, Configured(), "_Detail")[0]);

        // The active name "MyTrack_v2" still matches "MyTrack", so an exact match is not required.
        var copy = Run("MyTrack_v2", SceneEntry.SceneID.MODDED_SCENE, "MyTrack", new[] { brick }, Configured(), "")[0];
        Assert.Equal("Brickreshaded", copy.name);
        // The empty detail mask name is not set.
        Assert.Null(copy.GetTexture(""));
    }

    [Fact]
    public void WorkshopUploadConfigRoundTripsThroughJsonUtility()
    {
        var config = new WorkshopUploadConfig { contentFolderPath = "Mods/Track", previewImagePath = "preview.png", selectedTags = new System.Collections.Generic.List<string> { "Track", "Night" } };

        var copy = JsonUtility.FromJson<WorkshopUploadConfig>(JsonUtility.ToJson(config, false));

        Assert.Equal((config.contentFolderPath, config.previewImagePath), (copy.contentFolderPath, copy.previewImagePath));
        Assert.Equal(config.selectedTags, copy.selectedTags);
    }
}
