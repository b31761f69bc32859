/*
 * Asset type, made from Unity's Create menu, that holds a poseable model's display name, posed
 * prefab and thumbnail.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PoseableModelDefinition", menuName = "Solrelia/Poseable Model Definition")]
public class PoseableModelDefinition : ScriptableObject
{
    public string Name;
    public GameObject PosedModelPrefab;
    public Sprite Thumbnail;
}
