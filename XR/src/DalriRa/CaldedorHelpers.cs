using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// Shared helpers of the scan viewer: node poses, the colour packing of the visibility buffer,
    /// tag indicators and properties panels, user lookup and moving to the scan closest to a tag.
    /// The interaction manager hands over its user and scan visitor managers on Awake.
    /// </summary>
    public static class CaldedorHelpers
    {
        private const string TAG_INDICATOR_RESOURCE = "CaldedorTagIndicator";
        private const string TAG_PROPERTIES_PANEL_RESOURCE = "CaldedorTagPropertiesPanel";

        private static CaldedorUsersManager _usersManager;
        private static ScanVisitorHandler _scanVisitorHandler;

        /// <summary>
        /// True while the project's users are being fetched.
        /// </summary>
        public static bool IsRequestingCaldedorUsers => _usersManager != null && _usersManager.RequestingUsers;

        public static void SetCaldedorManagers(CaldedorUsersManager usersManager, ScanVisitorHandler scanVisitorHandler)
        {
            _usersManager = usersManager;
            _scanVisitorHandler = scanVisitorHandler;
        }

        /// <summary>
        /// The user with this id, or null when unknown or not fetched yet.
        /// </summary>
        public static CaldedorUser GetCaldedorUser(string userID)
        {
            if (_usersManager == null)
            {
                return null;
            }

            return _usersManager.GetUser(userID);
        }

        /// <summary>
        /// Places a node in the project frame. The remote scene is Z-up and Unity Y-up, so Y and Z
        /// are swapped in the position and in the quaternion, as for the camera sent the other way.
        /// </summary>
        public static void SetCaldedorNodePose(Transform nodeTransform, Caldedor.Data.Pose pose)
        {
            nodeTransform.localPosition = new Vector3((float)pose.translation.x, (float)pose.translation.z, (float)pose.translation.y);
            nodeTransform.localRotation = new UnityEngine.Quaternion((float)pose.quaternion.x, (float)pose.quaternion.z, (float)pose.quaternion.y, (float)pose.quaternion.w);
        }

        /// <summary>
        /// The unique colour a mesh part is drawn with in the visibility render: the colour id's
        /// bytes, lowest first, as red, green, blue and alpha.
        /// </summary>
        public static Color UintToColour(uint colourID)
        {
            return new Color32((byte)(colourID & 0xFF), (byte)((colourID >> 8) & 0xFF), (byte)((colourID >> 16) & 0xFF), (byte)(colourID >> 24));
        }

        /// <summary>
        /// Reads the colour ids back from the captured pixels of the visibility render.
        /// </summary>
        public static void ColourArrayToUintArrayNew(ref Color32[] colours, ref uint[] colourIDs)
        {
            for (int i = 0; i < colours.Length; i++)
            {
                Color32 colour = colours[i];
                colourIDs[i] = colour.r | ((uint)colour.g << 8) | ((uint)colour.b << 16) | ((uint)colour.a << 24);
            }
        }

        /// <summary>
        /// Creates the in-scene marker of a tag at the centre of its box, in the project frame, with
        /// its tag group's material.
        /// </summary>
        public static CaldedorTagIndicator CreateTagIndicator(CaldedorTag caldedorTag)
        {
            Transform projectFrame = CaldedorInteractionManager.Instance.CaldedorVisitorHolder;
            GameObject indicatorObject = Object.Instantiate(Resources.Load<GameObject>(TAG_INDICATOR_RESOURCE), projectFrame);

            caldedorTag.GetBounds(out Vector3 min, out Vector3 max);
            indicatorObject.transform.localPosition = caldedorTag.GetBoundsCentre();
            if (max != min)
            {
                indicatorObject.transform.localScale = max - min;
            }

            CaldedorTagIndicator tagIndicator = indicatorObject.GetComponent<CaldedorTagIndicator>();
            tagIndicator.SetCaldedorTag(caldedorTag);

            CaldedorMaterialManager materialManager = Object.FindObjectOfType<CaldedorMaterialManager>();
            if (materialManager != null)
            {
                tagIndicator.SetMaterial(materialManager.GetTagMaterial(caldedorTag.ListID));
            }

            return tagIndicator;
        }

        /// <summary>
        /// Opens the properties panel of a tag or tag group; a tag's line starts from its box in the
        /// project frame.
        /// </summary>
        public static CaldedorTagPropertiesPanel CreateTagPropertiesPanel(CaldedorTagData caldedorTagData)
        {
            GameObject panelObject = Object.Instantiate(Resources.Load<GameObject>(TAG_PROPERTIES_PANEL_RESOURCE));
            CaldedorTagPropertiesPanel propertiesPanel = panelObject.GetComponent<CaldedorTagPropertiesPanel>();

            propertiesPanel.SetCaldedorTag(caldedorTagData, CaldedorInteractionManager.Instance.CaldedorVisitorHolder);

            return propertiesPanel;
        }

        /// <summary>
        /// Moves the user to the active scan closest to the tag, facing it.
        /// </summary>
        public static void MoveToClosestScan(CaldedorTag caldedorTag)
        {
            if (_scanVisitorHandler == null)
            {
                return;
            }

            Vector3 tagPosition = CaldedorInteractionManager.Instance.CaldedorVisitorHolder.TransformPoint(caldedorTag.GetBoundsCentre());
            _scanVisitorHandler.MoveToClosestScanNode(caldedorTag, tagPosition);
        }
    }
}
