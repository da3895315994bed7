/*
 * Adds a panel over a container's grid in the inventory screen when the shown container has a
 * VaultPart component. The panel holds a search field, a match count, a slot-usage label, a sort
 * menu, a grid/list toggle and a rename bar for the title. Harmony patches drive it: after each
 * InventoryGui update, Sync starts or ends the single Open instance for the current container, and
 * before the container grid updates, BeforeGrid does the same for large inventories. A query, or
 * list view on a large inventory, hides the native grid and shows a scroll list that draws only
 * its visible rows from the live items. Sorting rewrites item grid positions in place and stamps a
 * shared ZDO value that gives a one-second cooldown.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runevault
{
    // Runevault heart: renaming, search, sorting, and a list view for large hearts.
    // Search and sorting reuse the existing heart inventory; nothing is cloned or copied.
    public sealed class VaultSearch : MonoBehaviour
    {
        /// <summary>
        /// Harmony field accessors for InventoryGui's private current container and drag object.
        /// The drag object is checked so that selecting and sorting are refused while a drag is in
        /// progress.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, GameObject> Drag = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
        private static readonly Color Panel = new Color(.095f, .105f, .11f, .98f);
        private static readonly Color Accent = new Color(.98f, .81f, .5f);
        private static readonly Color Ink = new Color(.97f, .95f, .89f);
        private RectTransform titleBar;
        private RectTransform renameBar;
        private TMP_Text heartTitle;
        private TMP_InputField nameInput;
        /// <summary>
        /// Last drawn used and capacity counts, so UpdateUsage rewrites the label only when either
        /// one changes. The starting value of -1 forces the first write.
        /// </summary>
        private int lastUsed = -1, lastCapacity = -1;
        /// <summary>
        /// The instance whose panel is shown now, or null. The static members read by the Harmony
        /// patches all go through it.
        /// </summary>
        internal static VaultSearch Open;
        /// <summary>
        /// Frame on which a field stopped editing or the rename bar closed. Editing stays true for
        /// that frame, so the key press that ended the edit is not also read as an inventory key.
        /// </summary>
        private int releaseFrame = -1;
        /// <summary>
        /// Instance that ended while a large inventory was still filtered, which leaves the native
        /// grid hidden. The next SetFiltered(true) on it keeps the grid states it saved earlier
        /// instead of saving the hidden state. RestoreGrid clears this reference.
        /// </summary>
        private static VaultSearch parked;
        private InventoryGui gui;
        private InventoryGrid grid;
        private RectTransform gridRect, header, overlay, viewport, content;
        private TMP_InputField input;
        private TMP_Text count, empty, usage;
        private Button clear, mode;
        private TMP_Text modeLabel;
        private ScrollRect scroll;
        private Container heart;
        private Inventory inventory;
        /// <summary>
        /// Delegates set by BindEpicLoot. They stay null until both methods are found, and while
        /// they are null DisplayName uses the item's shared name.
        /// </summary>
        private static System.Func<ItemDrop.ItemData, string> magicName;
        private static System.Func<ItemDrop.ItemData, bool> unidentified;
        /// <summary>
        /// The grid's top offset as it was before Begin moved it down by HeaderHeight. End puts it
        /// back.
        /// </summary>
        private Vector2 originalTop;
        /// <summary>
        /// filtered means the overlay replaces the native grid. dirty is set by the inventory's
        /// change event and consumed once per frame. hadGrid and hadScrollbar hold the grid's
        /// active states from before it was hidden. large means capacity is at least ListThreshold.
        /// listView is the toggle state, which only matters when large is true.
        /// </summary>
        private bool filtered, dirty, hadScrollbar, hadGrid, large, listView;
        /// <summary>
        /// matches are the items shown in the list, in grid order (row, then column). rows is a
        /// pool of row widgets that are reused as the list scrolls and never destroyed.
        /// </summary>
        private readonly List<ItemDrop.ItemData> matches = new List<ItemDrop.ItemData>();
        private readonly List<ResultRow> rows = new List<ResultRow>();
        /// <summary>
        /// Localized text per name token. It is cleared on End.
        /// </summary>
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        /// <summary>
        /// Capacity (width times height) at which a container counts as large. For example, 8×16 =
        /// 128 is large, so list view is the default and BeforeGrid takes over the grid update.
        /// 8×15 = 120 is not large.
        /// </summary>
        private const int ListThreshold = 128;
        /// <summary>
        /// RowHeight is the vertical pitch of result rows; each row is 2 px shorter, which leaves a
        /// gap between rows. HeaderHeight is how far the grid is pushed down to make room for the
        /// header.
        /// </summary>
        private const float RowHeight = 44f, HeaderHeight = 36f;

        /// <summary>
        /// Widgets for one pooled list row. ShownQuantity, Quality and Variant hold the values last
        /// drawn, so DrawRows rewrites text and icons only when the item or one of these values
        /// changes.
        /// </summary>
        private class ResultRow
        {
            public RectTransform Rect;
            public Image Icon;
            public TMP_Text Name;
            public TMP_Text Quantity;
            public Button Split;
            public int ShownQuantity;
            public int Quality;
            public int Variant;
            public ItemDrop.ItemData Item;
        }

        /// <summary>
        /// Builds a title (a label plus a pencil button) centred on the native container name, and
        /// a rename bar that copies the header's rect so it can take the header's place. The header
        /// must already exist, because its anchors and offsets are copied.
        /// </summary>
        private void BuildRename()
        {
            // Stays hidden until BeginTitle. Its size is set in UpdateTitle.
            titleBar = Rect("Runevault heart title", gui.m_containerName.rectTransform);
            titleBar.gameObject.SetActive(false);
            titleBar.anchorMin = titleBar.anchorMax = new Vector2(.5f, .5f);

            // The native name's font size, clamped to the range 20–27.
            heartTitle = Label(titleBar, "Heart name", "", Mathf.Clamp(gui.m_containerName.fontSize, 20f, 27f),
                TextAlignmentOptions.Center, gui.m_containerName.color);
            heartTitle.fontSharedMaterial = gui.m_containerName.fontSharedMaterial;
            // Keeps 33 px free on the right for the pencil button, which is 29 px wide.
            Inset(heartTitle.rectTransform, 0, 0, 33, 0);

            RectTransform button = Rect("Rename heart", titleBar);
            Right(button, 29, 0);
            Button edit = button.gameObject.AddComponent<Button>();
            edit.targetGraphic = Background(button, new Color(.19f, .17f, .14f, .96f));
            RectTransform pencilRect = Rect("Pencil", button);
            Inset(pencilRect, 0, 0, 0, 0);
            RenamePencil pencil = pencilRect.gameObject.AddComponent<RenamePencil>();
            pencil.color = Accent;
            pencil.raycastTarget = false;
            edit.onClick.AddListener(StartRename);

            renameBar = Rect("Rename this heart", gui.m_container);
            renameBar.gameObject.SetActive(false);
            renameBar.anchorMin = header.anchorMin;
            renameBar.anchorMax = header.anchorMax;
            renameBar.pivot = header.pivot;
            renameBar.offsetMin = header.offsetMin;
            renameBar.offsetMax = header.offsetMax;
            Background(renameBar, Panel);
            // The right inset of 135 px leaves room for the Save and Cancel buttons. Each is 62 px
            // wide, placed at offsets 65 and 1.
            nameInput = TextField(renameBar, "Heart name input", "Runevault heart", 135, HeartNames.Limit);
            // Enter saves unless the field reports that the edit was cancelled.
            nameInput.onSubmit.AddListener(_ => { if (!nameInput.wasCanceled) SaveName(); });
            // A cancelled end of edit closes the bar only while a rename is in progress. After
            // StopRename has cleared renameTarget, this listener does nothing.
            nameInput.onEndEdit.AddListener(_ => { if (nameInput.wasCanceled && renameTarget) StopRename(true); });
            RenameAction("Save", 65).onClick.AddListener(SaveName);
            RenameAction("Cancel", 1).onClick.AddListener(() => StopRename(true));
        }

        /// <summary>
        /// Adds a 62 px button labelled with name, placed offset pixels in from the right edge of
        /// the rename bar.
        /// </summary>
        private Button RenameAction(string name, float offset)
        {
            RectTransform r = Rect(name, renameBar); Right(r, 62, offset);
            Button button = r.gameObject.AddComponent<Button>();
            button.targetGraphic = Background(r, new Color(.24f, .23f, .2f));
            Label(r, "Label", name, 17, TextAlignmentOptions.Center, Accent);
            return button;
        }

        /// <summary>
        /// Hides the native name and remembers whether it was enabled, so EndTitle can restore that
        /// state.
        /// </summary>
        private void BeginTitle()
        {
            nativeTitleEnabled = gui.m_containerName.enabled;
            gui.m_containerName.enabled = false;
            titleBar.gameObject.SetActive(true);
            UpdateTitle();
        }

        /// <summary>
        /// Calls StopRename(false) so the header is not shown again just before End hides it.
        /// </summary>
        private void EndTitle()
        {
            StopRename(false);
            titleBar.gameObject.SetActive(false);
            gui.m_containerName.enabled = nativeTitleEnabled;
        }

        /// <summary>
        /// Shows the stored name, or the container's m_name when the stored name is empty. It
        /// returns early when the text is unchanged, so the width is not recomputed every frame.
        /// Width example: a preferred width of 100 gives a clamp of 102 (range 32–225), plus 33 for
        /// the button, so the bar is 135×30.
        /// </summary>
        private void UpdateTitle()
        {
            string title = HeartNames.Read(heart);
            if (title.Length == 0) title = heart.m_name;
            if (title == heartTitle.text) return;
            heartTitle.text = title;
            titleBar.sizeDelta = new Vector2(Mathf.Clamp(heartTitle.preferredWidth + 2f, 32f, 225f) + 33f, 30f);
        }

        /// <summary>
        /// The container being renamed, or null. While it is set, sorting is blocked and Editing
        /// stays true.
        /// </summary>
        private Container renameTarget;
        private bool nativeTitleEnabled;
        /// <summary>
        /// Only the owner of the container shown in the GUI can start a rename. Calling this while
        /// a rename is already open only refocuses the field and leaves its text unchanged.
        /// </summary>
        private void StartRename()
        {
            if (!heart || Current(gui) != heart || !heart.IsOwner()) return;
            CloseSortMenu();
            if (!renameTarget)
            {
                renameTarget = heart;
                header.gameObject.SetActive(false);
                nameInput.SetTextWithoutNotify(HeartNames.Read(heart));
                renameBar.gameObject.SetActive(true);
            }
            nameInput.Select();
            nameInput.ActivateInputField();
        }

        /// <summary>
        /// Writes the name only if the rename target is still the shown container and the local
        /// player is within the GUI's auto-close distance of it. Otherwise the typed text is
        /// dropped. In both cases the bar closes and the header comes back.
        /// </summary>
        private void SaveName()
        {
            Player player = Player.m_localPlayer;
            if (renameTarget && renameTarget == heart && Current(gui) == heart && player &&
                Vector3.Distance(player.transform.position, heart.transform.position) <= gui.m_autoCloseDistance)
                HeartNames.Write(heart, player, nameInput.text);
            StopRename(true);
        }

        /// <summary>
        /// With resume true, the search header returns and this frame is marked as a release frame,
        /// so the closing key press does not reach the game. EndTitle passes false because the
        /// header is about to be hidden anyway.
        /// </summary>
        private void StopRename(bool resume)
        {
            renameTarget = null;
            renameBar.gameObject.SetActive(false);
            if (resume && heart)
            {
                header.gameObject.SetActive(true);
                releaseFrame = Time.frameCount;
                UpdateTitle();
            }
        }

        /// <summary>
        /// Looks up two static methods that take ItemData on a type in the given assembly. Both
        /// delegates are bound only when both methods exist, so DisplayName never has one without
        /// the other.
        /// </summary>
        internal static void BindEpicLoot(Assembly assembly)
        {
            System.Type extensions = assembly.GetType("EpicLoot.ItemDataExtensions");
            MethodInfo name = extensions?.GetMethod("GetDisplayName", new[] { typeof(ItemDrop.ItemData) });
            MethodInfo state = extensions?.GetMethod("IsUnidentified", new[] { typeof(ItemDrop.ItemData) });
            if (name == null || state == null) return;
            magicName = (System.Func<ItemDrop.ItemData, string>)
                System.Delegate.CreateDelegate(typeof(System.Func<ItemDrop.ItemData, string>), name);
            unidentified = (System.Func<ItemDrop.ItemData, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<ItemDrop.ItemData, bool>), state);
        }

        /// <summary>
        /// True while renaming, while the search field has focus, or on the release frame.
        /// PanelUpdate reads this before InventoryGui.Update to decide whether to blank key reads.
        /// </summary>
        internal static bool Editing => Open && Open.heart &&
            (Open.renameTarget || Open.input.isFocused || Open.releaseFrame == Time.frameCount);

        /// <summary>
        /// Used by HiddenGridDrawing. It skips native drawing only for the open instance's own
        /// grid, and only while the overlay is shown.
        /// </summary>
        internal static bool Hides(InventoryGrid candidate)
        {
            return Open && Open.filtered && Open.grid == candidate;
        }

        internal bool Uses(Inventory source) { return inventory == source; }

        /// <summary>
        /// Runs before the container grid updates. It handles the case where the grid shows the
        /// current container's inventory, that inventory has at least ListThreshold slots, and the
        /// container is either already open or has VaultPart. In that case Sync sets up the panel
        /// before the grid draws, so the grid can be hidden in the same frame. Otherwise any parked
        /// grid is restored.
        /// </summary>
        internal static void BeforeGrid(InventoryGrid candidate, Inventory source)
        {
            InventoryGui owner = InventoryGui.instance;
            if (!owner || candidate != owner.ContainerGrid) return;
            Container current = Current(owner);
            if (current && source != null && current.GetInventory() == source &&
                source.GetWidth() * source.GetHeight() >= ListThreshold &&
                ((Open && Open.heart == current) || current.GetComponent<VaultPart>())) { Sync(owner, current); return; }
            if (parked && parked.grid == candidate) parked.RestoreGrid();
        }

        /// <summary>
        /// Called after every InventoryGui update. It returns at once when the same container is
        /// already shown with the panel active. Otherwise it ends the open panel and restores a
        /// parked grid when the new container is not a large VaultPart container. A new panel
        /// starts only for an active container panel on a VaultPart with an inventory. The
        /// component is added to the InventoryGui and built once, then reused.
        /// </summary>
        internal static void Sync(InventoryGui owner, Container current)
        {
            if (Open && Open.gui == owner && Open.heart == current && current && owner.m_container.gameObject.activeSelf)
                return;
            if (Open) Open.End();
            if (parked && current && (!current.GetComponent<VaultPart>() || current.GetInventory() == null ||
                current.GetInventory().GetWidth() * current.GetInventory().GetHeight() < ListThreshold))
                parked.RestoreGrid();
            if (!current || !owner.m_container.gameObject.activeSelf || !current.GetComponent<VaultPart>() ||
                current.GetInventory() == null) return;
            VaultSearch search = owner.GetComponent<VaultSearch>();
            if (!search) { search = owner.gameObject.AddComponent<VaultSearch>(); search.Build(owner); }
            search.Begin(current);
        }

        /// <summary>
        /// originalTop is read before the grid is shifted, and AlignOverlay runs after the shift,
        /// so the overlay covers the shifted grid. The change handler subscribed here is removed in
        /// End. The final Query("") decides the filtered state: a large inventory opens in list
        /// view.
        /// </summary>
        private void Begin(Container box)
        {
            heart = box;
            inventory = box.GetInventory();
            sortView = box.GetComponent<ZNetView>();
            Open = this;
            BeginTitle();
            originalTop = gridRect.offsetMax;
            gridRect.offsetMax = originalTop - new Vector2(0f, HeaderHeight);
            AlignOverlay();
            inventory.m_onChanged += Changed;
            header.gameObject.SetActive(true);
            input.SetTextWithoutNotify("");
            large = inventory.GetWidth() * inventory.GetHeight() >= ListThreshold;
            listView = large;
            clear.gameObject.SetActive(false);
            count.text = "";
            UpdateUsage();
            releaseFrame = -1;
            Query("");
        }

        /// <summary>
        /// Removes the change handler, restores the title and grid offset, and clears the search. A
        /// large filtered inventory is parked: the grid stays hidden and the overlay turns off. The
        /// next Begin or Sync then decides whether to restore the grid; any other inventory
        /// restores it at once. Row item references and matches are cleared. A second call skips
        /// the restore block, because heart and inventory are already null.
        /// </summary>
        internal void End()
        {
            CloseSortMenu();
            sortView = null;
            skewedRecord = null;
            if (inventory != null) inventory.m_onChanged -= Changed;
            if (heart || inventory != null)
            {
                EndTitle();
                if (large && filtered) { parked = this; filtered = false; overlay.gameObject.SetActive(false); }
                else SetFiltered(false);
                gridRect.offsetMax = originalTop;
                input.DeactivateInputField(false);
                input.SetTextWithoutNotify("");
                header.gameObject.SetActive(false);
            }
            matches.Clear();
            foreach (ResultRow retained in rows) retained.Item = null;
            names.Clear();
            inventory = null;
            heart = null;
            if (Open == this) Open = null;
        }

        /// <summary>
        /// Unity calls OnDisable when the component or its object is deactivated. The panel ends
        /// only if it is still the open one.
        /// </summary>
        private void OnDisable() { if (Open == this) End(); }

        /// <summary>
        /// Creates a UI object under the given parent. Passing false keeps its local layout instead
        /// of its world position.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent)
        {
            RectTransform r = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            r.SetParent(parent, false);
            return r;
        }

        /// <summary>
        /// Stretches r over its parent with pixel insets. right and top are given as positive
        /// distances and negated into offsetMax.
        /// </summary>
        private static void Inset(RectTransform r, float left, float bottom, float right, float top)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(left, bottom);
            r.offsetMax = new Vector2(-right, -top);
        }

        private static Image Background(RectTransform r, Color color)
        {
            Image image = r.gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// The object stays inactive while the text component is set up, then is activated. The
        /// text uses the native name's font, with no rich text, no wrapping and an ellipsis when it
        /// overflows.
        /// </summary>
        private TMP_Text Label(RectTransform parent, string name, string value, float size,
            TextAlignmentOptions alignment, Color color)
        {
            RectTransform r = Rect(name, parent);
            Inset(r, 0, 0, 0, 0);
            r.gameObject.SetActive(false);
            TextMeshProUGUI text = r.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = gui.m_containerName.font;
            text.fontSize = size;
            text.alignment = alignment;
            text.color = color;
            text.richText = false;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.text = value;
            r.gameObject.SetActive(true);
            return text;
        }

        /// <summary>
        /// Makes a full-height strip width pixels wide, offset pixels in from the right edge. For
        /// example, width 54 with offset 1 spans x from −55 to −1.
        /// </summary>
        private static void Right(RectTransform r, float width, float offset)
        {
            r.anchorMin = new Vector2(1, 0);
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(-width - offset, 0);
            r.offsetMax = new Vector2(-offset, 0);
        }

        /// <summary>
        /// Runs once per InventoryGui. The header fills the band the grid gives up when Begin moves
        /// it down. Its y range, from top −33 to top −2, is measured from the grid's unshifted top,
        /// which is read here before any Begin.
        /// </summary>
        private void Build(InventoryGui owner)
        {
            gui = owner;
            grid = owner.ContainerGrid;
            gridRect = grid.transform as RectTransform;

            header = Rect("Runevault search", gui.m_container);
            header.gameObject.SetActive(false);
            header.anchorMin = new Vector2(0, 1); header.anchorMax = Vector2.one;
            header.pivot = new Vector2(.5f, 1);
            header.offsetMin = new Vector2(10, gridRect.offsetMax.y - HeaderHeight + 3);
            header.offsetMax = new Vector2(-12, gridRect.offsetMax.y - 2);
            Background(header, Panel);

            // The right inset of 271 px keeps the field clear of the sort button (181–267), usage
            // label, and clear/mode buttons. Query widens the inset to 357 when a query is
            // present, so the count label (271–353) fits.
            input = TextField(header, "Item name", "Search items…", 271, 80);
            input.onValueChanged.AddListener(Query);
            // Any end of editing marks the release frame, including Enter and losing focus.
            input.onEndEdit.AddListener(_ => releaseFrame = Time.frameCount);

            count = Label(header, "Match count", "", 16, TextAlignmentOptions.Center, Ink);
            Right(count.rectTransform, 82, 271);

            usage = Label(header, "Slot usage", "", 16, TextAlignmentOptions.Center, Ink);
            Right(usage.rectTransform, 120, 57);
            // Auto-sizes between 13 and 16 so longer usage texts fit in 120 px.
            usage.enableAutoSizing = true; usage.fontSizeMin = 13f; usage.fontSizeMax = 16f;

            RectTransform clearRect = Rect("Clear search", header);
            // The clear and mode buttons sit in the same spot. Query shows clear only when the raw
            // text is non-empty, and mode only when the inventory is large and the text is empty,
            // so at most one of them is visible.
            Right(clearRect, 54, 1);
            clear = clearRect.gameObject.AddComponent<Button>();
            clear.targetGraphic = Background(clearRect, new Color(.23f, .23f, .21f, 1));
            Label(clearRect, "Label", "Clear", 17, TextAlignmentOptions.Center, Accent);
            clear.onClick.AddListener(() => input.text = "");

            RectTransform modeRect = Rect("View mode", header);
            Right(modeRect, 54, 1);
            mode = modeRect.gameObject.AddComponent<Button>();
            mode.targetGraphic = Background(modeRect, new Color(.23f, .23f, .21f, 1));
            modeLabel = Label(modeRect, "Label", "Grid", 17, TextAlignmentOptions.Center, Accent);
            // Flips the view and reruns the current query, so SetFiltered shows or hides the
            // overlay to match.
            mode.onClick.AddListener(() => { listView = !listView; Query(input.text); });
            BuildSort();
            BuildRename();

            // The overlay sits beside the grid in the container panel and is aligned to the grid's
            // rect in AlignOverlay. Its background takes raycasts, so clicks on empty space land
            // on the overlay.
            overlay = Rect("Runevault results", gui.m_container);
            overlay.gameObject.SetActive(false);
            scroll = overlay.gameObject.AddComponent<ScrollRect>();
            Background(overlay, Panel).raycastTarget = true;
            scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32;

            viewport = Rect("Viewport", overlay);
            // The 18 px right inset leaves room for the 12 px scrollbar, which sits 3 px from the
            // edge.
            Inset(viewport, 3, 2, 18, 2);
            viewport.gameObject.AddComponent<RectMask2D>();
            content = Rect("Result rows", viewport);
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
            // Content is anchored to the top at full width. Rebuild sets its height to the match
            // count times RowHeight.
            content.pivot = new Vector2(.5f, 1); content.sizeDelta = Vector2.zero;
            scroll.content = content; scroll.viewport = viewport;

            RectTransform bar = Rect("Scrollbar", overlay);
            Right(bar, 12, 3);
            Background(bar, new Color(.12f, .13f, .13f, 1));
            RectTransform handleRect = Rect("Handle", bar);
            Inset(handleRect, 1, 1, 1, 1);
            Image handle = Background(handleRect, new Color(.57f, .54f, .44f, 1));
            Scrollbar native = bar.gameObject.AddComponent<Scrollbar>();
            native.targetGraphic = handle; native.handleRect = handleRect;
            // BottomToTop matches ScrollRect's vertical position, where 1 is the top.
            native.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = native;

            empty = Label(viewport, "Empty results", "No matching items", 21, TextAlignmentOptions.Center, Ink);
            // Scrolling redraws the rows, so the pooled rows follow the content offset.
            scroll.onValueChanged.AddListener(_ => DrawRows());
        }

        /// <summary>
        /// Builds a single-line field with a placeholder and a masked text area. Because
        /// restoreOriginalTextOnEscape is false, Escape does not undo typed text.
        /// </summary>
        private TMP_InputField TextField(RectTransform parent, string id, string placeholder, float right, int limit)
        {
            RectTransform r = Rect(id, parent);
            Inset(r, 3, 1, right, 1);
            Image background = Background(r, new Color(.16f, .17f, .17f, 1));
            RectTransform area = Rect("Text area", r);
            Inset(area, 9, 0, 4, 0);
            area.gameObject.AddComponent<RectMask2D>();
            TMP_Text placeholderText = Label(area, "Placeholder", placeholder, 20, TextAlignmentOptions.MidlineLeft,
                new Color(.72f, .73f, .7f));
            TMP_Text actualText = Label(area, "Text", "", 20, TextAlignmentOptions.MidlineLeft, Ink);
            TMP_InputField field = r.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area; field.textComponent = actualText; field.placeholder = placeholderText;
            field.targetGraphic = background; field.lineType = TMP_InputField.LineType.SingleLine;
            field.characterLimit = limit; field.richText = false;
            field.restoreOriginalTextOnEscape = false;
            return field;
        }

        /// <summary>
        /// Copies the grid's anchors and offsets, so the overlay covers exactly the grid's area as
        /// it is at the time of the call.
        /// </summary>
        private void AlignOverlay()
        {
            overlay.anchorMin = gridRect.anchorMin;
            overlay.anchorMax = gridRect.anchorMax;
            overlay.pivot = gridRect.pivot;
            overlay.offsetMin = gridRect.offsetMin;
            overlay.offsetMax = gridRect.offsetMax;
        }

        /// <summary>
        /// Does nothing if the state is unchanged. On entering the filtered state, it saves the
        /// active states of the grid and its scrollbar and then hides both. A parked instance skips
        /// this, because its grid is already hidden and the states saved earlier still hold.
        /// Leaving the filtered state restores them.
        /// </summary>
        private void SetFiltered(bool active)
        {
            if (filtered == active) return;
            filtered = active;
            if (active)
            {
                if (parked == this) parked = null;
                else
                {
                    hadGrid = grid.gameObject.activeSelf;
                    hadScrollbar = grid.m_scrollbar && grid.m_scrollbar.gameObject.activeSelf;
                    grid.gameObject.SetActive(false);
                    if (grid.m_scrollbar) grid.m_scrollbar.gameObject.SetActive(false);
                }
            }
            else RestoreGrid();
            overlay.gameObject.SetActive(active);
        }

        /// <summary>
        /// Sets the grid and its scrollbar back to the states saved when SetFiltered hid them, and
        /// clears parked if it points here.
        /// </summary>
        private void RestoreGrid()
        {
            if (parked == this) parked = null;
            grid.gameObject.SetActive(hadGrid);
            if (grid.m_scrollbar) grid.m_scrollbar.gameObject.SetActive(hadScrollbar);
        }

        /// <summary>
        /// Runs on every change to the search text and on the view toggle. The trimmed text drives
        /// filtering, while the raw length drives the clear and mode buttons. So "  " shows Clear
        /// but does not filter. The overlay is active for a non-empty query, or for a large
        /// inventory in list view. When active, it rebuilds the matches, scrolls to the top and
        /// draws.
        /// </summary>
        private void Query(string raw)
        {
            if (inventory == null) return;
            string query = raw.Trim();
            count.gameObject.SetActive(query.Length > 0);
            Inset(input.transform as RectTransform, 3, 1, query.Length > 0 ? 357 : 271, 1);
            clear.gameObject.SetActive(raw.Length > 0);
            mode.gameObject.SetActive(large && raw.Length == 0);
            // The label names the view the button switches to, not the current view.
            modeLabel.text = listView ? "Grid" : "List";
            SetFiltered(query.Length > 0 || (large && listView));
            // With no query, every item is listed, so an empty list means the inventory holds
            // nothing.
            empty.text = query.Length == 0 ? "Empty heart" : "No matching items";
            if (filtered) { Rebuild(query); scroll.StopMovement(); scroll.verticalNormalizedPosition = 1f; DrawRows(); }
            else { matches.Clear(); count.text = ""; }
        }

        /// <summary>
        /// Only sets a flag. LateUpdate rebuilds at most once per frame, however many changes
        /// arrive.
        /// </summary>
        private void Changed() { dirty = true; }

        /// <summary>
        /// Counts capacity as width times height. Used slots come from VaultCapacity.
        /// </summary>
        private void UpdateUsage()
        {
            int capacity = inventory.GetWidth() * inventory.GetHeight();
            int used = VaultCapacity.UsedSlots(inventory);
            if (used == lastUsed && capacity == lastCapacity) return;
            lastUsed = used; lastCapacity = capacity;
            usage.text = VaultCapacity.UsageText(used, capacity);
        }

        /// <summary>
        /// Runs each frame in this order: usage, sort button state, title, and Escape ending a
        /// rename. Then a capacity crossing ListThreshold resets the view: growing from 120 to 128
        /// slots sets large and listView and reapplies the query. Then any pending rebuild runs,
        /// and rows are redrawn so stack counts stay current.
        /// </summary>
        private void LateUpdate()
        {
            if (inventory == null) return;
            UpdateUsage();
            UpdateSortControl();
            if (heart) UpdateTitle();
            if (renameTarget && ZInput.GetKeyDown(KeyCode.Escape)) StopRename(true);
            bool oversized = inventory.GetWidth() * inventory.GetHeight() >= ListThreshold;
            if (oversized != large) { large = oversized; listView = oversized; Query(input.text); }
            if (dirty)
            {
                dirty = false;
                if (filtered) Rebuild(input.text.Trim());
            }
            if (!filtered) return;
            DrawRows();
        }

        /// <summary>
        /// Uses the bound name delegate only when the item has that custom-data key and is not
        /// unidentified. A null result keeps the shared name. The result is localized through the
        /// cache.
        /// </summary>
        private string DisplayName(ItemDrop.ItemData item)
        {
            string name = item.m_shared.m_name;
            if (magicName != null && item.m_customData.ContainsKey("randyknapp.mods.epicloot#EpicLoot.MagicItemComponent") && !unidentified(item))
                name = magicName(item) ?? name;
            return LocalName(name);
        }

        /// <summary>
        /// Without a Localization instance, the token is used with its leading '$' characters
        /// removed. Fallback results are cached too, so they stay for the rest of the session.
        /// </summary>
        private string LocalName(string token)
        {
            if (!names.TryGetValue(token, out string value))
            {
                value = Localization.instance != null ? Localization.instance.Localize(token) : token.TrimStart('$');
                names[token] = value;
            }
            return value;
        }

        /// <summary>
        /// Matches by case-insensitive substring on either the localized shared name or the display
        /// name, so an item with a custom display name is also found by its base name. An empty
        /// query matches every item. After sorting by row and column, the content is resized and
        /// the scroll offset clamped. For example, 10 matches make the content 440 tall; with a
        /// viewport of 300 the maximum offset is 140, so an old offset of 500 becomes 140.
        /// </summary>
        private void Rebuild(string query)
        {
            dirty = false;
            matches.Clear();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (query.Length == 0 ||
                    LocalName(item.m_shared.m_name).IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    DisplayName(item).IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    matches.Add(item);
            matches.Sort((a, b) =>
            {
                int line = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
                return line != 0 ? line : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
            });
            count.text = matches.Count == 1 ? "1 stack" : matches.Count + " stacks";
            empty.gameObject.SetActive(matches.Count == 0);
            content.sizeDelta = new Vector2(0, matches.Count * RowHeight);
            float maximum = Mathf.Max(0, content.sizeDelta.y - viewport.rect.height);
            content.anchoredPosition = new Vector2(0, Mathf.Clamp(content.anchoredPosition.y, 0, maximum));
        }

        /// <summary>
        /// Clicking a row selects it with the Move modifier; the Split button uses the Split
        /// modifier. Both lambdas capture the row, not an item, so they act on whatever item the
        /// row shows when clicked. The name text runs from 53 px (after the 36 px icon at 6) to 188
        /// px from the right. Quantity, Split and the Take label fill that right-hand space.
        /// </summary>
        private ResultRow NewRow()
        {
            ResultRow row = new ResultRow();
            row.Rect = Rect("Result", content);
            row.Rect.anchorMin = new Vector2(0, 1); row.Rect.anchorMax = Vector2.one;
            row.Rect.pivot = new Vector2(.5f, 1); row.Rect.sizeDelta = new Vector2(0, RowHeight - 2);
            Image rowColor = Background(row.Rect, new Color(.19f, .20f, .20f, 1));
            Button select = row.Rect.gameObject.AddComponent<Button>();
            select.targetGraphic = rowColor;
            select.onClick.AddListener(() => SelectStack(row.Item, InventoryGrid.Modifier.Move));

            RectTransform iconRect = Rect("Icon", row.Rect);
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0, .5f);
            iconRect.pivot = new Vector2(0, .5f); iconRect.anchoredPosition = new Vector2(6, 0);
            iconRect.sizeDelta = new Vector2(36, 36);
            row.Icon = iconRect.gameObject.AddComponent<Image>();
            row.Icon.preserveAspect = true; row.Icon.raycastTarget = false;

            row.Name = Label(row.Rect, "Item", "", 20, TextAlignmentOptions.MidlineLeft, Ink);
            Inset(row.Name.rectTransform, 53, 0, 188, 0);
            row.Quantity = Label(row.Rect, "Quantity", "", 19, TextAlignmentOptions.MidlineRight, Ink);
            Right(row.Quantity.rectTransform, 64, 124);

            RectTransform splitRect = Rect("Split", row.Rect);
            Right(splitRect, 55, 63);
            row.Split = splitRect.gameObject.AddComponent<Button>();
            row.Split.targetGraphic = Background(splitRect, new Color(.24f, .25f, .23f, 1));
            Label(splitRect, "Label", "Split", 18, TextAlignmentOptions.Center, Accent);
            row.Split.onClick.AddListener(() => SelectStack(row.Item, InventoryGrid.Modifier.Split));

            TMP_Text action = Label(row.Rect, "Action", "Take", 18, TextAlignmentOptions.Center, Accent);
            Right(action.rectTransform, 54, 4);
            return row;
        }

        /// <summary>
        /// Only the visible window is drawn. first is floor(offset / RowHeight), and visible is the
        /// smaller of the remaining matches and ceil(viewport / RowHeight) + 2. For example, an
        /// offset of 100 with a 300 px viewport gives first = 2 and at most 9 rows. Each row is
        /// placed at −(first+i)·RowHeight inside the content. The pool only grows, and hidden rows
        /// drop their item reference.
        /// </summary>
        private void DrawRows()
        {
            if (!filtered) return;
            int first = Mathf.Max(0, Mathf.FloorToInt(content.anchoredPosition.y / RowHeight));
            int visible = Mathf.Min(Mathf.Max(0, matches.Count - first), Mathf.CeilToInt(viewport.rect.height / RowHeight) + 2);
            while (rows.Count < visible) rows.Add(NewRow());
            for (int i = 0; i < rows.Count; i++)
            {
                ResultRow row = rows[i];
                bool active = i < visible;
                if (row.Rect.gameObject.activeSelf != active) row.Rect.gameObject.SetActive(active);
                if (!active) { row.Item = null; continue; }
                ItemDrop.ItemData item = matches[first + i];
                row.Rect.anchoredPosition = new Vector2(0, -(first + i) * RowHeight);
                // The icon and name are rewritten only when the item, its quality or its variant
                // changes. A "Q" quality suffix is added when the item's maximum quality is above
                // 1.
                if (row.Item != item || row.Quality != item.m_quality || row.Variant != item.m_variant)
                {
                    row.Icon.sprite = item.GetIcon(); row.Quality = item.m_quality; row.Variant = item.m_variant;
                    row.Name.text = DisplayName(item) + (item.m_shared.m_maxQuality > 1 ? "  ·  Q" + item.m_quality : "");
                }
                // The quantity is rewritten when the stack changes. Split is shown only for stacks
                // larger than 1.
                if (row.Item != item || row.ShownQuantity != item.m_stack)
                {
                    row.Quantity.text = "×" + item.m_stack; row.ShownQuantity = item.m_stack;
                    row.Split.gameObject.SetActive(item.m_stack > 1);
                }
                row.Item = item;
            }
        }

        /// <summary>
        /// Acts only when the local player owns the shown container, no drag is in progress, the
        /// panel is visible, and the grid shows this inventory. If the item is no longer at its
        /// recorded position, the method only marks the list dirty. Otherwise it invokes the grid's
        /// own selection callback with the item, its position and the modifier, then marks the list
        /// dirty so the next frame rebuilds it.
        /// </summary>
        private void SelectStack(ItemDrop.ItemData item, InventoryGrid.Modifier action)
        {
            if (item == null || !heart || Current(gui) != heart || !heart.IsOwner() || Drag(gui) ||
                !Player.m_localPlayer || !gui.m_container.gameObject.activeInHierarchy || grid.GetInventory() != inventory) return;
            Vector2i p = item.m_gridPos;
            if (inventory.GetItemAt(p.x, p.y) != item) { Changed(); return; }
            grid.m_onSelected?.Invoke(grid, item, p, action);
            Changed();
        }

        /// <summary>
        /// sortTarget is the container the open menu belongs to. sorting is set while ApplySort
        /// runs. The skewed fields track a stamp that is ahead of the local network time.
        /// </summary>
        private RectTransform sortMenu;
        private Button sortButton;
        private TMP_Text sortLabel;
        private ZNetView sortView;
        private Container sortTarget;
        private bool sorting;
        private ZDO skewedRecord;
        private long skewedStamp;
        private double skewedUntil;
        /// <summary>
        /// Key for the last sort time, stored as network-time ticks on the container's ZDO.
        /// </summary>
        private static readonly int SortTimeKey = "runevault.lastSortTicks.v1".GetStableHashCode();
        private enum SortOrder { Name, Weight, Category, Quantity }
        private enum Group { Materials, Consumables, Weapons, Armor, Ammo, Tools, Accessories, Trophies, Other }
        /// <summary>
        /// Index is the item's position in the GetAllItems list, and Slot is its original y·width +
        /// x. Both are used to check that nothing moved before positions are written.
        /// </summary>
        private struct SortEntry
        {
            internal ItemDrop.ItemData Item;
            internal string Name;
            internal float Weight;
            internal int Index, Slot, Quantity;
            internal Group Category;
        }

        /// <summary>
        /// Lays five equal buttons across the header, covering it while the menu is open. For
        /// example, i = 2 spans anchors 0.4 to 0.6. The first four map to SortOrder by index, so
        /// the order of choices must match the enum. The last one closes the menu. order is copied
        /// per iteration, so each lambda keeps its own value.
        /// </summary>
        private void BuildSort()
        {
            RectTransform r = Rect("Sort heart", header);
            Right(r, 86, 181);
            sortButton = r.gameObject.AddComponent<Button>();
            sortButton.targetGraphic = Background(r, new Color(.23f, .23f, .21f));
            sortLabel = Label(r, "Label", "Sort heart", 17, TextAlignmentOptions.Center, Accent);
            sortButton.onClick.AddListener(OpenSortMenu);

            sortMenu = Rect("Sort options", header);
            Inset(sortMenu, 0, 0, 0, 0);
            Background(sortMenu, Panel);
            string[] choices = { "Name A–Z", "Heaviest", "Category", "Quantity", "Cancel" };
            for (int i = 0; i < choices.Length; i++)
            {
                RectTransform c = Rect(choices[i], sortMenu);
                c.anchorMin = new Vector2((float)i / choices.Length, 0);
                c.anchorMax = new Vector2((i + 1f) / choices.Length, 1);
                c.offsetMin = new Vector2(1, 1); c.offsetMax = new Vector2(-1, -1);
                Button button = c.gameObject.AddComponent<Button>();
                button.targetGraphic = Background(c, new Color(.24f, .23f, .2f));
                Label(c, "Label", choices[i], 17, TextAlignmentOptions.Center, Accent);
                SortOrder order = (SortOrder)i;
                if (i == choices.Length - 1) button.onClick.AddListener(CloseSortMenu);
                else button.onClick.AddListener(() => ApplySort(order));
            }
            sortMenu.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns true while the last sort on this heart is under one second old. The stamp is
        /// read from the shared ZDO, so the cooldown holds for everyone who opens this heart.
        /// </summary>
        private bool CoolingDown()
        {
            // Without a valid view or network, there is no cooldown.
            if (!sortView || !sortView.IsValid() || !ZNet.instance) return false;
            ZDO data = sortView.GetZDO();
            long stamp = data.GetLong(SortTimeKey, -1);
            if (stamp < 0) return false;
            long now = ZNet.instance.GetTime().Ticks;
            // If the stamp is in the past, its age is compared with one second. For example, 0.4 s
            // is 4,000,000 ticks, which is less than 10,000,000, so the sort is still cooling
            // down.
            if (now >= stamp) return now - stamp < System.TimeSpan.TicksPerSecond;
            // If the stamp is in the future, its age cannot be measured. A one-second window of
            // local real time starts the first time this record and stamp pair is seen, and a new
            // stamp restarts it.
            if (skewedRecord != data || skewedStamp != stamp)
            {
                skewedRecord = data; skewedStamp = stamp; skewedUntil = Time.realtimeSinceStartupAsDouble + 1;
            }
            return Time.realtimeSinceStartupAsDouble < skewedUntil;
        }

        /// <summary>
        /// Requires: ZNetView ownership of the shown container, the container in use and matching
        /// this inventory, the panel visible, no rename, drag or split dialog, a height equal to
        /// the container's m_height, and between one item and full capacity.
        /// </summary>
        private bool CanSort()
        {
            return heart && Current(gui) == heart && sortView && sortView.IsValid() && sortView.IsOwner() &&
                gui.m_container.gameObject.activeInHierarchy && heart.IsInUse() && heart.GetInventory() == inventory &&
                grid.GetInventory() == inventory && ZNet.instance && Player.m_localPlayer && !renameTarget && !Drag(gui) &&
                (!gui.m_splitDialog || !gui.m_splitDialog.gameObject.activeInHierarchy) &&
                inventory.GetHeight() == heart.m_height && inventory.NrOfItems() > 0 &&
                inventory.NrOfItems() <= inventory.GetWidth() * inventory.GetHeight();
        }

        /// <summary>
        /// Runs every frame. It disables the button and shows the wait text while cooling down, and
        /// closes an open menu when the button becomes unusable or Escape is pressed.
        /// </summary>
        private void UpdateSortControl()
        {
            bool cooling = CoolingDown();
            sortButton.interactable = !sorting && !cooling && CanSort();
            sortLabel.text = cooling ? "Wait 1s" : "Sort heart";
            if (sortTarget && (!sortButton.interactable || ZInput.GetKeyDown(KeyCode.Escape))) CloseSortMenu();
        }

        /// <summary>
        /// Removes focus from the search field and ties the menu to the current container, so a
        /// later click can be checked against it.
        /// </summary>
        private void OpenSortMenu()
        {
            if (sorting || !CanSort() || CoolingDown()) return;
            input.DeactivateInputField(false);
            sortTarget = heart;
            sortMenu.gameObject.SetActive(true);
        }

        private void CloseSortMenu()
        {
            sortTarget = null;
            if (sortMenu) sortMenu.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds to CanSort: the sort must not be cooling down, the player must be within the
        /// auto-close distance, and HeartNames must allow the player to edit. Arrange calls this
        /// again after computing the order.
        /// </summary>
        private bool MayCommit(Container target)
        {
            Player player = Player.m_localPlayer;
            return target && target == heart && CanSort() && !CoolingDown() &&
                Vector3.Distance(player.transform.position, heart.transform.position) <= gui.m_autoCloseDistance &&
                HeartNames.CanEdit(heart, player);
        }

        /// <summary>
        /// The target is read before CloseSortMenu clears it. The sorting flag is reset in finally
        /// even if Arrange throws. On success the query is rerun so the list shows the new order.
        /// </summary>
        private void ApplySort(SortOrder order)
        {
            Container target = sortTarget;
            CloseSortMenu();
            if (sorting || !MayCommit(target)) return;
            sorting = true;
            try
            {
                if (Arrange(target, order) && heart == target) Query(input.text);
            }
            finally { sorting = false; }
        }

        /// <summary>
        /// Checks that the width equals Rules.Width and that the height is in range and matches the
        /// container. It fails on null items, out-of-range positions or two items in one slot. Sort
        /// keys are then computed once per entry. The name is always computed because it breaks
        /// ties.
        /// </summary>
        private bool Arrange(Container target, SortOrder order)
        {
            int width = inventory.GetWidth(), height = inventory.GetHeight();
            if (width != Rules.Width || height <= 0 || height > Rules.MaxRows || height != target.m_height) return false;
            List<ItemDrop.ItemData> current = inventory.GetAllItems();
            SortEntry[] entries = new SortEntry[current.Count];
            bool[] used = new bool[width * height];
            for (int i = 0; i < entries.Length; i++)
            {
                ItemDrop.ItemData item = current[i];
                if (item == null || item.m_shared == null) return false;
                Vector2i p = item.m_gridPos;
                if (p.x < 0 || p.x >= width || p.y < 0 || p.y >= height) return false;
                int slot = p.y * width + p.x;
                if (used[slot]) return false;
                used[slot] = true;
                entries[i] = new SortEntry { Item = item, Slot = slot, Index = i };
            }
            for (int i = 0; i < entries.Length; i++)
            {
                ItemDrop.ItemData item = entries[i].Item;
                entries[i].Name = DisplayName(item);
                if (order == SortOrder.Weight) entries[i].Weight = item.GetWeight(-1);
                if (order == SortOrder.Category) entries[i].Category = CategoryOf(item.m_shared.m_itemType);
                entries[i].Quantity = item.m_stack;
            }
            // The primary key is descending weight, category enum order, or descending quantity;
            // Name has no primary key. Ties fall to a culture-aware, case-insensitive name
            // comparison, then to the original slot, so equal items keep their relative order.
            System.Array.Sort(entries, (a, b) =>
            {
                int result = 0;
                switch (order)
                {
                    case SortOrder.Weight: result = b.Weight.CompareTo(a.Weight); break;
                    case SortOrder.Category: result = a.Category.CompareTo(b.Category); break;
                    case SortOrder.Quantity: result = b.Quantity.CompareTo(a.Quantity); break;
                }
                if (result == 0) result = System.StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                return result != 0 ? result : a.Slot.CompareTo(b.Slot);
            });
            // After sorting, the checks run again, and every item must still be at its recorded
            // list index, slot and stack. Any difference returns false before any position is
            // written.
            if (!MayCommit(target) || inventory.GetWidth() != width || inventory.GetHeight() != height ||
                target.m_height != height || current.Count != entries.Length) return false;
            foreach (SortEntry entry in entries)
            {
                Vector2i p = entry.Item.m_gridPos;
                if (current[entry.Index] != entry.Item || p.x != entry.Slot % width || p.y != entry.Slot / width ||
                    entry.Item.m_stack != entry.Quantity) return false;
            }
            bool moved = false;
            // The item at sorted index k moves to x = k % width, y = k / width, packing items from
            // slot 0 with no gaps. For example, with width 8, k = 10 goes to (2, 1). The item
            // count was checked against capacity, so the slots fit.
            for (int slot = 0; slot < entries.Length; slot++)
                if (entries[slot].Slot != slot)
                {
                    entries[slot].Item.m_gridPos = new Vector2i(slot % width, slot / width);
                    moved = true;
                }
            // The stamp is written even when nothing moved, so every sort starts the cooldown. The
            // change event fires only when a position changed.
            sortView.GetZDO().Set(SortTimeKey, ZNet.instance.GetTime().Ticks);
            if (moved) inventory.m_onChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// The Group enum order is the category sort order, from Materials first to Other last. Any
        /// item type not listed here falls into Other.
        /// </summary>
        private static Group CategoryOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Material: return Group.Materials;
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Fish: return Group.Consumables;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return Group.Weapons;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder: return Group.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return Group.Ammo;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool: return Group.Tools;
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket: return Group.Accessories;
                case ItemDrop.ItemData.ItemType.Trophy: return Group.Trophies;
                default: return Group.Other;
            }
        }
    }

    /// <summary>
    /// The heart panel runs before the game updates its container grid, and the game's drawing of
    /// a grid that the results list covers is skipped. The grid still takes its inventory.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    internal static class BeforeContainerGrid
    {
        /// <summary>
        /// Passes the grid and the inventory it is about to show, before the game's own update
        /// runs.
        /// </summary>
        private static void Prefix(InventoryGrid __instance, Inventory inventory) => VaultSearch.BeforeGrid(__instance, inventory);
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class HiddenGridDrawing
    {
        /// <summary>
        /// Returning false skips the original drawing, but only for the grid that Hides reports as
        /// covered.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance) => !VaultSearch.Hides(__instance);
    }

    /// <summary>
    /// While a field of the heart panel is edited, and on the frame it lets go, the game's own
    /// inventory keys read nothing during the panel's update. After each update the heart panel
    /// follows the container that is shown.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class PanelUpdate
    {
        /// <summary>
        /// True only between the Prefix and Postfix of InventoryGui.Update, and only when Editing
        /// was true at the start.
        /// </summary>
        internal static bool Typing;

        private static void Prefix() => Typing = VaultSearch.Editing;

        private static void Postfix(InventoryGui __instance, Container ___m_currentContainer)
        {
            // Cleared before Sync so that key reads outside the GUI update, such as LateUpdate's
            // Escape check, behave normally. Harmony injects the private current container through
            // the triple-underscore parameter.
            Typing = false;
            VaultSearch.Sync(__instance, ___m_currentContainer);
        }
    }

    [HarmonyPatch]
    internal static class TypingKeys
    {
        /// <summary>
        /// Patches both ZInput methods with the same prefix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKeyDown));
            yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
        }

        /// <summary>
        /// While Typing is set, the prefix forces a false result and skips the original. Otherwise
        /// the original runs unchanged.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!PanelUpdate.Typing) return true;
            __result = false;
            return false;
        }
    }
}
