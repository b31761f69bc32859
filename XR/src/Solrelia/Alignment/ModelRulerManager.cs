/*
 * Owns six distance rulers for one model, one per AlignmentDirection, and shows how far each side
 * of the model is from nearby alignment geometry. Start builds the rulers under a holder that
 * cancels the model's scale. Initialize must run after Start, because it tags the rulers Start
 * created with the model's instance id and registers this manager with MeasurementBehaviour.
 * PollRays updates the rulers by casting the model's six rays itself. UpdateRayPositions instead
 * takes positions and a hit surface from the caller and also shows that surface.
 */
using UnityEngine;
using Tallafen.ProductionLayout;

namespace Solrelia.Alignment
{
    public class ModelRulerManager : MonoBehaviour
    { 
        private AlignmentDistanceRuler[] Rulers = new AlignmentDistanceRuler[6];
        private AlignableObject AligningObject;
        private GameObject AlignmentDistanceRulersHolder;
        private AlignmentDistanceBehaviour AlignmentDistanceBehaviour; 
        private LayerMask AlignmentLayerMask;

        GameObject[] AlignmentSurfaces = new GameObject[6];

        /// <summary>
        /// This is the raycast length in world units, and a hit beyond it leaves the ruler hidden.
        /// </summary>
        float MaxDistanceRulerDistance = 0.5f;


        public void SetAlignableObjectReference(AlignableObject aligningObject)
        {
            AligningObject = aligningObject;
        }
        public void UpdateRayPositions(int rayIndex, Vector3 rayStartLocation, Vector3 rayEndLocation, GameObject alignmentSurface)
        {
            // Equal endpoints mean zero distance, so the ruler is hidden, but the surface is still
            // stored and its renderer shown.
            if(rayStartLocation != rayEndLocation)
            {
                Rulers[rayIndex].SetRulerPositions(rayStartLocation, rayEndLocation);
                Rulers[rayIndex].EnableRuler();
            }
            else
            {
                Rulers[rayIndex].DisableRuler();
            }
            AlignmentSurfaces[rayIndex] = alignmentSurface;
            RenderAlignmentSide(rayIndex, true);
        }

        public void PollRays()
        {
            // The raycasts run between EnableAlignment and DisableAlignment so they can hit the
            // plane colliders of other registered objects. If alignment was already active, the
            // closing DisableAlignment still switches it off.
            AlignmentSnappingManager.Instance.EnableAlignment(gameObject);

            // Ray index i must match Rulers[i], whose direction was set from the same index in
            // Start.
            RayStruct[] Rays = AligningObject.GetRays();
            for (int i = 0; i < 6; i++)
            {
                if (Physics.Raycast(Rays[i].Position, Rays[i].Direction, out RaycastHit hitinfo, MaxDistanceRulerDistance, AlignmentLayerMask))
                {
                    // A hit closer than 0.05 units counts as touching, so no ruler is drawn.
                    if(hitinfo.distance < 0.05f)
                    {
                        Rulers[i].DisableRuler();
                    }
                    else
                    {
                        
                        Rulers[i].SetRulerPositions(Rays[i].Position, hitinfo.point); // uses points and not distance
                        Rulers[i].EnableRuler();
                    }
                }
                else
                {
                    Rulers[i].DisableRuler();
                }
            }

            AlignmentSnappingManager.Instance.DisableAlignment();

        }
        public void EnableRulers()
        {
            PollRays();
        }
        public void DisableRuler(int index)
        {
            Rulers[index].DisableRuler();
            // The side is hidden before the surface reference is cleared. In the reverse order,
            // RenderAlignmentSide would find null and leave the mesh visible.
            RenderAlignmentSide(index, false);
            AlignmentSurfaces[index] = null;
        }
        public void DisableRulers()
        {
            foreach (AlignmentDistanceRuler i in Rulers)
            {
                i.DisableRuler();
            }
        }
        public AlignmentDistanceRuler[] GetAlignmentDistanceRulers()
        {
            return Rulers;
        }
        public void Initialize()
        {
            // A ComponentInstance must exist on this object or a parent, and Rulers must already
            // be filled by Start.
            int instanceId = this.GetComponentInParent<ComponentInstance>().InstanceId;
            MeasurementBehaviour.Instance.AddModelRulerManager(instanceId, this);
            for (int i = 0; i < Rulers.Length; i++)
            {
                Rulers[i].SetInstance(instanceId);
            }
        }
        public void RenderAlignmentSide(int index, bool state)
        {
            if(AlignmentSurfaces[index] != null)
                AlignmentSurfaces[index].GetComponent<MeshRenderer>().enabled = state;
        }
        private void Start()
        {
            AlignmentDistanceRulersHolder = new GameObject("AlignmentDistanceRulersHolder");
            AlignmentDistanceRulersHolder.transform.parent = this.gameObject.transform;
            AlignmentDistanceRulersHolder.transform.localPosition = Vector3.zero;
            AlignmentDistanceRulersHolder.transform.localRotation = Quaternion.identity;
            // set scale
            float modelScale = gameObject.transform.lossyScale.x;
            // Dividing by the x component assumes uniform scale. With a lossyScale of 2, the
            // holder gets 0.5, so the rulers keep their world size.
            AlignmentDistanceRulersHolder.transform.localScale = Vector3.one / modelScale;


            Camera LocalClient = Camera.main;

            AlignmentDistanceBehaviour = AlignmentDistanceBehaviour.Instance;
            AlignmentLayerMask = AlignmentDistanceBehaviour.GetAlignmentLayerMask();

            for (int i = 0; i < 6; i++)
            {
                Rulers[i] = Instantiate(AlignmentDistanceBehaviour.GetDistanceRulerPrefab(), AlignmentDistanceRulersHolder.transform);
                Rulers[i].SetRulerAlignmentDirection((AlignmentDirection)i);
                Rulers[i].SetAttachedModel(gameObject.transform.parent.gameObject);
                Rulers[i].DisableRuler();
            }
        }
    }
}
