// Stand-in for the host game's map (global Minimap, with PinData, PinType, SpriteData and MapMode): the small and
// large map built as UI objects, the world's picture, forest mask and heights as real textures, what the player has
// explored, and the pins, drawn each frame by UpdatePins. Clicks, naming a pin and the saved byte form work as plain
// arithmetic over those.
using System;
using System.Collections;
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>Hands a UI object's clicks on to whoever listens, by mouse button.</summary>
public partial class UIInputHandler : MonoBehaviour, IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
    }
}

public partial class Minimap : MonoBehaviour
{
    private const int MapVersion = 1;

    public enum MapMode { None, Small, Large }

    // The player's own icons first; Death and Bed sit between Icon3 and Icon4.
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, None, Boss, Player, Ping, Hildir1, Hildir2, Hildir3 }

    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public bool m_doubleSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public GameObject m_checkedElement;
        public TextMeshProUGUI m_nameElement;
    }

    public partial class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public TextMeshProUGUI m_biomeNameLarge;
    public RectTransform m_largeMarker;
    public RectTransform m_largeShipMarker;
    public RectTransform m_windMarker;
    public RectTransform m_gamepadCrosshair;
    public GameObject m_sharedMapHint;
    public GameObject m_publicPosition;
    public RectTransform m_touchPingPanel;
    public List<GameObject> m_hints = new List<GameObject>();
    public Image m_selectedIconPing;
    public List<SpriteData> m_icons = new List<SpriteData>();

    public int m_textureSize = 1024;
    public float m_pixelSize = 12f;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public float m_exploreRadius = 100f;
    public float m_removeRadius = 128f;
    public float m_pingDuration = 8f;
    public Texture2D m_mapTexture;
    public MapMode m_mode = MapMode.None;

    private Texture2D m_forestMaskTexture;
    private Texture2D m_heightTexture;
    private BitArray m_explored;
    private BitArray m_exploredOthers;
    private List<PinData> m_pins = new List<PinData>();
    private PinType m_selectedType = PinType.Icon0;
    private PinData m_namePin;
    private bool m_pinUpdateRequired;
    private bool[] m_visibleIconTypes;
    private Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
    private TMP_InputField m_nameInput;
    private float m_largeZoom = 0.1f;
    private float m_smallZoom = 0.01f;
    private readonly Dictionary<PinData, float> m_pingEnds = new Dictionary<PinData, float>();

    private void Awake()
    {
        instance = this;
        m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        // Each icon is a blank 4-by-4 sprite that carries only a name derived from its type,
        // whereas the game's icon list holds its artwork.
        foreach (PinType type in Enum.GetValues(typeof(PinType)))
            m_icons.Add(new SpriteData { m_name = type, m_icon = Blank(IconName(type)) });
        // The explored bits are only stored, saved and shared here. Nothing draws fog over
        // unexplored ground, which the game's map hides until it is explored.
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        GenerateWorldMap();
        BuildScreen();
    }

    private void Start() => SetMapMode(MapMode.Small);

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static string IconName(PinType type)
    {
        switch (type)
        {
            case PinType.Icon0: return "mapicon_fire";
            case PinType.Icon1: return "mapicon_house";
            case PinType.Icon2: return "mapicon_hammer";
            case PinType.Icon3: return "mapicon_pin";
            case PinType.Icon4: return "mapicon_portal";
            default: return "mapicon_" + type.ToString().ToLowerInvariant();
        }
    }

    private static Sprite Blank(string name)
    {
        Sprite sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // ----- The world's picture -----

    /// <summary>Paints the map, forest mask and heights from the world generator, one pixel per m_pixelSize metres.</summary>
    private void GenerateWorldMap()
    {
        int size = m_textureSize;
        Color[] map = new Color[size * size], forest = new Color[size * size], height = new Color[size * size];
        WorldGenerator world = WorldGenerator.instance;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float wx = (x - size / 2) * m_pixelSize, wz = (y - size / 2) * m_pixelSize;
                Heightmap.Biome biome = world != null ? world.GetBiome(wx, wz) : Heightmap.Biome.Meadows;
                int i = y * size + x;
                map[i] = BiomeColor(biome);
                forest[i] = biome == Heightmap.Biome.BlackForest ? new Color(1f, 0f, 0f, 0f) : new Color(0f, 0f, 0f, 0f);
                height[i] = new Color(world != null ? world.GetHeight(wx, wz) : 40f, 0f, 0f, 0f);
            }
        }
        m_mapTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "_MapTexture" };
        m_mapTexture.SetPixels(map);
        m_forestMaskTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "_ForestMaskTexture" };
        m_forestMaskTexture.SetPixels(forest);
        m_heightTexture = new Texture2D(size, size, TextureFormat.RFloat, false) { name = "_HeightTexture" };
        m_heightTexture.SetPixels(height);
    }

    private static Color BiomeColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.BlackForest: return new Color(0.42f, 0.45f, 0.25f, 1f);
            case Heightmap.Biome.Swamp: return new Color(0.64f, 0.45f, 0.31f, 1f);
            case Heightmap.Biome.Mountain: return new Color(1f, 1f, 1f, 1f);
            case Heightmap.Biome.Plains: return new Color(0.9f, 0.62f, 0.34f, 1f);
            case Heightmap.Biome.Mistlands: return new Color(0.3f, 0.3f, 0.35f, 1f);
            case Heightmap.Biome.AshLands: return new Color(0.69f, 0.19f, 0.13f, 1f);
            case Heightmap.Biome.DeepNorth: return new Color(0.8f, 0.9f, 1f, 1f);
            case Heightmap.Biome.Ocean: return new Color(0.2f, 0.3f, 0.5f, 1f);
            default: return new Color(0.57f, 0.65f, 0.36f, 1f);
        }
    }

    // ----- The map's screen objects -----

    private static RectTransform Part(string name, Transform parent, params Type[] components)
    {
        Type[] with = new Type[components.Length + 1];
        with[0] = typeof(RectTransform);
        components.CopyTo(with, 1);
        RectTransform rt = (RectTransform)new GameObject(name, with).transform;
        rt.SetParent(parent, false);
        return rt;
    }

    private static RectTransform Stretched(string name, Transform parent, params Type[] components)
    {
        RectTransform rt = Part(name, parent, components);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    private void BuildScreen()
    {
        RectTransform small = Part("small", transform);
        small.anchorMin = small.anchorMax = small.pivot = Vector2.one;
        small.sizeDelta = new Vector2(256f, 256f);
        m_smallRoot = small.gameObject;
        m_mapImageSmall = Stretched("map", small, typeof(RawImage)).GetComponent<RawImage>();
        m_mapImageSmall.texture = m_mapTexture;
        m_pinRootSmall = Stretched("pin_root", m_mapImageSmall.transform);

        RectTransform large = Stretched("large", transform);
        m_largeRoot = large.gameObject;
        m_mapImageLarge = Stretched("map", large, typeof(RawImage), typeof(UIInputHandler)).GetComponent<RawImage>();
        m_mapImageLarge.texture = m_mapTexture;
        UIInputHandler clicks = m_mapImageLarge.GetComponent<UIInputHandler>();
        clicks.m_onLeftClick = OnMapLeftDown;
        clicks.m_onRightClick = _ => OnMapRightClick();
        m_pinRootLarge = Stretched("pin_root", m_mapImageLarge.transform);
        m_pinNameRootLarge = Stretched("pin_name_root", m_mapImageLarge.transform);
        m_largeMarker = Part("player_marker", m_mapImageLarge.transform, typeof(Image));
        // The ship marker stays hidden and the wind indicator is never turned, whereas the game
        // shows the ship and rotates the indicator with the wind.
        m_largeShipMarker = Part("ship_marker", m_mapImageLarge.transform, typeof(Image));
        m_largeShipMarker.gameObject.SetActive(false);
        m_biomeNameLarge = Part("biome", large, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        m_windMarker = Part("WindIndicator", large, typeof(Image));
        m_gamepadCrosshair = Part("GamepadCrosshair", large, typeof(Image));
        m_gamepadCrosshair.gameObject.SetActive(false);
        m_sharedMapHint = Part("SharedPanel", large, typeof(TextMeshProUGUI)).gameObject;
        m_publicPosition = Part("PublicPosition", large, typeof(Image)).gameObject;
        m_touchPingPanel = Part("TouchPingPanel", large);
        m_touchPingPanel.gameObject.SetActive(false);

        // The icon row: a button for each of the player's icons, the death and boss filters, and the ping.
        RectTransform icons = Part("IconPanel", large);
        icons.anchorMin = icons.anchorMax = new Vector2(0.5f, 0f);
        foreach (PinType type in new[] { PinType.Icon0, PinType.Icon1, PinType.Icon2, PinType.Icon3, PinType.Icon4, PinType.Death, PinType.Boss })
            m_selectedIcons[type] = IconButton(icons, type);
        m_selectedIconPing = IconButton(icons, PinType.Ping);
        SelectIcon(PinType.Icon0);

        foreach (string hint in new[] { "KeyHint_Place", "KeyHint_Remove" })
            m_hints.Add(Part(hint, large, typeof(TextMeshProUGUI)).gameObject);

        RectTransform input = Part("PinNameInput", large, typeof(Image), typeof(TMP_InputField));
        m_nameInput = input.GetComponent<TMP_InputField>();
        m_nameInput.onSubmit.AddListener(OnPinTextEntered);
        input.gameObject.SetActive(false);
        large.gameObject.SetActive(false);
    }

    // A button with the picture's frame as its image and the selection marker as its child.
    private Image IconButton(RectTransform row, PinType type)
    {
        RectTransform button = Part(type.ToString(), row, typeof(Image), typeof(Button));
        button.GetComponent<Image>().sprite = GetSprite(type);
        Image selected = Part("selected", button, typeof(Image)).GetComponent<Image>();
        Button click = button.GetComponent<Button>();
        if (type == PinType.Death || type == PinType.Boss) click.onClick.AddListener(() => ToggleIconFilter(type));
        else click.onClick.AddListener(() => SelectIcon(type));
        return selected;
    }

    // ----- Modes, zoom and coordinates -----

    public static bool InTextInput() => instance != null && instance.m_nameInput != null && instance.m_nameInput.gameObject.activeSelf;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        if (mode != MapMode.Large) HidePinTextInput();
        m_pinUpdateRequired = true;
    }

    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        px = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2);
        py = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2);
    }

    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / m_pixelSize / m_textureSize + 0.5f;
        my = p.z / m_pixelSize / m_textureSize + 0.5f;
    }

    public Vector3 MapPointToWorld(float mx, float my) =>
        new Vector3((mx - 0.5f) * m_textureSize * m_pixelSize, 0f, (my - 0.5f) * m_textureSize * m_pixelSize);

    private RawImage ShownImage => m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;

    /// <summary>The world point under a screen position on the map being shown.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        RawImage image = ShownImage;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(image.rectTransform, mousePos, null, out Vector2 local);
        Rect r = image.rectTransform.rect, uv = image.uvRect;
        float u = r.width > 0f ? (local.x - r.xMin) / r.width : 0.5f;
        float v = r.height > 0f ? (local.y - r.yMin) / r.height : 0.5f;
        return MapPointToWorld(uv.xMin + u * uv.width, uv.yMin + v * uv.height);
    }

    // How near the pointer a pin must be to be clicked, in metres: more the further the map is zoomed out.
    private float PinClickRadius() => m_removeRadius * (m_largeZoom * 2f);

    /// <summary>Shows the stretch of map around a point, zoomed as each map is.</summary>
    private void CenterMap(Vector3 centerPoint)
    {
        WorldToMapPoint(centerPoint, out float mx, out float my);
        Rect large = m_mapImageLarge.rectTransform.rect;
        float aspect = large.height > 0f ? large.width / large.height : 1f;
        m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom * aspect / 2f, my - m_largeZoom / 2f, m_largeZoom * aspect, m_largeZoom);
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom / 2f, my - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
    }

    private static bool Shows(RawImage image, float mx, float my)
    {
        Rect uv = image.uvRect;
        return mx >= uv.xMin && mx <= uv.xMax && my >= uv.yMin && my <= uv.yMax;
    }

    // Position within a map image (and a root stretched over it) of a map point.
    private static Vector2 MapPointToLocal(RawImage image, float mx, float my)
    {
        Rect uv = image.uvRect, r = image.rectTransform.rect;
        return new Vector2(((mx - uv.xMin) / uv.width - 0.5f) * r.width, ((my - uv.yMin) / uv.height - 0.5f) * r.height);
    }

    // ----- Exploring -----

    /// <summary>Marks the map explored within radius of p; true when any of it was new.</summary>
    public bool Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int px, out int py);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool changed = false;
        for (int y = py - r; y <= py + r; y++)
        {
            for (int x = px - r; x <= px + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((x - px) * (x - px) + (y - py) * (y - py) > r * r) continue;
                int i = y * m_textureSize + x;
                if (m_explored[i]) continue;
                m_explored[i] = true;
                changed = true;
            }
        }
        return changed;
    }

    // ----- Pins -----

    public Sprite GetSprite(PinType type)
    {
        foreach (SpriteData sprite in m_icons)
            if (sprite.m_name == type) return sprite.m_icon;
        return null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_type = type, m_name = name ?? "", m_pos = pos, m_icon = GetSprite(type), m_save = save, m_checked = isChecked,
            m_ownerID = ownerID, m_author = author,
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pingEnds.Remove(pin);
    }

    public void ClearPins()
    {
        foreach (PinData pin in m_pins) DestroyPinMarker(pin);
        m_pins.Clear();
        m_pingEnds.Clear();
    }

    public bool HavePinInRange(Vector3 pos, float radius)
    {
        foreach (PinData pin in m_pins)
            if (Utils.DistanceXZ(pos, pin.m_pos) < radius) return true;
        return false;
    }

    /// <summary>Puts a discovered place on the map, unless a pin already stands there.</summary>
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (HavePinInRange(pos, 1f)) return false;
        AddPin(pos, type, name, true, false, 0L);
        if (showMap) SetMapMode(MapMode.Large);
        return true;
    }

    /// <summary>The drawn pin nearest a world point within radius.</summary>
    private PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
            float d = Utils.DistanceXZ(pos, pin.m_pos);
            if (d < bestDistance) { best = pin; bestDistance = d; }
        }
        return best;
    }

    private bool TypeVisible(PinType type)
    {
        int i = (int)type;
        return i < 0 || i >= m_visibleIconTypes.Length || m_visibleIconTypes[i];
    }

    private void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (KeyValuePair<PinType, Image> icon in m_selectedIcons) icon.Value.enabled = icon.Key == type;
        m_selectedIconPing.enabled = type == PinType.Ping;
    }

    private void ToggleIconFilter(PinType type)
    {
        int i = (int)type;
        m_visibleIconTypes[i] = !m_visibleIconTypes[i];
        m_pinUpdateRequired = true;
        Image frame = m_selectedIcons[type].transform.parent.GetComponent<Image>();
        frame.color = m_visibleIconTypes[i] ? Color.white : Color.gray;
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Object.Destroy(pin.m_uiElement.gameObject);
        if (pin.m_nameElement != null) Object.Destroy(pin.m_nameElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_checkedElement = null;
        pin.m_nameElement = null;
    }

    /// <summary>Draws every pin the shown map covers and whose type is shown, and takes the rest off.</summary>
    public void UpdatePins()
    {
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            foreach (PinData pin in m_pins) DestroyPinMarker(pin);
        }
        RawImage image = ShownImage;
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (PinData pin in m_pins)
        {
            WorldToMapPoint(pin.m_pos, out float mx, out float my);
            if (m_mode == MapMode.None || !TypeVisible(pin.m_type) || !Shows(image, mx, my))
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null || pin.m_uiElement.parent != root)
            {
                DestroyPinMarker(pin);
                pin.m_uiElement = Part("pin", root, typeof(Image));
                pin.m_iconElement = pin.m_uiElement.GetComponent<Image>();
                pin.m_checkedElement = Part("checked", pin.m_uiElement, typeof(Image)).gameObject;
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
            pin.m_checkedElement.SetActive(pin.m_checked);
            pin.m_uiElement.anchoredPosition = MapPointToLocal(image, mx, my);
            pin.m_uiElement.sizeDelta = Vector2.one * (pin.m_doubleSize ? size * 2f : size);

            bool labelled = m_mode == MapMode.Large && !string.IsNullOrEmpty(pin.m_name);
            if (labelled && pin.m_nameElement == null)
                pin.m_nameElement = Part("pin_name", m_pinNameRootLarge, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            else if (!labelled && pin.m_nameElement != null)
            {
                Object.Destroy(pin.m_nameElement.gameObject);
                pin.m_nameElement = null;
            }
            if (pin.m_nameElement == null) continue;
            pin.m_nameElement.text = pin.m_name;
            ((RectTransform)pin.m_nameElement.transform).anchoredPosition = pin.m_uiElement.anchoredPosition - new Vector2(0f, size * 0.75f);
        }
    }

    private void Update()
    {
        // Opening and closing use the fixed keys M and Escape, whereas the game reads its
        // rebindable map button and gamepad input.
        if (ZInput.GetKeyDown(KeyCode.M) && !InTextInput()) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (ZInput.GetKeyDown(KeyCode.Escape) && InTextInput())
        {
            // Escape lets go of the pin being named; the prompt still ends through OnPinTextEntered, with no pin.
            HidePinTextInput();
            OnPinTextEntered("");
        }
        else if (ZInput.GetKeyDown(KeyCode.Escape) && m_mode == MapMode.Large) SetMapMode(MapMode.Small);

        // The wheel zooms the large map in and out.
        float wheel = m_mode == MapMode.Large ? ZInput.GetMouseScrollWheel() : 0f;
        if (wheel != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom - wheel * 0.05f, 0.01f, 1f);

        foreach (KeyValuePair<PinData, float> ping in new List<KeyValuePair<PinData, float>>(m_pingEnds))
            if (Time.time >= ping.Value) RemovePin(ping.Key);

        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Vector3 at = player.transform.position;
            Explore(at, m_exploreRadius);
            CenterMap(at);
            WorldToMapPoint(at, out float mx, out float my);
            m_largeMarker.anchoredPosition = MapPointToLocal(m_mapImageLarge, mx, my);
            // Shows the biome's enum name, whereas the game shows a localized biome name.
            m_biomeNameLarge.text = Heightmap.FindBiome(at).ToString();
        }
        UpdatePins();
    }

    // ----- Clicks on the large map and the name prompt -----

    private float m_leftClickTime = -1f;

    // A second left click soon after the first is a double click.
    private void OnMapLeftDown(UIInputHandler handler)
    {
        bool twice = m_leftClickTime >= 0f && Time.time - m_leftClickTime < 0.3f;
        m_leftClickTime = twice ? -1f : Time.time;
        if (twice) OnMapDblClick();
        else OnMapLeftClick();
    }

    /// <summary>A click crosses off the pin under the pointer, or takes the cross off.</summary>
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinClickRadius());
        if (pin == null) return;
        pin.m_checked = !pin.m_checked;
        m_pinUpdateRequired = true;
    }

    /// <summary>A double click places a pin of the chosen icon and asks for its name, or pings the spot.</summary>
    public void OnMapDblClick()
    {
        if (m_selectedType == PinType.Death) return;
        Vector3 pos = ScreenToWorldPoint(ZInput.pointerPosition);
        if (m_selectedType == PinType.Ping)
        {
            // Here a ping is only a local pin, and Update removes it once m_pingDuration has
            // passed. In the game a ping is sent through the chat and reaches the other players.
            PinData ping = AddPin(pos, PinType.Ping, "", false, false, 0L);
            if (ping != null) m_pingEnds[ping] = Time.time + m_pingDuration;
            return;
        }
        PinData pin = AddPin(pos, m_selectedType, "", true, false, 0L);
        if (pin == null) return;
        m_namePin = pin;
        ShowPinNameInput("", ZInput.pointerPosition);
    }

    public void OnMapRightClick() => RemovePinUnderPointer();

    private void RemovePinUnderPointer()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinClickRadius());
        if (pin != null) RemovePin(pin);
    }

    private void ShowPinNameInput(string text, Vector2 screenPos)
    {
        m_nameInput.gameObject.SetActive(true);
        m_nameInput.SetTextWithoutNotify(text);
        m_nameInput.transform.position = new Vector3(screenPos.x, screenPos.y, 0f);
        m_nameInput.ActivateInputField();
    }

    private void HidePinTextInput()
    {
        m_nameInput.isFocused = false;
        m_nameInput.gameObject.SetActive(false);
        m_namePin = null;
    }

    /// <summary>The text typed into the prompt becomes the name of the pin being named.</summary>
    private void OnPinTextEntered(string t)
    {
        string text = (t ?? "").Trim();
        if (m_namePin != null)
        {
            m_namePin.m_name = text;
            m_pinUpdateRequired = true;
        }
        HidePinTextInput();
    }

    // ----- The saved forms -----

    private static void WriteBits(ZPackage pkg, BitArray bits)
    {
        byte[] bytes = new byte[(bits.Length + 7) / 8];
        bits.CopyTo(bytes, 0);
        pkg.Write(bytes);
    }

    private static BitArray ReadBits(ZPackage pkg, int length) => new BitArray(pkg.ReadByteArray()) { Length = length };

    private static void WritePin(ZPackage pkg, PinData pin, long owner)
    {
        pkg.Write(pin.m_name);
        pkg.Write(pin.m_pos);
        pkg.Write((int)pin.m_type);
        pkg.Write(pin.m_checked);
        pkg.Write(owner);
        pkg.Write(pin.m_author.ToString());
    }

    private static PinData ReadPin(ZPackage pkg) => new PinData
    {
        m_name = pkg.ReadString(), m_pos = pkg.ReadVector3(), m_type = (PinType)pkg.ReadInt(), m_checked = pkg.ReadBool(),
        m_ownerID = pkg.ReadLong(), m_author = new PlatformUserID(pkg.ReadString()),
    };

    // Reads a saved map's explored bits and pins; bits of a map of another size are left out.
    private List<PinData> ReadMap(byte[] data, out BitArray explored, out BitArray others)
    {
        ZPackage pkg = new ZPackage(Utils.Decompress(data));
        pkg.ReadInt();
        int size = pkg.ReadInt();
        explored = ReadBits(pkg, size * size);
        others = ReadBits(pkg, size * size);
        if (size != m_textureSize) explored = others = null;
        List<PinData> pins = new List<PinData>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) pins.Add(ReadPin(pkg));
        return pins;
    }

    private byte[] WriteMap(BitArray explored, BitArray others, List<PinData> pins)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(MapVersion);
        pkg.Write(m_textureSize);
        WriteBits(pkg, explored);
        WriteBits(pkg, others);
        pkg.Write(pins.Count);
        foreach (PinData pin in pins) WritePin(pkg, pin, pin.m_ownerID);
        return Utils.Compress(pkg.GetArray());
    }

    /// <summary>The map as the character file keeps it: what is explored and the pins marked to be saved.</summary>
    public byte[] GetMapData() => WriteMap(m_explored, m_exploredOthers, m_pins.FindAll(p => p.m_save));

    public void SetMapData(byte[] data)
    {
        List<PinData> pins = ReadMap(data, out BitArray explored, out BitArray others);
        if (explored != null)
        {
            m_explored = explored;
            m_exploredOthers = others;
        }
        ClearPins();
        foreach (PinData pin in pins) AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID, pin.m_author);
    }

    public void SaveMapData()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null && ZNet.instance != null) profile.SetMapData(ZNet.instance.GetWorldUID(), GetMapData());
    }

    private long MyID => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

    /// <summary>
    /// What a map table holds after this player shares onto it: everything explored by anyone, and the saved pins of
    /// the others with this player's own (in place of what this player had shared before).
    /// </summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        BitArray explored = new BitArray(m_explored);
        List<PinData> pins = new List<PinData>();
        if (oldMapData != null)
        {
            List<PinData> old = ReadMap(oldMapData, out BitArray oldExplored, out BitArray _);
            if (oldExplored != null) explored.Or(oldExplored);
            pins.AddRange(old.FindAll(p => p.m_ownerID != MyID));
        }
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save || pin.m_type == PinType.Death || pin.m_type == PinType.Bed) continue;
            pins.RemoveAll(p => p.m_type == pin.m_type && Utils.DistanceXZ(p.m_pos, pin.m_pos) < 1f);
            PinData shared = ReadPinCopy(pin);
            if (shared.m_ownerID == 0L) shared.m_ownerID = MyID;
            pins.Add(shared);
        }
        return WriteMap(explored, new BitArray(explored.Length), pins);
    }

    private static PinData ReadPinCopy(PinData pin) => new PinData
    {
        m_name = pin.m_name, m_pos = pin.m_pos, m_type = pin.m_type, m_checked = pin.m_checked, m_ownerID = pin.m_ownerID,
        m_author = pin.m_author,
    };

    /// <summary>Takes in what a map table holds: its explored area as explored by others, and the pins not yet here.</summary>
    public bool AddSharedMapData(byte[] dataArray)
    {
        List<PinData> pins = ReadMap(dataArray, out BitArray explored, out BitArray _);
        bool changed = false;
        if (explored != null)
        {
            for (int i = 0; i < explored.Length; i++)
            {
                if (!explored[i] || m_explored[i] || m_exploredOthers[i]) continue;
                m_exploredOthers[i] = true;
                changed = true;
            }
        }
        foreach (PinData pin in pins)
        {
            if (pin.m_ownerID == MyID && MyID != 0L) continue;
            bool here = m_pins.Exists(p => p.m_type == pin.m_type && Utils.DistanceXZ(p.m_pos, pin.m_pos) < 1f);
            if (here) continue;
            if (AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID, pin.m_author) != null) changed = true;
        }
        return changed;
    }
}
