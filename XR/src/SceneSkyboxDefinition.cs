/*
 * An asset pairing a skybox material with the name and thumbnail its button shows.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "SceneSkyboxDefinition", menuName = "Solrelia/Scene Skybox")]
public class SceneSkyboxDefinition : ScriptableObject
{
    public string Name;
    public Material SkyboxMaterial;
    public Sprite Thumbnail;
}
