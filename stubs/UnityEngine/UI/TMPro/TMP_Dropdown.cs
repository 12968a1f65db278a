// Stands in for TMPro.TMP_Dropdown: options and value are kept and shown in captionText; a click opens
// a list cloned from the template with one toggle per option (and a blocker behind it that closes it),
// and choosing an option sets value and fires onValueChanged, as the engine's dropdown does.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        /// <summary>One row of the open list.</summary>
        protected internal class DropdownItem : MonoBehaviour, IPointerEnterHandler, ICancelHandler
        {
            public TMP_Text text;
            public Image image;
            public RectTransform rectTransform;
            public Toggle toggle;
            internal TMP_Dropdown Owner;

            public virtual void OnPointerEnter(PointerEventData eventData)
            {
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
            }

            public virtual void OnCancel(BaseEventData eventData)
            {
                if (Owner != null) Owner.Hide();
            }
        }

        private List<OptionData> _options = new List<OptionData>();
        private int _value;
        private GameObject _list;
        private GameObject _blocker;
        private List<DropdownItem> _items = new List<DropdownItem>();

        public RectTransform template;
        public TMP_Text captionText;
        public Image captionImage;
        public TMP_Text itemText;
        public Image itemImage;
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // A copy starts closed and without run-time listeners.
        internal override void OnCloned() { onValueChanged = new DropdownEvent(); _list = null; _blocker = null; _items = new List<DropdownItem>(); }

        public List<OptionData> options { get => _options; set { _options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public bool IsExpanded => _list != null;

        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool sendCallback)
        {
            if (input == _value || _options.Count == 0) return;
            _value = Mathf.Clamp(input, 0, _options.Count - 1);
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(_value);
        }

        public void RefreshShownValue()
        {
            OptionData data = _options.Count > 0 && _value >= 0 && _value < _options.Count ? _options[_value] : null;
            if (captionText != null) captionText.text = data != null && data.text != null ? data.text : "";
            if (captionImage != null)
            {
                captionImage.sprite = data?.image;
                captionImage.enabled = captionImage.sprite != null;
            }
        }

        public void AddOptions(List<OptionData> options) { _options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (string o in options) _options.Add(new OptionData(o)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (Sprite o in options) _options.Add(new OptionData(o)); RefreshShownValue(); }
        public void ClearOptions() { _options.Clear(); _value = 0; RefreshShownValue(); }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();

        // The path of child indices from an ancestor down to a transform, to find its copy in a clone.
        private static List<int> PathFrom(Transform root, Transform node)
        {
            var path = new List<int>();
            for (Transform t = node; t != null && t != root; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return path;
        }

        private static Transform Follow(Transform root, List<int> path)
        {
            Transform t = root;
            foreach (int i in path) t = t != null && i < t.childCount ? t.GetChild(i) : null;
            return t;
        }

        private Toggle ItemToggle()
        {
            Component probe = itemText != null ? itemText : (Component)itemImage;
            for (Transform t = probe != null ? probe.transform : null; t != null && t != template; t = t.parent)
            {
                Toggle toggle = t.GetComponent<Toggle>();
                if (toggle != null) return toggle;
            }
            return null;
        }

        /// <summary>The template gets its own sorting canvas, raycaster and group, as the engine gives it on first use.</summary>
        private void SetupTemplate()
        {
            if (template.GetComponent<Canvas>() == null)
            {
                Canvas canvas = template.gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = 30000;
            }
            if (template.GetComponent<GraphicRaycaster>() == null) template.gameObject.AddComponent<GraphicRaycaster>();
            if (template.GetComponent<CanvasGroup>() == null) template.gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// The engine's dropdown also fades the list in, links the rows to each other with explicit
        /// up and down navigation, and moves the list when it would leave the root canvas. This
        /// stub does none of these, so the list stays where the template sits and appears at once.
        /// </summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || _list != null || template == null) return;
            Toggle itemToggle = ItemToggle();
            if (itemToggle == null)
            {
                Debug.LogError("The dropdown template is not valid. The template must have a child GameObject with a Toggle component serving as the item.");
                return;
            }
            SetupTemplate();
            List<int> itemPath = PathFrom(template, itemToggle.transform);
            List<int> textPath = itemText != null ? PathFrom(itemToggle.transform, itemText.transform) : null;
            List<int> imagePath = itemImage != null ? PathFrom(itemToggle.transform, itemImage.transform) : null;

            _list = CreateDropdownList(template.gameObject);
            _list.name = "Dropdown List";
            _list.SetActive(true);
            var listRect = (RectTransform)_list.transform;
            listRect.SetParent(template.parent, false);

            Transform itemTemplate = Follow(listRect, itemPath);
            var content = (RectTransform)itemTemplate.parent;
            var templateRect = (RectTransform)itemTemplate;
            itemTemplate.gameObject.SetActive(true);
            float itemHeight = templateRect.rect.height;
            Vector2 start = templateRect.anchoredPosition;

            _items.Clear();
            for (int i = 0; i < _options.Count; i++)
            {
                GameObject clone = Instantiate(itemTemplate.gameObject);
                clone.transform.SetParent(content, false);
                clone.name = "Item " + i + ": " + (_options[i].text ?? "");
                DropdownItem item = clone.GetComponent<DropdownItem>() ?? clone.AddComponent<DropdownItem>();
                item.Owner = this;
                item.rectTransform = (RectTransform)clone.transform;
                item.toggle = clone.GetComponent<Toggle>();
                item.text = textPath != null ? Follow(clone.transform, textPath)?.GetComponent<TMP_Text>() : null;
                item.image = imagePath != null ? Follow(clone.transform, imagePath)?.GetComponent<Image>() : null;
                item.toggle.SetIsOnWithoutNotify(i == _value);
                Toggle rowToggle = item.toggle;
                item.toggle.onValueChanged.AddListener(_ => OnSelectItem(rowToggle));
                if (item.text != null) item.text.text = _options[i].text ?? "";
                if (item.image != null) { item.image.sprite = _options[i].image; item.image.enabled = _options[i].image != null; }
                item.rectTransform.anchoredPosition = start - new Vector2(0f, itemHeight * i);
                _items.Add(item);
            }
            itemTemplate.gameObject.SetActive(false);
            // Rows hang from the content's top: the content grows to hold them all, with the gap
            // above the first row left below the last one too.
            if (Mathf.Approximately(templateRect.anchorMin.y, 1f) && Mathf.Approximately(templateRect.anchorMax.y, 1f))
            {
                float gap = -(start.y + (1f - templateRect.pivot.y) * itemHeight);
                Vector2 size = content.sizeDelta;
                size.y = itemHeight * _options.Count + gap * 2f;
                content.sizeDelta = size;
            }

            _blocker = CreateBlocker(FindRootCanvas());
        }

        private Canvas FindRootCanvas()
        {
            Canvas found = null;
            for (Transform t = transform; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.isActiveAndEnabled) found = c;
            }
            return found;
        }

        /// <summary>A clear full-screen button just under the list: a click beside the list closes it.</summary>
        protected virtual GameObject CreateBlocker(Canvas rootCanvas)
        {
            var blocker = new GameObject("Blocker", typeof(RectTransform));
            var rect = (RectTransform)blocker.transform;
            if (rootCanvas != null) rect.SetParent(rootCanvas.transform, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
            Canvas canvas = blocker.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            Canvas listCanvas = _list != null ? _list.GetComponent<Canvas>() : null;
            canvas.sortingOrder = (listCanvas != null ? listCanvas.sortingOrder : 30000) - 1;
            blocker.AddComponent<GraphicRaycaster>();
            blocker.AddComponent<Image>().color = Color.clear;
            blocker.AddComponent<Button>().onClick.AddListener(Hide);
            return blocker;
        }

        protected virtual GameObject CreateDropdownList(GameObject template) => Instantiate(template);
        protected virtual void DestroyDropdownList(GameObject dropdownList) => Destroy(dropdownList);
        protected virtual void DestroyBlocker(GameObject blocker) => Destroy(blocker);

        /// <summary>
        /// This stub destroys the list at once, so IsExpanded turns false right away. The engine's
        /// dropdown fades the list out first and destroys it only after the fade.
        /// </summary>
        public void Hide()
        {
            if (_list != null) { DestroyDropdownList(_list); _list = null; }
            if (_blocker != null) { DestroyBlocker(_blocker); _blocker = null; }
            _items.Clear();
            if (IsActive()) Select();
        }

        private void OnSelectItem(Toggle toggle)
        {
            if (!toggle.isOn) toggle.SetIsOnWithoutNotify(true);
            int index = _items.FindIndex(i => i != null && i.toggle == toggle);
            if (index >= 0) value = index;
            Hide();
        }

        protected override void OnDisable()
        {
            if (_list != null) { Destroy(_list); _list = null; }
            if (_blocker != null) { Destroy(_blocker); _blocker = null; }
            _items.Clear();
            base.OnDisable();
        }
    }
}
