using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrelia.Alignment
{
    // Class for handling logic around an object that has alignment surfaces i.e an aligable object
    public class AlignableObject : MonoBehaviour
    {
        /// <summary>
        /// Parent of every alignment and snapping plane; toggling it hides or shows all of them at
        /// once, so it must be active for any child plane to be visible or hit.
        /// </summary>
        private GameObject _surfaceHolder;
        /// <summary>
        /// Filled lazily on the first collider toggle and never cleared, so colliders added to the
        /// model later are not picked up.
        /// </summary>
        List<MeshCollider> meshColliders = new List<MeshCollider>();
        XR.CADLoad.MeshNodeViewModel _meshNodeViewModel;

        AlignmentManager _alignmentManager;
        AlignmentSnappingManager _alignmentSnappingManager;

        /// <summary>
        /// Indexed by side 0..5; every loop and switch below assumes exactly six entries, and each
        /// index is stored in its AlignableSurface via EstablishCallback.
        /// </summary>
        GameObject[] _alignmentSurfaces = new GameObject[6];
        GameObject[] _snappingSurfaces = new GameObject[6];

        /// <summary>
        /// One flag per side, same indexing as the surface arrays; Rotateable and CurrentlyAligned
        /// read it directly.
        /// </summary>
        bool[] _currentAlignedSides = new bool[6];

        Tallafen.ProductionLayout.ComponentInstance _componentInstance;

        /// <summary>
        /// Builds six visible alignment planes and six hidden snapping planes around the model's
        /// renderer bounds, then registers with both managers. Calling it twice creates a second
        /// holder and overwrites the arrays without removing the first set.
        /// </summary>
        public void GenerateAlignmentSurfaces(GameObject parentObject)
        {
            _alignmentManager = AlignmentManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;

            // Create a holder object to attach the surfaces to
            _surfaceHolder = new GameObject($"{"AlignmentSurfaceHolder"}");
            // The holder must be parented before lossyScale is read below, otherwise the offset
            // would ignore the model's scale.
            _surfaceHolder.transform.parent = parentObject.transform;
            _surfaceHolder.transform.localScale = Vector3.one;
            _surfaceHolder.SetActive(false);

            // Grab our alignment surface prefab from Alignment Manager
            GameObject _alignableSurface = _alignmentManager.GetAlignableSurfacePrefab();

            // Grab the bounding box of our alignable object
            _meshNodeViewModel = parentObject.GetComponent<XR.CADLoad.MeshNodeViewModel>();
            // Half extents come from max minus center, so for bounds with center 0 and max 3,
            // _modelBoundsX is 3 and the full width is 6.
            var modelBounds = _meshNodeViewModel.RendererBounds;

            // Set holder object position to the middle of the alignable object's bounding box
            _surfaceHolder.transform.localPosition = _meshNodeViewModel.CentreR;

            // Get the size of the Model
            float _modelBoundsX = modelBounds.max.x - modelBounds.center.x;
            // A flat side gives a zero half extent, which makes the planes on that axis
            // zero-sized.
            float _modelBoundsY = modelBounds.max.y - modelBounds.center.y;
            float _modelBoundsZ = modelBounds.max.z - modelBounds.center.z;

            // Accounting for already scaled bound values that we sometimes receive from the metadata XML file
            // for some reason, so this needs scaling up to compensate
            float _modelScaleFactor = 2;
            // Doubling turns half extents into full widths, used as plane scale; a half extent of
            // 3 gives a plane 6 units wide.
            float _boundsModifierX = _modelBoundsX * _modelScaleFactor;
            float _boundsModifierY = _modelBoundsY * _modelScaleFactor;
            float _boundsModifierZ = _modelBoundsZ * _modelScaleFactor;

            // This ensures the Alignable Surface plane are offset a little so they don't clip into the Model
            float _offsetScaleFactor = 0.0005f / _surfaceHolder.transform.lossyScale.x;

            // Calculate offset values
            float _valueOffsetX = _modelBoundsX + _offsetScaleFactor;
            float _valueOffsetY = _modelBoundsY + _offsetScaleFactor;
            float _valueOffsetZ = _modelBoundsZ + _offsetScaleFactor;

            // Scale the offset values, as we did above to the model
            float _offsetModifierX = _valueOffsetX * _modelScaleFactor;
            float _offsetModifierY = _valueOffsetY * _modelScaleFactor;
            float _offsetModifierZ = _valueOffsetZ * _modelScaleFactor;

            // Generate the surfaces
            for (int i = 0; i < 6; i++)
            {
                // Instantiate our Alignment Plane, and set it to a child of the new hodler
                _alignmentSurfaces[i] = Instantiate(_alignableSurface, _surfaceHolder.transform);

                // Grab the Scripts so we can send relevant information to the AlignmentSurfaces Manager
                var alignableSurface = _alignmentSurfaces[i].GetComponent<AlignableSurface>();
                GameObject alignableSurfaceGO = _alignmentSurfaces[i];

                // Grab the thinner highlighted surface
                Transform _thinSurface = alignableSurface.GetSurfaceRenderer().transform;
                // The thin renderer is unparented from its plane while placed, so the plane's
                // scale is not applied to it, and reparented once the switch is done.
                _thinSurface.SetParent(_surfaceHolder.transform);  // Reset the parent

                // NOTE: Yes, this is clunky but it works!
                switch (i)
                {
                    // Planes face outward by yaw or pitch, so each plane's local X and Y map to
                    // different model axes per side; the scale pairs follow that mapping.
                    case 0:
                        // Get the X position of the surface holder, take away model bounds
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(_modelBoundsX, 0, 0);

                        // Rotate the surface on the Y-Axis
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 90, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box, 
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierZ, _boundsModifierY, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition -= new Vector3(_valueOffsetX, 0, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(0, 90, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetX moves the plane clear of the model
                        // offsetZ ensures that the plane is generated at the right size
                        // y remains the as is
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierZ, _offsetModifierY, 1);
                        break;

                    case 1:
                        // Get the X position of the surface holder, add model bounds
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(_modelBoundsX, 0, 0);

                        // Rotate the surface on the Y-Axis - Opposite direction to above
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, -90, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierZ, _boundsModifierY, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition += new Vector3(_valueOffsetX, 0, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(0, -90, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetX moves the plane clear of the model
                        // offsetZ ensures that the plane is generated at the right size
                        // y remains the as is
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierZ, _offsetModifierY, 1);
                        break;

                    case 2:
                        // Get the Y position of the surface holder, take away model bounds
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, _modelBoundsY, 0);

                        // Rotate the surface on the X-Axis
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(-90, 0, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierZ, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition -= new Vector3(0, _valueOffsetY, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(-90, 0, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetY moves the plane clear of the model
                        // offsetX and offsetZ ensure that the plane is generated at the right size
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierZ, 1);
                        break;

                    case 3:
                        // Get the Y position of the surface holder, add model bounds
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, _modelBoundsY, 0);

                        // Rotate the surface on the X-Axis - Opposite to above
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(90, 0, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierZ, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition += new Vector3(0, _valueOffsetY, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(90, 0, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetY moves the plane clear of the model
                        // offsetX and offsetZ ensure that the plane is generated at the right size
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierZ, 1);
                        break;

                    // No rotation here: this side keeps the prefab's default facing, so its planes
                    // use X and Y widths unchanged.
                    case 4:
                        // Get the Z position of the surface holder, take away model bounds
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, 0, _modelBoundsZ);

                        //What follows is a hack that renders the plane visible for Alignment:Face Frame. 
                        //There may be a more correct way to do this - but it works!
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierY, 1);

                        _thinSurface.transform.localPosition -= new Vector3(0, 0, _valueOffsetZ);

                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierY, 1);
                        break;

                    case 5:
                        // Get the Z position of the surface holder, add model bounds
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, 0, _modelBoundsZ);

                        // Rotate the surface on the Y-Axis
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 180, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierY, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition += new Vector3(0, 0, _valueOffsetZ);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(0, 180, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetZ moves the plane clear of the model
                        // offsetX and offsetY ensure that the plane is generated at the right size
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierY, 1);
                        break;
                }

                // Surfaces start hidden; ShowAlignmentSurfaces turns them on later.
                _alignmentSurfaces[i].SetActive(false);

                // Reparenting with world position kept holds the thin surface where it was placed
                // while it follows the plane from now on.
                _thinSurface.SetParent(_alignmentSurfaces[i].transform);    // Reset the parent

                // A function is being sent along with its index, establish the callback
                // This needs to be done to ensure that the function doesn't fire for all AlignmentSurfaces during Alignment
                alignableSurface.EstablishCallback(() => {
                    // Captures this surface and object so that selecting one plane reports only
                    // itself to AlignmentManager.
                    _alignmentManager.AlignableSurfaceSelected(alignableSurface, alignableSurfaceGO, alignableSurface.GetSurfaceRenderer(), this);
                }, i);
            }

            // Since everything is successful, Let's pass over this AlignableObject to AlignmentManager
            _alignmentManager.AlignableObjectCreated(this);

            // Now generate the snapping surfaces, and parent it to it's relative sides
            _boundsModifierX *= 2;
            _boundsModifierY *= 2;
            _boundsModifierZ *= 2;

            // Create Snapping Surfaces
            _alignableSurface = AlignmentSnappingManager.Instance.GetSnappingPlane();

            // Snapping sides use the opposite sign from the alignment sides at the same index,
            // e.g. side 0 sits at +X here but at -X above. Rays returned by GetRays follow this
            // ordering.
            for (int i = 0; i < 6; i++)
            {
                // Instantiate our Alignment Plane, and set it to a child of the new hodler
                _snappingSurfaces[i] = Instantiate(_alignableSurface, _surfaceHolder.transform);

                switch (i)
                {
                    case 0:
                        // Get the X position of the surface holder, add model bounds
                        _snappingSurfaces[i].transform.localPosition += new Vector3(_modelBoundsX, 0, 0);

                        // Rotate the surface on the Y-Axis
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(0, 90, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box, 
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _snappingSurfaces[i].transform.localScale = new Vector3(_boundsModifierZ, _boundsModifierY, 1);
                        break;

                    case 1:
                        // Get the X position of the surface holder, take away model bounds
                        _snappingSurfaces[i].transform.localPosition -= new Vector3(_modelBoundsX, 0, 0);

                        // Rotate the surface on the Y-Axis
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(0, -90, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _snappingSurfaces[i].transform.localScale = new Vector3(_boundsModifierZ, _boundsModifierY, 1);
                        break;

                    case 2:
                        // Get the Y position of the surface holder, add model bounds
                        _snappingSurfaces[i].transform.localPosition += new Vector3(0, _modelBoundsY, 0);

                        // Rotate the surface on the X-Axis
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(-90, 0, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _snappingSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierZ, 1);
                        break;

                    case 3:
                        // Get the Y position of the surface holder, take away model bounds
                        _snappingSurfaces[i].transform.localPosition -= new Vector3(0, _modelBoundsY, 0);

                        // Rotate the surface on the X-Axis
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(90, 0, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _snappingSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierZ, 1);
                        break;

                    case 4:
                        // Get the Z position of the surface holder, add model bounds
                        _snappingSurfaces[i].transform.localPosition += new Vector3(0, 0, _modelBoundsZ);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _snappingSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierY, 1);
                        break;

                    case 5:
                        // Get the Z position of the surface holder, take away model bounds
                        _snappingSurfaces[i].transform.localPosition -= new Vector3(0, 0, _modelBoundsZ);

                        // Rotate the surface on the Y-Axis
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(0, 180, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _snappingSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierY, 1);
                        break;
                }

                _snappingSurfaces[i].SetActive(false);
            }

            // Only this overload registers with the snapping manager and builds snapping planes.
            _alignmentSnappingManager.AddAlignableObject(this);
        }


        /// <summary>
        /// Same alignment planes but sized from the given bounds, with the holder at the parent's
        /// origin rather than the model centre. No snapping planes are made and neither manager is
        /// told, and _meshNodeViewModel stays unset, so the snapping getters and
        /// GetMeshNodeViewModel depend on the other overload having run.
        /// </summary>
        public void GenerateAlignmentSurfaces(GameObject parentObject, Bounds alignmentBounds)
        {
            _alignmentManager = AlignmentManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;

            // Create a holder object to attach the surfaces to
            _surfaceHolder = new GameObject($"{"AlignmentSurfaceHolder"}");
            _surfaceHolder.transform.parent = parentObject.transform;
            _surfaceHolder.transform.localScale = Vector3.one;
            // Bounds here are taken as local to the parent, centred on its origin.
            _surfaceHolder.transform.localPosition = Vector3.zero;
            _surfaceHolder.SetActive(false);

            // Grab our alignment surface prefab from Alignment Manager
            GameObject _alignableSurface = _alignmentManager.GetAlignableSurfacePrefab();

            // Get the size of the Model
            float _modelBoundsX = alignmentBounds.max.x - alignmentBounds.center.x;
            float _modelBoundsY = alignmentBounds.max.y - alignmentBounds.center.y;
            float _modelBoundsZ = alignmentBounds.max.z - alignmentBounds.center.z;

            // Accounting for already scaled bound values that we sometimes receive from the metadata XML file
            // for some reason, so this needs scaling up to compensate
            float _modelScaleFactor = 2;
            float _boundsModifierX = _modelBoundsX * _modelScaleFactor;
            float _boundsModifierY = _modelBoundsY * _modelScaleFactor;
            float _boundsModifierZ = _modelBoundsZ * _modelScaleFactor;

            // This ensures the Alignable Surface plane are offset a little so they don't clip into the Model
            float _offsetScaleFactor = 0.0005f / _surfaceHolder.transform.lossyScale.x;

            // Calculate offset values
            float _valueOffsetX = _modelBoundsX + _offsetScaleFactor;
            float _valueOffsetY = _modelBoundsY + _offsetScaleFactor;
            float _valueOffsetZ = _modelBoundsZ + _offsetScaleFactor;

            // Scale the offset values, as we did above to the model
            float _offsetModifierX = _valueOffsetX * _modelScaleFactor;
            float _offsetModifierY = _valueOffsetY * _modelScaleFactor;
            float _offsetModifierZ = _valueOffsetZ * _modelScaleFactor;

            // Generate the surfaces
            for (int i = 0; i < 6; i++)
            {
                // Instantiate our Alignment Plane, and set it to a child of the new hodler
                _alignmentSurfaces[i] = Instantiate(_alignableSurface, _surfaceHolder.transform);

                // Grab the Scripts so we can send relevant information to the AlignmentSurfaces Manager
                var alignableSurface = _alignmentSurfaces[i].GetComponent<AlignableSurface>();
                GameObject alignableSurfaceGO = _alignmentSurfaces[i];

                // Grab the thinner highlighted surface
                Transform _thinSurface = alignableSurface.GetSurfaceRenderer().transform;
                _thinSurface.SetParent(_surfaceHolder.transform);  // Reset the parent

                // NOTE: Yes, this is clunky but it works!
                switch (i)
                {
                    case 0:
                        // Get the X position of the surface holder, take away model bounds
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(_modelBoundsX, 0, 0);

                        // Rotate the surface on the Y-Axis
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 90, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box, 
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierZ, _boundsModifierY, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition -= new Vector3(_valueOffsetX, 0, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(0, 90, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetX moves the plane clear of the model
                        // offsetZ ensures that the plane is generated at the right size
                        // y remains the as is
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierZ, _offsetModifierY, 1);
                        break;

                    case 1:
                        // Get the X position of the surface holder, add model bounds
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(_modelBoundsX, 0, 0);

                        // Rotate the surface on the Y-Axis - Opposite direction to above
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, -90, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierZ, _boundsModifierY, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition += new Vector3(_valueOffsetX, 0, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(0, -90, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetX moves the plane clear of the model
                        // offsetZ ensures that the plane is generated at the right size
                        // y remains the as is
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierZ, _offsetModifierY, 1);
                        break;

                    case 2:
                        // Get the Y position of the surface holder, take away model bounds
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, _modelBoundsY, 0);

                        // Rotate the surface on the X-Axis
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(-90, 0, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierZ, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition -= new Vector3(0, _valueOffsetY, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(-90, 0, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetY moves the plane clear of the model
                        // offsetX and offsetZ ensure that the plane is generated at the right size
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierZ, 1);
                        break;

                    case 3:
                        // Get the Y position of the surface holder, add model bounds
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, _modelBoundsY, 0);

                        // Rotate the surface on the X-Axis - Opposite to above
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(90, 0, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierZ, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition += new Vector3(0, _valueOffsetY, 0);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(90, 0, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetY moves the plane clear of the model
                        // offsetX and offsetZ ensure that the plane is generated at the right size
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierZ, 1);
                        break;

                    case 4:
                        // Get the Z position of the surface holder, take away model bounds
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, 0, _modelBoundsZ);

                        //What follows is a hack that renders the plane visible for Alignment:Face Frame. 
                        //There may be a more correct way to do this - but it works!
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierY, 1);

                        _thinSurface.transform.localPosition -= new Vector3(0, 0, _valueOffsetZ);

                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierY, 1);
                        break;

                    case 5:
                        // Get the Z position of the surface holder, add model bounds
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, 0, _modelBoundsZ);

                        // Rotate the surface on the Y-Axis
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 180, 0);

                        // Scale it to the matching size of the Alignable Object's Bounding Box,
                        // ref the FaceFrame case for reasoning as to why they are x,z,y rather than x,y,z :)
                        _alignmentSurfaces[i].transform.localScale = new Vector3(_boundsModifierX, _boundsModifierY, 1);

                        // Reset the position of out thin surface
                        _thinSurface.transform.localPosition += new Vector3(0, 0, _valueOffsetZ);

                        // Rotate it the same as the Alignment Surface
                        _thinSurface.transform.localEulerAngles = new Vector3(0, 180, 0);

                        // Scale the thin surface, taking into account the off
                        // offsetZ moves the plane clear of the model
                        // offsetX and offsetY ensure that the plane is generated at the right size
                        _thinSurface.transform.localScale = new Vector3(_offsetModifierX, _offsetModifierY, 1);
                        break;
                }

                _alignmentSurfaces[i].SetActive(false);

                _thinSurface.SetParent(_alignmentSurfaces[i].transform);    // Reset the parent

                // A function is being sent along with its index, establish the callback
                // This needs to be done to ensure that the function doesn't fire for all AlignmentSurfaces during Alignment
                alignableSurface.EstablishCallback(() => {
                    _alignmentManager.AlignableSurfaceSelected(alignableSurface, alignableSurfaceGO, alignableSurface.GetSurfaceRenderer(), this);
                }, i);
            }
        }

        // Disable irrelevant surfaces
        public void AlignmentSurfaceSelected(GameObject surface)
        {
            // Comparison is by reference to the selected plane's GameObject; a surface not in the
            // array hides all six.
            foreach (var alignmentSurface in _alignmentSurfaces)
            {
                if (alignmentSurface != surface)
                {
                    alignmentSurface.SetActive(false);
                }
            }
        }

        // Reenable disabled surfaces
        public void AlignmentSurfaceDeselected()
        {
            foreach (var alignmentSurface in _alignmentSurfaces)
            {
                alignmentSurface.SetActive(true);
            }
        }

        /// <summary>
        /// The main way to display the surfaces, this does more than just showing the surfaces. 
        /// (e.g highlighting the surfaces). AlignmentManager calls _alignmentManager.ObjectHovered and passes the targetObjects
        /// AlignableObject component which contains a ref to this Script. Therefore, everytime an object is hovered , it calls these methods to display the
        /// surfaces so it is important to keep that in mind.
        /// </summary>
        #region Alignment Surfaces State
        public void ShowAlignmentSurfaces()
        {
            // If surfaces are already being shown, then return, de-bounce to ensure we dont fire this multiple times.
            if (_surfaceHolder.activeInHierarchy) return;

            // Model colliders are turned off so rays hit the alignment planes rather than the mesh
            // behind them.
            SetModelColliderState(false);

            // Displays the holder
            _surfaceHolder.SetActive(true);

            // Displays the surfaces themselves
            foreach (var alignmentSurface in _alignmentSurfaces)
            {
                alignmentSurface.SetActive(true);
            }
        }

        public void HideAlignmentSurfaces()
        {
            SetModelColliderState(true);

            _surfaceHolder.SetActive(false);

            foreach (var alignmentSurface in _alignmentSurfaces)
            {
                alignmentSurface.SetActive(false);
            }
        }

        /// <summary>
        /// Changes the material of all six thin surfaces at once. Using .material gives each
        /// renderer its own instance.
        /// </summary>
        public void SetAlignmentSurfacesLockedState(Material surfaceMaterial)
        {
            foreach (var alignedSurface in _alignmentSurfaces)
            {
                alignedSurface.GetComponent<AlignableSurface>().GetSurfaceRenderer().material = surfaceMaterial;
            }
        }

        public void SetAlignableCollidersState(bool state)
        {
            SetModelColliderState(state);
        }

        #endregion

        #region Snapping Surface
        public void EnablePlaneCollision()
        {
            // Shares the holder with the alignment planes, so turning snapping off also hides any
            // alignment planes that are showing.
            _surfaceHolder.SetActive(true); // The holder needs to be active to display the surfaces

            foreach (var surface in _snappingSurfaces)
            {
                surface.SetActive(true);
            }
        }

        public void DisablePlaneCollision()
        {
            _surfaceHolder.SetActive(false);

            foreach (var surface in _snappingSurfaces)
            {
                surface.SetActive(false);
                // The renderer is switched off as well, so reactivating a plane does not draw it
                // unless something enables the renderer again.
                surface.GetComponent<MeshRenderer>().enabled = false;
            }
        }
        #endregion

        // Get relevant data for when AlignablesSnappingManager iterates through an initialized object
        #region Alignment Getters
        // Get all 6 rays for snapping
        public RayStruct[] GetRays()
        {
            // Index i gives the world position and outward forward of snapping side i. Throws if
            // the snapping planes were never built.
            RayStruct[] rays = new RayStruct[6];

            for (int i = 0; i < _snappingSurfaces.Length; i++)
            {
                rays[i].Position = _snappingSurfaces[i].transform.position;
                rays[i].Direction = _snappingSurfaces[i].transform.forward;
            }

            return rays;
        }

        // Retrieve ray that belongs to index passed in by arg
        public RayStruct GetRay(int sideIndex)
        {
            return new RayStruct()
            {
                Position = _snappingSurfaces[sideIndex].transform.position,
                Direction = _snappingSurfaces[sideIndex].transform.forward
            };
        }

        // Get the position of the specified index
        public Vector3 GetPositionOfSide(int sideIndex)
        {
            return _snappingSurfaces[sideIndex].transform.position;
        }

        // Get the osition of all sides
        public Vector3[] GetPositionOfSides()
        {
            Vector3[] positions = new Vector3[6];

            for (int i = 0; i < _snappingSurfaces.Length; i++)
            {
                positions[i] = _snappingSurfaces[i].transform.position;
            }

            return positions;
        }

        // Get the middle of the object
        public Vector3 GetModelCentre()
        {
            var modelCentre = Vector3.zero;

            foreach (var surface in _snappingSurfaces)
            {
                modelCentre += surface.transform.position;
            }

            // The average of six planes that sit in opposing pairs gives the holder's centre in
            // world space.
            modelCentre /= 6;

            return modelCentre;
        }

        // Get what sides are currently aligned
        public bool[] GetAlignedSides()
        {
            // Returns the live array, not a copy, so callers' writes change this object's state.
            return _currentAlignedSides;
        }
        #endregion

        #region Alignment Control
        public void AddAlignedSide(int sideIndex)
        {
            _currentAlignedSides[sideIndex] = true;
        }

        public void RemoveAlignedSide(int sideIndex)
        {
            _currentAlignedSides[sideIndex] = false;
        }

        public void RemoveAlignedSides()
        {
            for (int i = 0; i < _currentAlignedSides.Length; i++)
            {
                _currentAlignedSides[i] = false;
            }
        }

        public bool CurrentlyAligned()
        {
            foreach (var aSide in _currentAlignedSides)
            {
                if (aSide == true)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Rotation is blocked while any of sides 0, 1, 4 or 5 is aligned; sides 2 and 3 alone
        /// still allow it.
        /// </summary>
        public bool Rotateable()
        {
            if (_currentAlignedSides[0] == true ||  // Front
                _currentAlignedSides[1] == true ||  // Left
                _currentAlignedSides[4] == true ||  // Top
                _currentAlignedSides[5] == true)    // Back
            {
                return false;
            }

            else
                return true;
        }

        #region Helpers
        private void GetColliders()
        {
            // _surfaceHolder.transform.parent is the parent model that contains the colliders
            var modelColliders = _surfaceHolder.transform.parent.GetComponentsInChildren<MeshCollider>();
            // NameToLayer returns -1 when the layer is missing, and then no collider matches.
            int _cadMask = LayerMask.NameToLayer("CADModel");

            foreach (var collider in modelColliders)
            {
                if (collider.gameObject.layer == _cadMask)
                {
                    meshColliders.Add(collider);
                }
            }
        }

        private void SetModelColliderState(bool state)
        {
            if(meshColliders.Count == 0)
                GetColliders();

            for (int i = 0; i < meshColliders.Count; i++)
            {
                // Destroyed colliders compare equal to null in Unity and are skipped rather than
                // removed.
                if(meshColliders[i] != null)
                    meshColliders[i].enabled = state;    // Disable the main collider of the model
            }
        }

        public XR.CADLoad.MeshNodeViewModel GetMeshNodeViewModel()
        {
            return _meshNodeViewModel;
        }

        public Tallafen.ProductionLayout.ComponentInstance GetComponentInstance()
        {
            if (_componentInstance == null)
            {
                // Cached after the first hit; a null result is looked up again on each call.
                _componentInstance = this.GetComponentInParent<Tallafen.ProductionLayout.ComponentInstance>();
            }
            return _componentInstance;
        }
        #endregion

        private void OnDestroy()
        {
            // If the scene has changed, we need to destroy the alignment manager and snapping manager componets. Otherwise, we recieve
            // an exception due to the code attempting to call ValueChanged (e.g from NEW_MODEL). This is due to the fact that the ValueChanged
            // subscriber has gone, so instead, this should act as a safeguard until onDestroy is refractored, so that it doesnt permentantly destroy
            if (_alignmentManager && _alignmentSnappingManager)
            {
                _alignmentManager.AlignableObjectDestroyed(this);
                _alignmentSnappingManager.RemoveAlignableObject(this);
            }
        }
    }
}
