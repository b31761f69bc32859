/*
 * Represents a scan node: it exposes its node data through the node interfaces and creates the
 * scan's visitor indicator. Initialize stores the parent workzone, which CreateScan needs.
 * SetScanVisitorHandler stores the handler that the row-select action uses. CreateScan places the
 * indicator at this transform's local pose under the interaction manager's visitor holder and
 * registers it with that manager and with the workzone. It leaves the indicator hidden. Until
 * CreateScan has run, the visitor is null.
 */
using System.Collections;

using UnityEngine;

namespace DalriRa
{
    public class ScanHandler : MonoBehaviour, ICaldedorUpdatable, ICaldedorNode
    {
        [SerializeField] private GameObject _scanVisitorIndicator = null;

        private CaldedorNodeData _caldedorNodeData = null;
        private WorkzoneNodeData _parentWorkzoneNode = null;

        private ScanVisitorIndicator _scanVisitor = null;

        /// <summary>
        /// Becomes true only after CreateScan completes; it stays false when the scan had no data
        /// or no parts.
        /// </summary>
        private bool _scanCreated = false;
        public bool ScanCreated { get => _scanCreated; }

        public ScanVisitorIndicator ScanVisitor { get => _scanVisitor; }

        private ScanVisitorHandler _scanVisitorHandler = null;

        #region Public methods
        public void Initialize(WorkzoneNodeData parentWorkzone)
        {
            _parentWorkzoneNode = parentWorkzone;
        }

        public void SetScanVisitorHandler(ScanVisitorHandler scanVisitorHandler)
        {
            _scanVisitorHandler = scanVisitorHandler;
        }

        public void SetCaldedorUpdatableVisibility(bool visible)
        {
            // Follows the parent directly; there is no separate per-scan toggle.
            gameObject.SetActive(visible);
        }

        public CaldedorNodeType GetCaldedorNodeType()
        {
            return _caldedorNodeData.NodeType;
        }

        public string GetCaldedorNodeID()
        {
            return _caldedorNodeData.ID;
        }

        public string GetCaldedorNodeName()
        {
            return _caldedorNodeData.Name;
        }

        public System.Action GetOnUIRowSelectedAction()
        {
            return () => {
                // Uses the handler from SetScanVisitorHandler and the visitor made by CreateScan,
                // so both must exist before a row is selected.
                _scanVisitorHandler.MoveToScanLocation(_scanVisitor);
            };
        }

        public System.Action<bool> GetOnUIRowToggleSelectionAction()
        {
            // Scans offer no toggle action for their UI row.
            return null;
        }

        public void SetCaldedorNodeData(CaldedorNodeData caldedorNodeData)
        {
            _caldedorNodeData = caldedorNodeData;
        }

        public CaldedorNodeData GetCaldedorNodeData()
        {
            return _caldedorNodeData;
        }

        public Transform GetNodeTransform()
        {
            return transform;
        }

        public uint GetCaldedorMeshPartCount()
        {
            return _caldedorNodeData.MeshPartCount;
        }

        /// <summary>
        /// A coroutine with no real yield, so it finishes within the step that starts it.
        /// </summary>
        public IEnumerator CreateScan()
        {
            if (_caldedorNodeData == null || _caldedorNodeData.MeshPartCount == 0)
            {
                yield break;
            }

            var caldedor = CaldedorInteractionManager.Instance;
            var scanVisitorHolder = caldedor.CaldedorVisitorHolder;

            GameObject visitorIndicator = Instantiate(_scanVisitorIndicator, scanVisitorHolder);
            visitorIndicator.transform.localPosition = transform.localPosition;
            // Local position and rotation are copied as-is, so the indicator lines up with the
            // scan relative to its own holder.
            visitorIndicator.transform.localRotation = transform.localRotation;

            _scanVisitor = visitorIndicator.GetComponent<ScanVisitorIndicator>();

            // Registers with the interaction manager's visitor handler, which may differ from the
            // one stored by SetScanVisitorHandler.
            caldedor.ScanVisitorHandler.AddScanVisitIndicator(_caldedorNodeData.ID, _caldedorNodeData.Name, _scanVisitor, gameObject, false);
            // Created hidden; SetScanVisitorVisibility shows it.
            visitorIndicator.SetActive(false);

            _parentWorkzoneNode.AddScanVisitorIndicator(_scanVisitor);

            _scanCreated = true;
            yield break;
        }

        public void SetScanVisitorVisibility(bool visibility)
        {
            // Requires CreateScan to have created the visitor first.
            _scanVisitor.gameObject.SetActive(visibility);
        }
        #endregion
    }
}
