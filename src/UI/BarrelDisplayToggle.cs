/*
 * Builds and maintains a single checkbox below the inventory window while a vanilla barrel is
 * open, letting the player switch that barrel's contents display on or off. All state is static,
 * so at most one checkbox exists at a time. Show clears any previous checkbox and builds a new
 * one. Sync keeps its value and label matched to the display on each container update.
 * BarrelToggleAnchor's LateUpdate calls FollowWindow every frame to keep it under the window, and
 * Clear destroys it and forgets the container.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VanillaBarrelPlus.Barrel;
using VanillaBarrelPlus.Localization;

namespace VanillaBarrelPlus.UI
{
    internal static class BarrelDisplayToggle
    {
        private const string ToggleName = "VBP_BarrelDisplayToggle";
        /// <summary>
        /// A reused buffer for GetWorldCorners, so following the window each frame allocates no
        /// array.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static GameObject _toggleObject;
        private static Toggle _toggle;
        private static TMP_Text _label;
        private static Container _container;
        private static BarrelContentsDisplay _display;
        /// <summary>
        /// The last font found. Clear leaves it alone, so a later FindFont can fall back to it.
        /// </summary>
        private static TMP_FontAsset _font;
        private static RectTransform _panel;

        internal static void Show(InventoryGui gui, Container container)
        {
            // Clearing first means opening another container never leaves an older checkbox
            // behind.
            Clear();
            if (!Plugin.IsEnabled || gui == null || !BarrelIdentity.IsVanillaBarrel(container)) return;

            BarrelContentsDisplay.TryAttach(container);
            _container = container;
            _display = container.GetComponent<BarrelContentsDisplay>();
            _display?.RequestRefresh();
            RectTransform panel = Traverse.Create(gui).Field<RectTransform>("m_container").Value;
            TMP_FontAsset font = FindFont(gui.transform);
            // If the display, the private m_container panel or a font is missing, no checkbox is
            // made. _toggleObject stays null, so Sync returns at once until the next Show.
            if (_display == null || panel == null || font == null)
            {
                Plugin.Log?.LogWarning("Barrel recognized, but checkbox UI or game font is not ready.");
                return;
            }
            _panel = panel;
            // The checkbox is parented to the GUI's "root" child when present, else to the panel's
            // parent, else to the panel itself.
            RectTransform parent = gui.transform.Find("root") as RectTransform ?? panel.parent as RectTransform;
            _toggleObject = CreateToggle(parent ?? panel, font);
            _toggleObject.AddComponent<BarrelToggleAnchor>();
            FollowWindow();
            Plugin.Log?.LogInfo("Display Contents checkbox attached to " + container.name);
        }

        internal static void Sync(InventoryGui gui)
        {
            if (_toggleObject == null) return;
            Container current = Traverse.Create(gui).Field<Container>("m_currentContainer").Value;
            // The checkbox is removed when the mod is disabled, or when the GUI's
            // m_currentContainer is no longer the barrel it was made for.
            if (!Plugin.IsEnabled || _container == null || current != _container || _display == null)
            {
                Clear();
                return;
            }
            // SetIsOnWithoutNotify changes the box without firing onValueChanged, so syncing never
            // sends a request back to the display. The label is translated again in case the
            // language changed.
            _toggle.SetIsOnWithoutNotify(_display.IsDisplayEnabled);
            _toggle.interactable = !Plugin.AlwaysDisplayContents;
            _label.text = LocalizationManager.Translate("$vbp_display_contents");
            FollowWindow();
        }

        internal static void Clear()
        {
            if (_toggleObject != null)
            {
                // Destroy takes effect only at the end of the frame, so the object is deactivated
                // first to hide it at once.
                _toggleObject.SetActive(false);
                Object.Destroy(_toggleObject);
            }
            _toggleObject = null;
            _toggle = null;
            _label = null;
            _container = null;
            _display = null;
            _panel = null;
        }

        private static GameObject CreateToggle(RectTransform parent, TMP_FontAsset font)
        {
            // The root stays inactive while its parts are configured, and is activated only at the
            // end.
            GameObject root = new GameObject(ToggleName, typeof(RectTransform)); root.SetActive(false);
            root.transform.SetParent(parent, false);
            RectTransform rootRect = (RectTransform)root.transform;
            // Anchored at the parent's bottom-left with a top-left pivot; FollowWindow overrides
            // this position later. ignoreLayout keeps parent layout groups from moving or resizing
            // it.
            rootRect.anchorMax = rootRect.anchorMin = Vector2.zero;
            rootRect.pivot = new Vector2(0f, 1f);
            rootRect.anchoredPosition = new Vector2(0f, -4f);
            rootRect.sizeDelta = new Vector2(220f, 32f);
            root.AddComponent<LayoutElement>().ignoreLayout = true;
            Image background = root.AddComponent<Image>();
            background.color = new Color(0.08f, 0.07f, 0.05f, 0.9f);
            _toggle = root.AddComponent<Toggle>();
            _toggle.targetGraphic = background;
            _toggle.navigation = new Navigation { mode = Navigation.Mode.None };

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(root.transform, false);
            RectTransform boxRect = (RectTransform)box.transform;
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0f, .5f);
            // A 20 by 20 box, centred vertically 17 units from the left edge, spans x 7 to 27
            // inside the 220 by 32 root. The label starts at 34.
            boxRect.anchoredPosition = new Vector2(17f, 0f);
            boxRect.sizeDelta = new Vector2(20f, 20f);
            box.GetComponent<Image>().color = new Color(.4f, .4f, .35f);
            box.GetComponent<Image>().raycastTarget = false;
            GameObject checkmark = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            checkmark.transform.SetParent(box.transform, false);
            ((RectTransform)checkmark.transform).sizeDelta = new Vector2(12f, 12f);
            Image checkmarkImage = checkmark.GetComponent<Image>(); checkmarkImage.color = new Color(.75f, .9f, .45f); checkmarkImage.raycastTarget = false; _toggle.graphic = checkmarkImage;

            GameObject labelObject = new GameObject("VBP_Label", typeof(RectTransform)); labelObject.SetActive(false);
            labelObject.transform.SetParent(root.transform, false);
            RectTransform labelRect = (RectTransform)labelObject.transform;
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(34f, 0f); labelRect.offsetMax = new Vector2(-6f, 0f);
            _label = labelObject.AddComponent<TextMeshProUGUI>();
            _label.font = font; _label.fontSize = 16f; _label.color = Color.white;
            _label.alignment = TextAlignmentOptions.MidlineLeft; _label.textWrappingMode = TextWrappingModes.NoWrap; _label.raycastTarget = false;
            _label.text = LocalizationManager.Translate("$vbp_display_contents");
            labelObject.SetActive(true);
            _toggle.SetIsOnWithoutNotify(_display.IsDisplayEnabled);
            _toggle.interactable = !Plugin.AlwaysDisplayContents;
            // The listener checks _display because Clear may have nulled it while the toggle still
            // exists.
            _toggle.onValueChanged.AddListener(value => { if (_display != null) _display.RequestDisplayState(value); });
            root.SetActive(true);
            return root;
        }

        internal static void FollowWindow()
        {
            if (_toggleObject == null || _panel == null) return;
            // Looks for a child named "Bkg" or "Background". Failing that, it takes the largest
            // active Image in the panel whose lowercased name is "bg" or "bkg", or contains
            // "background". If none is found it uses the panel itself.
            RectTransform background = _panel.Find("Bkg") as RectTransform ?? _panel.Find("Background") as RectTransform;
            if (background == null)
            {
                float bestArea = 0f;
                Image[] images = _panel.GetComponentsInChildren<Image>(false);
                for (int i = 0; i < images.Length; i++)
                {
                    string name = images[i].name.ToLowerInvariant();
                    if (name == "bg" || name == "bkg" || name.Contains("background") || name.Contains("panel_bkg"))
                    {
                        float area = images[i].rectTransform.rect.width * images[i].rectTransform.rect.height;
                        if (area > bestArea) { bestArea = area; background = images[i].rectTransform; }
                    }
                }
            }
            (background != null ? background : _panel).GetWorldCorners(Corners);
            RectTransform rect = (RectTransform)_toggleObject.transform;
            // GetWorldCorners fills the bottom-left corner first, so Corners[0] is the window's
            // bottom-left. With the top-left pivot, the checkbox's top-left corner sits 6 units
            // below that point in parent space.
            Vector3 local = rect.parent.InverseTransformPoint(Corners[0]);
            rect.localPosition = new Vector3(local.x, local.y - 6f, local.z);
            // The checkbox shows only while the panel is active in the hierarchy.
            _toggleObject.SetActive(_panel.gameObject.activeInHierarchy);
        }

        private static TMP_FontAsset FindFont(Transform uiRoot)
        {
            if (uiRoot != null)
            {
                TMP_Text[] texts = uiRoot.GetComponentsInChildren<TMP_Text>(true);
                // Takes and caches the first font used by any text under the GUI, inactive text
                // included. The scene-wide search over all loaded TMP_Text runs only when neither
                // the GUI nor the cache has a font.
                for (int i = 0; i < texts.Length; i++) if (texts[i].font != null) { _font = texts[i].font; return _font; }
            }
            if (_font != null) return _font;
            TMP_Text[] loaded = Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < loaded.Length; i++) if (loaded[i].font != null) { _font = loaded[i].font; return _font; }
            return null;
        }
    }

    internal sealed class BarrelToggleAnchor : MonoBehaviour
    {
        private void LateUpdate() => BarrelDisplayToggle.FollowWindow();
    }
}
