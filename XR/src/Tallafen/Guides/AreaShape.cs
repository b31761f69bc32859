/*
 * Colours an area guide shape: after the base setup assigns the active transform, the renderer on
 * its first child is cached. SetColor writes a colour to that renderer's material, hands the
 * material to the shapes manager and stores the colour in the guide data.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Tallafen.Guides
{
    public class AreaShape : GuideShape
    {
        // This shape's mesh renderer
        private MeshRenderer _meshRenderer;

        public override Task InitialiseFromData(string name, int shapeInstancesIndex)
        {
            base.InitialiseFromData(name, shapeInstancesIndex);

            // Get the mesh renderer
            _meshRenderer = ActiveTransform.GetChild(0).GetComponent<MeshRenderer>();
            return Task.CompletedTask;
        }

        public override Task InitialiseAsNew(string name, Shape shape)
        {
            base.InitialiseAsNew(name, shape);

            // Get the mesh renderer
            _meshRenderer = ActiveTransform.GetChild(0).GetComponent<MeshRenderer>();

            SetColor(DataManager.GetShapeColor(this));
            
            return Task.CompletedTask;
        }

        // Set the colour of this shape's material
        public void SetColor(Color color)
        {
            AreaShapeColor = color;

            // Renderer.material gives this renderer its own material instance, so recolouring one
            // area does not change others that share the asset.
            Material material = _meshRenderer.material;
            material.color = color;
            _meshRenderer.material = material;

            _shapeManager.AddMaterialToList(material);
            
            DataManager.SetShapeColor(this, color);
        }
    }
}
