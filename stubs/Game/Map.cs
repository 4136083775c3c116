// Plain stand-in for the game's map and its pointer handler: only what the plug-in calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode;
    public GameObject m_largeRoot, m_smallRoot;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public float m_pixelSize = 12f;
    public int m_textureSize = 2048;
    public TMP_Text m_biomeNameLarge;
    public Image m_selectedIcon0, m_selectedIconBoss, m_selectedIconDeath, m_selectedIconPing;
    public Image m_publicPosition;
    public GameObject m_sharedMapHint;
    public List<GameObject> m_hints = new List<GameObject>();

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always false in this stub; the game's method reports whether a map pin's name is being
    /// typed.
    /// </summary>
    public static bool InTextInput() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
    }

    // Through the large image's rect and uvRect to world metres; the texture's centre is world 0.
    public Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        var rt = m_mapImageLarge.rectTransform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out var local);
        Rect r = rt.rect, uv = m_mapImageLarge.uvRect;
        float u = uv.x + (local.x - r.x) / r.width * uv.width;
        float v = uv.y + (local.y - r.y) / r.height * uv.height;
        float span = m_pixelSize * m_textureSize;
        return new Vector3((u - 0.5f) * span, 0f, (v - 0.5f) * span);
    }
}

// The large map image's pointer handler. The map's own handling (pins, panning) is only counted.
public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    /// <summary>
    /// Only counts here; the game's handler passes presses and clicks on to callbacks that the map
    /// assigns.
    /// </summary>
    public int m_presses, m_clicks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerDown(PointerEventData eventData) => m_presses++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerUp(PointerEventData eventData) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick(PointerEventData eventData) => m_clicks++;
}
