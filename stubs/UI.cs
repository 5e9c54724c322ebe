// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and TextMesh Pro (TMPro):
// the members the mod and the game's stand-in call. Nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
public class Graphic : MonoBehaviour {
    public Color color = Color.white;
    public bool raycastTarget = true;
    public RectTransform rectTransform => (RectTransform)transform;
}

public class Image : Graphic {
    public enum Type { Simple, Sliced, Tiled, Filled }
    public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
    Sprite over;
    public Sprite sprite;
    public Sprite overrideSprite { get => over ? over : sprite; set => over = value; }
    public Type type;
    public bool fillCenter = true, preserveAspect, useSpriteMesh, fillClockwise = true;
    public float pixelsPerUnitMultiplier = 1, fillAmount = 1;
    public FillMethod fillMethod = FillMethod.Radial360;
    public int fillOrigin;
}

public class Mask : MonoBehaviour { public bool showMaskGraphic = true; }

public class LayoutElement : MonoBehaviour { public bool ignoreLayout; }

public struct SpriteState { public Sprite selectedSprite; }

public class Button : MonoBehaviour {
    public Image image;
    public SpriteState spriteState;
    public bool interactable = true;
    /// <summary>
    /// Unity's Selectable.IsInteractable also returns false when an enclosing CanvasGroup disallows
    /// interaction. This stub returns only the flag.
    /// </summary>
    public bool IsInteractable() => interactable;
}
}

namespace UnityEngine.EventSystems {
public class BaseEventData { }
public class AxisEventData : BaseEventData { }
public class PointerEventData : BaseEventData {
    public enum InputButton { Left, Right, Middle }
    public InputButton button;
}
public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }

public class EventSystem : MonoBehaviour {
    public static EventSystem current { get; set; }
    public GameObject currentSelectedGameObject { get; private set; }
    void Awake() => current = this;
    // Tells the old selection it is deselected and the new one it is selected, with the event that caused it.
    public void SetSelectedGameObject(GameObject selected, BaseEventData pointer = null) {
        if (selected == currentSelectedGameObject) return;
        pointer ??= new BaseEventData();
        // Unity sends select and deselect events only to components that are active and enabled.
        // This stub calls every handler on the object, whatever its state.
        if (currentSelectedGameObject) foreach (var h in currentSelectedGameObject.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer);
        currentSelectedGameObject = selected;
        if (selected) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer);
    }
}
}

namespace TMPro {
public class TMP_FontAsset : UnityEngine.ScriptableObject { }
public enum TextAlignmentOptions { TopLeft, Center }

public class TextMeshProUGUI : UnityEngine.UI.Graphic {
    public string text;
    public UnityEngine.Vector4 margin;
    public TMP_FontAsset font;
    public UnityEngine.Material fontSharedMaterial;
    public float fontSize = 36;
    public TextAlignmentOptions alignment;
    public bool enableWordWrapping = true;
}
}
