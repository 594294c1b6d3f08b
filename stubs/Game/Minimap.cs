// Stand-in for the game's Minimap: only what Cartografo calls. Screen-space UI under its own Canvas roots.
// Host controls: SetMapMode, LargeZoom, m_mapOffset (from the local player), pins laid out by UpdatePins in Update.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize;
        public float m_worldSize;
        public long m_ownerID;
        public PlatformUserID m_author;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public GameObject m_checkedElement;
        public PinNameData m_NamePinData;
    }

    public class SpriteData { public PinType m_name; public Sprite m_icon; }

    public class LocationSpriteData { public string m_name; public Sprite m_icon; }

    public static Minimap instance;

    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;                 // 2048 px × 12 m: a 24 576 m wide world
    public float m_minZoom = 0.01f, m_maxZoom = 1f, m_smallZoom = 0.01f;
    private float m_largeZoom = 0.1f;
    public float m_pinSizeSmall = 16f, m_pinSizeLarge = 32f;
    public float m_exploreRadius = 100f;
    public float m_sharedMapDataFade = 1f;
    public Vector3 m_mapOffset;
    public bool m_hasGenerated, m_pinUpdateRequired;
    public float m_updateLocationsTimer;
    public BitArray m_explored, m_exploredOthers;
    public Texture2D m_fogTexture, m_mapTexture;
    public GameObject m_largeRoot, m_smallRoot;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public RectTransform m_pinRootLarge, m_pinRootSmall;
    public Toggle m_publicPosition;
    public List<GameObject> m_hints = new List<GameObject>();
    public bool[] m_visibleIconTypes;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public readonly List<PinData> m_pins = new List<PinData>();
    public readonly List<PinData> m_playerPins = new List<PinData>();
    public readonly Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    private (Rect, Rect, float, float, MapMode) m_lastView;

    public float LargeZoom
    {
        get => m_largeZoom;
        set => m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    private void Awake()
    {
        instance = this;
        int n = m_textureSize * m_textureSize;
        m_explored = new BitArray(n);
        m_exploredOthers = new BitArray(n);
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        ClearFog();
        // One small texture behind every icon; each pin type and location gets its own sprite.
        Texture2D icons = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        foreach (PinType type in System.Enum.GetValues(typeof(PinType)))
        {
            m_icons.Add(new SpriteData { m_name = type, m_icon = NewSprite(icons, type.ToString()) });
        }
        foreach (string location in new[] { "StartTemple", "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" })
        {
            m_locationIcons.Add(new LocationSpriteData { m_name = location, m_icon = NewSprite(icons, location) });
        }
        m_visibleIconTypes = Enumerable.Repeat(true, m_icons.Count).ToArray();

        // Large map: a Canvas filling the screen, the map image filling it, the pin root over the image,
        // the right-hand panel with "Visible to other players" and the gamepad hint strip.
        m_largeRoot = Root("LargeMap");
        m_mapImageLarge = MapImage(m_largeRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, out m_pinRootLarge);
        m_mapImageLarge.gameObject.AddComponent<MapClick>().m_map = this;
        RectTransform panel = NewRect("RightPanel", m_largeRoot.transform, new Vector2(1f, 0f), Vector2.one, new Vector2(300f, 0f));
        panel.pivot = new Vector2(1f, 0.5f);
        RectTransform toggle = NewRect("PublicPosition", panel, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(32f, 32f));
        toggle.anchoredPosition = new Vector2(30f, -60f);
        toggle.gameObject.AddComponent<Image>();
        m_publicPosition = toggle.gameObject.AddComponent<Toggle>();
        RectTransform hints = NewRect("Hints", m_largeRoot.transform, Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, 40f));
        hints.pivot = new Vector2(0.5f, 0f);
        hints.gameObject.SetActive(false);
        m_hints.Add(hints.gameObject);

        // Minimap: a 256 px square at the top right of its own Canvas.
        m_smallRoot = Root("SmallMap");
        m_mapImageSmall = MapImage(m_smallRoot.transform, Vector2.one, Vector2.one, new Vector2(256f, 256f), out m_pinRootSmall);
        m_mapImageSmall.rectTransform.pivot = Vector2.one;
        m_mapImageSmall.rectTransform.anchoredPosition = new Vector2(-20f, -20f);

        m_largeRoot.SetActive(false);
        m_smallRoot.SetActive(false);
        SetMapMode(MapMode.Small);
        // The map texture stays blank in this stub yet counts as generated at once; the game
        // renders it from the world's terrain before it sets this flag.
        m_hasGenerated = true;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private Sprite NewSprite(Texture2D texture, string name)
    {
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    private GameObject Root(string name)
    {
        GameObject root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(transform, false);
        root.AddComponent<Canvas>();
        return root;
    }

    private static RectTransform NewRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = Vector2.zero;
        return rect;
    }

    private RawImage MapImage(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, out RectTransform pinRoot)
    {
        RawImage image = NewRect("Map", parent, anchorMin, anchorMax, size).gameObject.AddComponent<RawImage>();
        image.texture = m_mapTexture;
        image.material = new Material(Shader.Find("Minimap"));
        pinRoot = NewRect("Pins", image.transform, Vector2.zero, Vector2.one, Vector2.zero);
        return image;
    }

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_mode = mode;
        // Pin elements live under the root of the mode that made them: the new mode makes its own.
        foreach (PinData pin in m_pins) DestroyPinMarker(pin);
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_pinUpdateRequired = true;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null && Explore(Player.m_localPlayer.transform.position, m_exploreRadius))
        {
            m_fogTexture.Apply();
        }
        UpdateLocationPins(Time.deltaTime);
        UpdatePlayerPins();
        if (m_mode == MapMode.Large)
        {
            // One wheel notch zooms by a tenth; LargeZoom keeps it inside the limits.
            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0f) LargeZoom *= 1f - 0.1f * Mathf.Clamp(scroll, -5f, 5f);
        }
        foreach (GameObject hint in m_hints) hint.SetActive(ZInput.IsGamepadActive());
        if (ZNet.instance != null) ZNet.instance.m_publicReferencePosition = m_publicPosition.isOn;
        UpdateMap();
        if (m_pinUpdateRequired && m_mode != MapMode.None)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    // Centres each map image on the player (the large one plus m_mapOffset); a changed view needs a pin update.
    private void UpdateMap()
    {
        Vector3 player = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        SetView(m_mapImageLarge, player + m_mapOffset, m_largeZoom);
        SetView(m_mapImageSmall, player, m_smallZoom);
        RawImage image = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        var view = (image.uvRect, image.rectTransform.rect, m_largeZoom, m_smallZoom, m_mode);
        if (!view.Equals(m_lastView)) m_pinUpdateRequired = true;
        m_lastView = view;
    }

    private void SetView(RawImage image, Vector3 center, float zoom)
    {
        WorldToMapPoint(center, out float mx, out float my);
        Rect rect = image.rectTransform.rect;
        float aspect = rect.height > 0f ? rect.width / rect.height : 1f;
        image.uvRect = new Rect(mx - zoom * aspect / 2f, my - zoom / 2f, zoom * aspect, zoom);
    }

    // World position to map texture coordinates, 0..1 over the whole world.
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float world = m_textureSize * m_pixelSize;
        mx = p.x / world + 0.5f;
        my = p.z / world + 0.5f;
    }

    // Map texture coordinates to a position in the image's rect, measured from its bottom-left corner.
    public Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect uv = img.uvRect;
        Rect rect = img.rectTransform.rect;
        return new Vector2((mx - uv.xMin) / uv.width * rect.width, (my - uv.yMin) / uv.height * rect.height);
    }

    public Vector3 ScreenToWorldPoint(Vector3 screenPos)
    {
        RawImage img = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(img.rectTransform, screenPos, null, out Vector2 local);
        Rect rect = img.rectTransform.rect;
        Rect uv = img.uvRect;
        float world = m_textureSize * m_pixelSize;
        float mx = uv.xMin + (local.x - rect.xMin) / rect.width * uv.width;
        float my = uv.yMin + (local.y - rect.yMin) / rect.height * uv.height;
        return new Vector3((mx - 0.5f) * world, 0f, (my - 0.5f) * world);
    }

    // ---------------------------------------------------------------- exploration

    private bool Explore(Vector3 p, float radius)
    {
        int cx = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2f);
        int cy = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2f);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool any = false;
        for (int y = cy - r; y <= cy + r; y++)
        {
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                {
                    any |= Explore(x, y);
                }
            }
        }
        return any;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y) => Mark(m_explored, x, y);

    // Sets the pixel's bit in `bits` (here or by others); false when it was already set.
    private bool Mark(BitArray bits, int x, int y)
    {
        int i = y * m_textureSize + x;
        if (bits[i]) return false;
        bits[i] = true;
        SetFog(x, y);
        return true;
    }

    // Fog red = not explored here, green = not explored by others.
    private void SetFog(int x, int y)
    {
        int i = y * m_textureSize + x;
        m_fogTexture.SetPixel(x, y, new Color(m_explored[i] ? 0f : 1f, m_exploredOthers[i] ? 0f : 1f, 0f, 1f));
    }

    private void ClearFog()
    {
        Color32[] fog = new Color32[m_textureSize * m_textureSize];
        System.Array.Fill(fog, new Color32(255, 255, 255, 255));
        m_fogTexture.SetPixels32(fog);
    }

    // Starts over from the given bits, exploring pixel by pixel.
    public void ResetAndExplore(BitArray explored, BitArray exploredOthers)
    {
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        ClearFog();
        for (int i = 0; i < explored.Length; i++)
        {
            if (explored[i]) Explore(i % m_textureSize, i / m_textureSize);
        }
        for (int i = 0; i < exploredOthers.Length; i++)
        {
            if (exploredOthers[i]) Mark(m_exploredOthers, i % m_textureSize, i / m_textureSize);
        }
    }

    // ---------------------------------------------------------------- pins

    public Sprite GetSprite(PinType type) => m_icons.Find(icon => icon.m_name == type)?.m_icon;

    public Sprite GetLocationIcon(string name) => m_locationIcons.Find(icon => icon.m_name == name)?.m_icon;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_icon = GetSprite(type), m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData != null) Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_checkedElement = null;
        pin.m_NamePinData = null;
    }

    // The nearest shown pin whose icon is under the pointer.
    public PinData GetClosestPinToCursor()
    {
        Vector2 pointer = ZInput.pointerPosition;
        PinData closest = null;
        float best = float.MaxValue;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
            float distance = Vector2.Distance(RectTransformUtility.WorldToScreenPoint(null, pin.m_uiElement.position), pointer);
            if (distance <= pin.m_uiElement.rect.width / 2f * pin.m_uiElement.lossyScale.x && distance < best)
            {
                best = distance;
                closest = pin;
            }
        }
        return closest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePinUnderPointer()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin == null || !pin.m_save) return false;
        RemovePin(pin);
        return true;
    }

    // A left click on a saved pin crosses it off, or back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin == null || !pin.m_save) return;
        pin.m_checked = !pin.m_checked;
        m_pinUpdateRequired = true;
    }

    private void OnMapRightClick() => RemovePinUnderPointer();

    // The stand-in has no pin-naming box to hide.
    public void HidePinTextInput(bool delayTextInput) { }

    // Every few seconds: a pin for each location with an icon, none for locations gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLocationPins(float dt)
    {
        m_updateLocationsTimer -= dt;
        if (m_updateLocationsTimer > 0f) return;
        m_updateLocationsTimer = 5f;
        Dictionary<Vector3, Sprite> icons = new Dictionary<Vector3, Sprite>();
        if (ZoneSystem.instance != null)
        {
            foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.m_locationInstances.Values)
            {
                Sprite icon = location.m_location != null ? GetLocationIcon(location.m_location.m_prefabName) : null;
                if (icon != null) icons[location.m_position] = icon;
            }
        }
        foreach (KeyValuePair<Vector3, Sprite> icon in icons)
        {
            if (m_locationPins.ContainsKey(icon.Key)) continue;
            PinData pin = AddPin(icon.Key, PinType.None, "", false, false);
            pin.m_icon = icon.Value;
            m_locationPins.Add(icon.Key, pin);
        }
        foreach (Vector3 gone in m_locationPins.Keys.Where(pos => !icons.ContainsKey(pos)).ToList())
        {
            RemovePin(m_locationPins[gone]);
            m_locationPins.Remove(gone);
        }
    }

    // A Player pin, with the player's name, for each peer that shows its position.
    private void UpdatePlayerPins()
    {
        List<ZNetPeer> shown = ZNet.instance != null ? ZNet.instance.GetPeers().FindAll(peer => peer.m_publicRefPos) : new List<ZNetPeer>();
        while (m_playerPins.Count > shown.Count)
        {
            RemovePin(m_playerPins[m_playerPins.Count - 1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        while (m_playerPins.Count < shown.Count) m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, "", false, false));
        for (int i = 0; i < shown.Count; i++)
        {
            PinData pin = m_playerPins[i];
            if (pin.m_pos == shown[i].m_refPos && pin.m_name == shown[i].m_playerName) continue;
            pin.m_pos = shown[i].m_refPos;
            pin.m_name = shown[i].m_playerName;
            m_pinUpdateRequired = true;
        }
    }

    // Lays out every pin on the current mode's map: made on first show, hidden when off the image or filtered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        bool large = m_mode == MapMode.Large;
        RawImage image = large ? m_mapImageLarge : m_mapImageSmall;
        RectTransform root = large ? m_pinRootLarge : m_pinRootSmall;
        Rect rect = image.rectTransform.rect;
        float metres = (large ? m_largeZoom : m_smallZoom) * m_textureSize * m_pixelSize;
        foreach (PinData pin in m_pins)
        {
            WorldToMapPoint(pin.m_pos, out float mx, out float my);
            Vector2 pos = MapPointToLocalGuiPos(mx, my, image);
            bool show = pos.x >= 0f && pos.x <= rect.width && pos.y >= 0f && pos.y <= rect.height
                && ((int)pin.m_type >= m_visibleIconTypes.Length || m_visibleIconTypes[(int)pin.m_type])
                && (pin.m_ownerID == 0L || m_sharedMapDataFade > 0f);
            if (!show)
            {
                // A pin off the view (or filtered out) keeps no marker: one with a UI element is one laid out.
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null) CreatePinMarker(pin, root, (large ? m_pinSizeLarge : m_pinSizeSmall) * (pin.m_doubleSize ? 2f : 1f));
            if (pin.m_worldSize > 0f) pin.m_uiElement.sizeDelta = Vector2.one * (pin.m_worldSize / metres * rect.height);
            Color color = new Color(1f, 1f, 1f, pin.m_ownerID != 0L ? m_sharedMapDataFade : 1f);
            pin.m_uiElement.anchoredPosition = pos;
            pin.m_uiElement.gameObject.SetActive(true);
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = color;
            pin.m_checkedElement.SetActive(pin.m_checked);
            PinNameData name = pin.m_NamePinData;
            name.PinNameRectTransform.anchoredPosition = pos;
            name.PinNameText.text = Localization.instance.Localize(pin.m_name ?? "");
            name.PinNameText.color = color;
            name.PinNameGameObject.SetActive(large && !string.IsNullOrEmpty(pin.m_name));
        }
    }

    // The icon (with its checked cross as a child) and, beside it under the same root, the name hanging below.
    private void CreatePinMarker(PinData pin, RectTransform root, float size)
    {
        pin.m_uiElement = NewRect("Pin", root, Vector2.zero, Vector2.zero, new Vector2(size, size));
        pin.m_iconElement = pin.m_uiElement.gameObject.AddComponent<Image>();
        pin.m_iconElement.raycastTarget = false;
        RectTransform check = NewRect("Checked", pin.m_uiElement, Vector2.zero, Vector2.one, Vector2.zero);
        Image cross = check.gameObject.AddComponent<Image>();
        cross.color = new Color(0.8f, 0.1f, 0.1f, 1f);
        cross.raycastTarget = false;
        pin.m_checkedElement = check.gameObject;
        RectTransform name = NewRect("PinName", root, Vector2.zero, Vector2.zero, Vector2.zero);
        RectTransform label = NewRect("Text", name, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(200f, 20f));
        label.pivot = new Vector2(0.5f, 1f);
        label.anchoredPosition = new Vector2(0f, -m_pinSizeLarge / 2f - 2f);
        TMP_Text text = label.gameObject.AddComponent<TextMeshProUGUI>();
        text.raycastTarget = false;
        pin.m_NamePinData = new PinNameData { PinNameGameObject = name.gameObject, PinNameRectTransform = name, PinNameText = text };
    }

    // The large map image's clicks: left crosses a pin off, right removes the one under the pointer.
    private class MapClick : MonoBehaviour, IPointerClickHandler
    {
        public Minimap m_map;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) m_map.OnMapLeftClick();
            else if (eventData.button == PointerEventData.InputButton.Right) m_map.OnMapRightClick();
        }
    }
}
