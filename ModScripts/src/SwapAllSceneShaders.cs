/*
 * Once the scene starts, this component works out the target scene name: either from the game API
 * or, for modded scenes, from a typed-in name. If the active scene matches, it goes through every
 * MeshRenderer. Each opaque Standard-shader material is replaced by a copy of the configured
 * material, carrying over whichever textures and color have a target property name filled in.
 */
using System;
using System.Linq;
using UnityEngine;
using HeatAPI;
using HeatGlobals;
using ModTool;
using UnityHeat;
using UnityEngine.SceneManagement;

public class SwapAllSceneShaders : MonoBehaviour {
    [Header("Scene to apply shader to:")]
    public SceneEntry.SceneID sceneToShade;
    [Header("If scene is a modded scene, enter scene name:")]
    public string moddedSceneName;
    [Header("Slot in a material with your shader fully configured:")]
    public Material materialWithConfiguredShader;
    public string shaderMainTextureName;
    public string shaderColorName;
    public string shaderMetallicMapName;
    public string shaderNormalMapName;
    public string shaderDetailMaskName;
    MeshRenderer[] renderers;
    string sceneName;

    void Start() {
        if (sceneToShade != SceneEntry.SceneID.MODDED_SCENE) {
            sceneName = HeatAPI.HeatAPI.Instance.SceneName(sceneToShade);
        } else {
            sceneName = moddedSceneName;
        }

        // This is a substring test, so any active scene whose name includes sceneName qualifies.
        if (SceneManager.GetActiveScene().name.Contains(sceneName)) {
            ReshadeScene();
        }
    }

    void SwapRendererMaterial(MeshRenderer renderer) {
        Material[] mats = renderer.sharedMaterials;
        for (int i = 0; i < mats.Length; i++) {
            // Check if the material uses the Standard shader
            if (mats[i] != null && mats[i].shader.name == "Standard" && mats[i].GetFloat("_Mode") == 0) {
                // Only opaque materials reach here, since _Mode 0 is the Standard shader's Opaque
                // mode. Each matched slot gets its own new copy, even when several slots share one
                // source material.
                Material reshadedAsset = ObjectManager.Instantiate(materialWithConfiguredShader, "UniVideoHeat");
                reshadedAsset.name = mats[i].name + "reshaded";
                // An empty property name skips this transfer, leaving the configured material's
                // own value.
                if (shaderMainTextureName != "") {
                    Texture mainTexInStandard = mats[i].GetTexture("_MainTex");
                    reshadedAsset.SetTexture(shaderMainTextureName, mainTexInStandard);
                }
                if (shaderColorName != "") {
                    Color colorInStandard = mats[i].color;
                    reshadedAsset.SetColor(shaderColorName, colorInStandard);
                }
                if (shaderMetallicMapName != "") {
                    Texture metallicMapInStandard = mats[i].GetTexture("_MetallicGlossMap");
                    reshadedAsset.SetTexture(shaderMetallicMapName, metallicMapInStandard);
                }
                if (shaderNormalMapName != "") {
                    Texture normalMapInStandard = mats[i].GetTexture("_BumpMap");
                    reshadedAsset.SetTexture(shaderNormalMapName, normalMapInStandard);
                }
                if (shaderDetailMaskName != "") {
                    Texture detailMaskInStandard = mats[i].GetTexture("_DetailMask");
                    reshadedAsset.SetTexture(shaderDetailMaskName, detailMaskInStandard);
                }
                mats[i] = reshadedAsset;
            }
        }
        // sharedMaterials hands back an array copy, so the swaps take effect only once the array
        // is assigned back.
        renderer.sharedMaterials = mats;
    }

    void ReshadeScene() {
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just active
        // scene objects.
        renderers = Resources.FindObjectsOfTypeAll<MeshRenderer>();
        foreach(MeshRenderer renderer in renderers) {
            SwapRendererMaterial(renderer);
        }
    }
}
