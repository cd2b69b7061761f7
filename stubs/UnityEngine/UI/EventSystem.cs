// Stand-in for Unity's UnityEngine.EventSystems: the selection, pointer event data and the handler interfaces.
// There is no raycasting: the host sends pointer events straight to the handlers of the object it means.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => enabled && gameObject.activeInHierarchy;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> _systems = new();
        bool _selecting;

        public static EventSystem current => _systems.Count > 0 ? _systems[0] : null;
        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable() => _systems.Add(this);
        void OnDisable() => _systems.Remove(this);
        void OnDestroy() => _systems.Remove(this);

        // Nothing is raycast here, so the pointer is over no UI.
        public bool IsPointerOverGameObject() => false;

        // As Unity: the old selection is told it lost it, then the new one that it has it.
        public void SetSelectedGameObject(GameObject selected)
        {
            if (_selecting || selected == currentSelectedGameObject) return;
            _selecting = true;
            var data = new BaseEventData(this);
            var old = currentSelectedGameObject;
            if (old != null) old.GetComponent<UI.Selectable>()?.OnDeselect(data);
            currentSelectedGameObject = selected;
            if (selected != null) selected.GetComponent<UI.Selectable>()?.OnSelect(data);
            _selecting = false;
        }
    }

    public class StandaloneInputModule : UIBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}
