// Stand-in for the Unity engine: UnityEngine.EventSystems.EventSystem, the input modules and the raycaster base.
// There is no pointer device: nothing is ever under the pointer. Selection is kept and raises select/deselect events.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        [SerializeField] private bool m_sendNavigationEvents = true;

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;
        private BaseInputModule m_CurrentInputModule;

        /// <summary>The last enabled event system, as in the engine; null when the scene has none.</summary>
        public static EventSystem current
        {
            get { return m_EventSystems.Count > 0 ? m_EventSystems[m_EventSystems.Count - 1] : null; }
            set
            {
                if (m_EventSystems.Remove(value))
                    m_EventSystems.Add(value);
            }
        }

        public bool sendNavigationEvents { get { return m_sendNavigationEvents; } set { m_sendNavigationEvents = value; } }
        public BaseInputModule currentInputModule { get { return m_CurrentInputModule; } }
        public GameObject currentSelectedGameObject { get { return m_CurrentSelected; } }
        public bool alreadySelecting { get { return m_SelectionGuard; } }

        /// <summary>Deselects the current object and selects the new one, sending them deselect and select events.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == m_CurrentSelected)
                return;
            m_SelectionGuard = true;
            try
            {
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        /// <summary>Whether the pointer is over a UI object, as the input module last saw it: never, with no pointer device.</summary>
        public bool IsPointerOverGameObject()
        {
            return IsPointerOverGameObject(PointerInputModule.kMouseLeftId);
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            return m_CurrentInputModule != null && m_CurrentInputModule.IsPointerOverGameObject(pointerId);
        }

        public void UpdateModules()
        {
            m_CurrentInputModule = null;
            foreach (var module in GetComponents<BaseInputModule>())
            {
                if (module != null && module.IsActive())
                {
                    m_CurrentInputModule = module;
                    break;
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_EventSystems.Add(this);
            UpdateModules();
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem
        {
            get { return GetComponent<EventSystem>(); }
        }

        public virtual bool IsPointerOverGameObject(int pointerId)
        {
            return false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            var system = eventSystem;
            if (system != null)
                system.UpdateModules();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            var system = eventSystem;
            if (system != null)
                system.UpdateModules();
        }
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        public const int kMouseLeftId = -1;

        /// <summary>The last event data of each pointer; with no pointer device it stays empty.</summary>
        protected Dictionary<int, PointerEventData> m_PointerData = new Dictionary<int, PointerEventData>();

        protected PointerEventData GetLastPointerEventData(int id)
        {
            PointerEventData data;
            m_PointerData.TryGetValue(id, out data);
            return data;
        }

        public override bool IsPointerOverGameObject(int pointerId)
        {
            var lastPointer = GetLastPointerEventData(pointerId);
            return lastPointer != null && lastPointer.pointerEnter != null;
        }

        /// <summary>The object under the mouse pointer as last seen; null with no pointer device.</summary>
        protected GameObject GetCurrentFocusedGameObject()
        {
            var lastPointer = GetLastPointerEventData(kMouseLeftId);
            return lastPointer != null ? lastPointer.pointerEnter : null;
        }
    }

    /// <summary>Reads no device: with no pointer or keyboard there is nothing to send.</summary>
    public class StandaloneInputModule : PointerInputModule
    {
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }
}
