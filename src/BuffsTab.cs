/*
 * Adds an extra tab to the game's inventory sub-menu and fills it with the player's buff data,
 * drawn as rows cloned from the vanilla character sheet. Tick drives everything, at most once per
 * rendered frame. It builds a cloned tab button and window the first time the menu is open, then
 * warms up the row templates and polls mouse clicks. It also re-reads the personal or shared data
 * file (or takes text pushed in through OnRemotePayload) and writes the cloned texts back whenever
 * something changes them. Data flows from text through ParseSections into a list of Section
 * objects, and Rebuild turns that list into header, divider and row clones. All state is static
 * and shared, and Rebind tears the clones out of the old menu before a new one is used.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UniversalCooldownUI
{
    // The Buffs tab. The server's reports (general/class/blood/weapon) are
    // reformatted into the same rows as the vanilla character window, so the tab
    // feels native. The tab button is a clone of the game's own buttons and the
    // clicks on it are polled from the mouse.
    internal static class BuffsTab
    {
        /// <summary>
        /// The menu instance everything attaches to. Bind and Rebind set it, and ResetState leaves
        /// it alone, so a rebuild after the clones were lost targets the same menu.
        /// </summary>
        private static InventorySubMenu _menu;
        /// <summary>
        /// The cloned tab window. _content below is its "AttributesTabContent" descendant, the only
        /// place sections are built into.
        /// </summary>
        private static GameObject _root;
        private static Transform _content;
        private static CanvasGroup _windowGroup;
        /// <summary>
        /// The cloned tab button. Its RectTransform is what PollClicks hit-tests against the mouse
        /// position.
        /// </summary>
        private static SimpleStunButton _button;
        private static TMP_Text _buttonLabel;
        private static RectTransform _buttonRect;
        /// <summary>
        /// Captured from the vanilla buttons in TryBuild. ResetState does not clear them, so they
        /// carry over between builds.
        /// </summary>
        private static Sprite _normalSprite;
        private static Sprite _selectedSprite;
        private static Image _highlight;
        /// <summary>
        /// Vanilla objects (not clones) found on the character sheet and instantiated for every
        /// section and row. Null means "not found yet", which makes Rebind and AddRowView search
        /// again.
        /// </summary>
        private static GameObject _headerTemplate;
        private static GameObject _dividerTemplate;
        private static GameObject _rowTemplate;
        /// <summary>
        /// _built means the clones exist, and _active means our content is currently on screen
        /// (native tab selected or overlay shown). _nativeTab means the clones were added to the
        /// game's own tab arrays.
        /// </summary>
        private static bool _built;
        private static bool _active;
        private static bool _nativeTab;
        /// <summary>
        /// Index of our tab in the game's TabButtons and Tabs arrays, and -1 while it is not
        /// registered.
        /// </summary>
        private static int _tabIndex = -1;
        private static int _lastTab = -99;
        /// <summary>
        /// Frame of the last handled click, so one press is acted on at most once per frame.
        /// </summary>
        private static int _lastClickFrame = -1;
        private static readonly Color TextColor = new Color(1f, 1f, 1f, 0.92f);
        /// <summary>
        /// Default colour for values starting with "+", replaced by the one FindGreenValue finds in
        /// the vanilla window.
        /// </summary>
        private static Color _green = new Color(0.42f, 0.85f, 0.33f);
        private static Color _normalColor = Color.white;
        private static Color _selectedColor = Color.white;
        /// <summary>
        /// The game's own tab buttons as they were before our clone was added. Clicking any of them
        /// ends the overlay.
        /// </summary>
        private static readonly List<SimpleStunButton> VanillaButtons = new List<SimpleStunButton>();
        /// <summary>
        /// Every text written by this tab paired with the string it must show. EnforceTexts
        /// rewrites any that differ, and Rebuild clears the list before creating new ones.
        /// </summary>
        private static readonly List<(TMP_Text text, string wanted)> Enforced = new();
        /// <summary>
        /// Content signature of what is currently rendered, compared by RefreshFromServer to skip
        /// identical rebuilds.
        /// </summary>
        private static string _signature = string.Empty;
        /// <summary>
        /// _lastSections is the last non-empty list rendered or received and is shown when a read
        /// comes back empty. _remoteSections holds the last payload that came over chat.
        /// </summary>
        private static List<Section> _lastSections = new List<Section>();
        private static List<Section> _remoteSections = new List<Section>();
        /// <summary>
        /// Starts far in the past so the first "older than 10 seconds" check already counts as
        /// stale and requests data.
        /// </summary>
        private static float _lastDataTime = -999f;
        private const string DataFilePrefix = "universalcooldown_buffs";
        /// <summary>
        /// Frame number of the last Tick that did work, used for the once-per-frame cap.
        /// </summary>
        private static int _tickFrame = -1;
        /// <summary>
        /// Last write time of the data file. MinValue stands for "missing or not read yet", and
        /// resetting it forces a re-read on the next poll.
        /// </summary>
        private static System.DateTime _fileStamp = System.DateTime.MinValue;
        /// <summary>
        /// Number of further Ticks that force a layout pass after the tab opens.
        /// </summary>
        private static int _layoutFrames;
        private static float _nextRefresh;
        private static float _nextEnforce;
        /// <summary>
        /// Platform id of the local user, 0 until TryResolveLocalId finds it. It selects the
        /// personal data file.
        /// </summary>
        private static ulong _localId;
        private static float _nextIdTry;
        private static int _warmStage;       // 0 = not yet, 1 = templates being grabbed, 2 = warm
        /// <summary>
        /// _warmFrame is the frame the temporary tab switch happened. _warmPrevTab is the tab to
        /// return to, and _warmRetryAt is the earliest frame for another attempt.
        /// </summary>
        private static int _warmFrame;
        private static int _warmPrevTab;
        private static int _warmRetryAt;

        /// <summary>
        /// Reads 0 until the local user entity has been found.
        /// </summary>
        internal static ulong LocalSteamId { get { return _localId; } }

        /// <summary>
        /// Only stores a non-null menu. Nothing is built here, because the next Tick that sees the
        /// menu active builds the tab.
        /// </summary>
        internal static void Bind(InventorySubMenu menu)
        {
            if (menu != null) { _menu = menu; }
        }

        // Called when a different menu than the one we were built against shows
        // up: the new one holds none of our clones, so everything is built anew.
        internal static void Rebind(InventorySubMenu menu)
        {
            // Cleanup runs against the old menu, before it is replaced, so that menu's tab arrays
            // lose our clones. A failure is only logged, so the reset below still happens.
            try { CleanupExisting(_menu); }
            catch (System.Exception e) { Plugin.L.LogWarning("[BuffsTab] cleanup: " + e.Message); }
            ResetState();
            _remoteSections.Clear();
            _lastSections.Clear();
            _signature = string.Empty;
            _fileStamp = System.DateTime.MinValue;
            _lastDataTime = -999f;
            // ResetState keeps the warm-up stage, so it is reset here to make the new menu's
            // templates be searched again.
            _warmStage = 0;
            _warmRetryAt = 0;
            _menu = menu;
        }

        internal static void Tick(Unity.Entities.World world)
        {
            try
            {
                if (_menu == null)
                {
                    return;
                }
                // With the setting off, nothing at all runs, including the chat polling below.
                if (!Plugin.BloodTab.Value)
                {
                    return;
                }
                // These two calls come before the per-frame cap, so they run on every Tick call
                // even if Tick is called several times in one frame.
                ChatSync.SetWorld(world);
                ChatSync.AutoPoll();
                if (_localId == 0 && world != null)
                {
                    // Throttled inside to one attempt every 5 seconds, and skipped for good once
                    // an id is known.
                    TryResolveLocalId(world);
                }
                // The tab's work is capped to one Tick per rendered frame.
                int frame = Time.frameCount;
                if (frame == _tickFrame)
                {
                    return;
                }
                _tickFrame = frame;
                // Destroyed Unity objects compare equal to null, so if the game destroyed our
                // clones the flags are reset and the tab is built again the next time the menu is
                // open.
                if (_built && (_root == null || _button == null))
                {
                    ResetState();
                }
                bool menuActive = _menu.gameObject.activeInHierarchy;
                // Building waits for the menu to be visible, because TryBuild reads the live tab
                // buttons and the current tab.
                if (menuActive && !_built)
                {
                    TryBuild();
                }
                if (!_built)
                {
                    return;
                }
                // Order matters here. PollClicks runs before ApplyNativeState so a click that sets
                // CurrentTab is picked up in the same Tick, and the data refresh comes before
                // EnforceTexts so freshly built texts are the ones enforced.
                WarmUpTemplates();
                if (menuActive)
                {
                    PollClicks();
                }
                RefreshFromServer();
                ApplyNativeState();
                EnforceTexts();
                // After opening, the layout is forced again on the next few Ticks, so sizes that
                // depend on sizes computed in an earlier pass get a chance to settle.
                if (_active && _layoutFrames > 0)
                {
                    _layoutFrames--;
                    RebuildLayout();
                }
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] tick: " + e.Message);
            }
        }

        // Native tab: the game draws the tab and switches its contents itself. We
        // only mirror the state - show/hide is the game's - and feed the content
        // when it opens.
        private static void ApplyNativeState()
        {
            int current = -1;
            // If the game's property throws, -1 is used, which never matches _tabIndex and so
            // counts as "not open".
            try { current = _menu.CurrentTab; } catch { }
            _lastTab = current;
            if (!_nativeTab || _tabIndex < 0)
            {
                return;
            }
            // Only the closed-to-open transition does work: it rebuilds from the freshest data and
            // schedules three forced layout passes.
            bool openNow = current == _tabIndex;
            if (openNow && !_active)
            {
                _active = true;
                Rebuild(ReadServerSections());
                _layoutFrames = 3;
                if (Time.time - _lastDataTime > 10f)
                {
                    // A value we do not have yet: ask the server right now instead
                    // of showing the stale fallback until the next periodic poll.
                    ChatSync.Request();
                }
                LogLayout();
                Plugin.L.LogInfo("[BuffsTab] opened by the game (tab=" + _tabIndex + ")");
            }
            else if (!openNow && _active)
            {
                _active = false;
            }
        }

        // Poll the shared data file (and re-parse only when it changed).
        private static void RefreshFromServer()
        {
            // Runs only while the tab is shown, and at most once per second.
            if (!_active || Time.time < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.time + 1f;
            System.DateTime stamp = System.DateTime.MinValue;
            string path = DataFileFor(_localId);
            // A missing file or a failed read leaves the stamp at MinValue. While _fileStamp is
            // also MinValue, no change is detected and the else branch below decides.
            try { if (System.IO.File.Exists(path)) { stamp = System.IO.File.GetLastWriteTimeUtc(path); } } catch { }
            // For example, the server rewrites the file with the same numbers: the stamp differs,
            // so the file is re-parsed, but the signature matches and the built rows are kept.
            if (stamp != _fileStamp)
            {
                _fileStamp = stamp;
                List<Section> sections = ReadServerSections();
                // Rebuild only when the content actually changed - otherwise every
                // poll would throw away the stored template clones for nothing.
                if (Signature(sections) != _signature)
                {
                    Rebuild(sections);
                }
            }
            else if (Enforced.Count == 0)
            {
                // Nothing rendered yet: rebuild from the content we have so the
                // tab is never left empty.
                Rebuild(ReadServerSections());
            }
            // While no chat data has arrived or the last payload is over 10 seconds old, a request
            // goes out on every poll, which means once per second while the tab is open.
            if (_remoteSections.Count == 0 || Time.time - _lastDataTime > 10f)
            {
                ChatSync.Request();
            }
        }

        // Put our texts back whenever something else overwrote them.
        private static void EnforceTexts()
        {
            // Runs every quarter second while the tab is shown. Entries whose text object was
            // destroyed compare equal to null and are skipped.
            if (!_active || Enforced.Count == 0 || Time.time < _nextEnforce)
            {
                return;
            }
            _nextEnforce = Time.time + 0.25f;
            for (int i = 0; i < Enforced.Count; i++)
            {
                var item = Enforced[i];
                if (item.text == null)
                {
                    continue; // destroyed by a rebuild
                }
                if (item.text.text != item.wanted)
                {
                    item.text.text = item.wanted;
                }
            }
        }

        /// <summary>
        /// Drops references and flags only and destroys nothing, so callers that need the objects
        /// gone call CleanupExisting first. Data, warm-up stage, sprites and colours are kept.
        /// </summary>
        private static void ResetState()
        {
            _built = false;
            _active = false;
            _nativeTab = false;
            _tabIndex = -1;
            _root = null;
            _content = null;
            _button = null;
            _buttonLabel = null;
            _buttonRect = null;
            _highlight = null;
            _windowGroup = null;
            _headerTemplate = null;
            _dividerTemplate = null;
            _rowTemplate = null;
            VanillaButtons.Clear();
            Enforced.Clear();
        }

        private static void TryBuild()
        {
            // Removes any clones left by an earlier build attempt, found by their names, so
            // repeated attempts do not stack buttons in the strip.
            try { CleanupExisting(_menu); } catch { }
            var buttons = _menu.TabButtons;
            var tabs = _menu.Tabs;
            // With empty arrays nothing is built and _built stays false, so the next Tick with the
            // menu open tries again.
            if (buttons == null || buttons.Length == 0 || tabs == null || tabs.Length == 0)
            {
                return;
            }
            int last = buttons.Length - 1;
            // The last vanilla button is cloned so the new one inherits the strip's look, and its
            // window is cloned for the same reason.
            SimpleStunButton source = buttons[last];
            Transform strip = source.transform.parent;
            // Colors and sprites are captured GENERICALLY: the game highlights the
            // selected tab and leaves the rest normal - whatever tab is current at
            // this moment is the one that shows the "selected" look.
            int currentTab = 0;
            // The clamp keeps the index valid: with 5 buttons, a CurrentTab of 7 reads button 4
            // and -1 reads button 0.
            try { currentTab = Mathf.Clamp(_menu.CurrentTab, 0, last); } catch { }
            Image selectedImage = buttons[currentTab].GetComponent<Image>();
            if (selectedImage != null)
            {
                _selectedSprite = selectedImage.sprite;
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                Image img = buttons[i] == null ? null : buttons[i].GetComponent<Image>();
                // The normal sprite is the first button sprite that differs from the selected one.
                // If every button shares one sprite, the value from an earlier build stays.
                if (img != null && img.sprite != null && _selectedSprite != null && img.sprite != _selectedSprite)
                {
                    _normalSprite = img.sprite;
                    break;
                }
            }
            // If only one look could be captured, it is used for both.
            if (_selectedSprite == null) { _selectedSprite = _normalSprite; }
            if (_normalSprite == null) { _normalSprite = _selectedSprite; }
            // The selected colour is taken from the last button's label. The normal colour comes
            // from button 0 and falls back to the selected colour when the two match.
            TMP_Text selectedLabel = source.GetComponentInChildren<TMP_Text>(true);
            if (selectedLabel != null)
            {
                _selectedColor = selectedLabel.color;
            }
            TMP_Text otherLabel = buttons[0].GetComponentInChildren<TMP_Text>(true);
            _normalColor = otherLabel != null && otherLabel.color != _selectedColor ? otherLabel.color : _selectedColor;
            Color? g = FindGreenValue(tabs[last]);
            if (g.HasValue)
            {
                _green = g.Value;
            }

            // Parented to the same strip as the originals, so the strip's layout group places it
            // with them.
            GameObject buttonGo = Object.Instantiate(source.gameObject, strip);
            buttonGo.name = "BloodTabButton";
            buttonGo.SetActive(true);
            _button = buttonGo.GetComponent<SimpleStunButton>();
            _buttonRect = buttonGo.GetComponent<RectTransform>();
            _buttonLabel = buttonGo.GetComponentInChildren<TMP_Text>(true);
            if (_buttonLabel != null)
            {
                // The title auto-sizes between 9 and 20 points on one line, so the longer or
                // shorter localized title fits the narrowed cell.
                _buttonLabel.text = Localization.TabTitle;
                _buttonLabel.enableWordWrapping = false;
                _buttonLabel.enableAutoSizing = true;
                _buttonLabel.fontSizeMin = 9f;
                _buttonLabel.fontSizeMax = 20f;
                _buttonLabel.overflowMode = TMPro.TextOverflowModes.Overflow;
                _buttonLabel.color = _normalColor;
            }
            // Moved to the end of the strip so it sits after every vanilla tab.
            buttonGo.transform.SetAsLastSibling();
            // A plain color panel marks the selected tab.
            _highlight = CreateHighlight(buttonGo.transform);

            // The clone's own click handling is not used, because clicks on it are detected by
            // PollClicks.
            try { _button.onClick.RemoveAllListeners(); } catch { }
            // Keep only the ORIGINAL buttons in the fallback list - adopting our
            // own selected button would make the clean-up leave it selected. Cleared first, as a
            // build that stopped early already filled it.
            VanillaButtons.Clear();
            for (int i = 0; i < buttons.Length; i++) { VanillaButtons.Add(buttons[i]); }

            // Runs after the clone exists, so the clone gets the same width as the vanilla
            // buttons.
            ShrinkTabStrip(strip, buttons);

            // The clone of the current window provides background and rect; we
            // clear its children and own the layout below.
            GameObject sourceWindow = tabs[last].gameObject;
            // The window clone sits next to the original windows and stays hidden. The game, or
            // ActivateOverlay, shows it.
            _root = Object.Instantiate(sourceWindow, sourceWindow.transform.parent);
            _root.name = "BloodTab";
            _root.SetActive(false);
            _windowGroup = sourceWindow.transform.parent == null ? null : sourceWindow.transform.parent.GetComponent<CanvasGroup>();

            AddBackground(_root.transform);
            // Rows are built only under this named descendant, so without it the clone is useless
            // and is destroyed right away.
            _content = FindDeep(_root.transform, "AttributesTabContent");
            // _built stays false, so the next Tick with the menu open builds again.
            // CleanupExisting at its start removes the button clone left in the strip; the
            // window clone is not in Tabs, so it goes here.
            if (_content == null)
            {
                Plugin.L.LogWarning("[BuffsTab] AttributesTabContent not found - the tab clone was not built");
                Object.Destroy(_root);
                _root = null;
                return;
            }
            // Removes the cloned vanilla rows before our sections go in.
            ClearContent();
            RegisterAsNativeTab(buttons, tabs);
            _built = true;
            Plugin.L.LogInfo("[BuffsTab] tab built (buttons=" + buttons.Length + ", native=" + _nativeTab + ")");
            // Content is built straight away, so it is already in place the first time the tab
            // opens.
            Rebuild(ReadServerSections());
        }

        // The tab strip and the tab-content list are the game's. CurrentTab is
        // what those lists are indexed with, so our tab becomes a real member of
        // both - the game lights up its own button and hides its window when ours
        // is selected, and only our window is ours to draw.
        private static void RegisterAsNativeTab(Il2CppReferenceArray<SimpleStunButton> buttons, Il2CppReferenceArray<RectTransform> tabs)
        {
            try
            {
                // Our tab takes the index right after the vanilla ones. For example, with 4
                // buttons it becomes index 4 and both arrays grow to 5 entries.
                int count = buttons.Length;
                _tabIndex = count;
                var newButtons = new Il2CppReferenceArray<SimpleStunButton>(count + 1);
                for (int i = 0; i < count; i++) { newButtons[i] = buttons[i]; }
                newButtons[count] = _button;
                var newTabs = new Il2CppReferenceArray<RectTransform>(count + 1);
                for (int i = 0; i < tabs.Length; i++) { newTabs[i] = tabs[i]; }
                newTabs[count] = _root.GetComponent<RectTransform>();
                // New arrays replace the game's fields. CleanupExisting later assigns filtered
                // copies without our objects.
                _menu.TabButtons = newButtons;
                _menu.Tabs = newTabs;
                _nativeTab = true;
                Plugin.L.LogInfo("[BuffsTab] tab registered with the game as index " + _tabIndex + " (total " + (count + 1) + ")");
            }
            catch (System.Exception e)
            {
                _nativeTab = false;
                _tabIndex = -1;
                _built = false; // try again next time - the overlay stays the visible fallback
                Plugin.L.LogWarning("[BuffsTab] native registration failed, falling back to overlay: " + e.Message);
            }
        }

        // The tabs fill the title-bar strip; one more makes each too narrow for
        // its own label. All tabs share the strip equally and the labels may
        // shrink in their cells.
        private static void ShrinkTabStrip(Transform strip, Il2CppReferenceArray<SimpleStunButton> tabButtons)
        {
            if (strip == null || tabButtons == null)
            {
                return;
            }
            // Counts the vanilla buttons plus our clone. For example, a 600 px strip with 10 px
            // spacing and 5 vanilla buttons gives (600 - 10 × 5) / 6 ≈ 91.7 px per tab, while a
            // 480 px strip gives 71.7 px, which is raised to the 84 px floor.
            int children = tabButtons.Length + 1;
            RectTransform stripRect = strip.GetComponent<RectTransform>();
            HorizontalLayoutGroup group = strip.GetComponent<HorizontalLayoutGroup>();
            float spacing = group != null ? group.spacing : 0f;
            // Without a RectTransform on the strip, each tab falls back to 110 px.
            float width = stripRect != null ? (stripRect.rect.width - spacing * (children - 1)) / children : 110f;
            if (width < 84f)
            {
                width = 84f;
            }
            List<Transform> tabs = new List<Transform>();
            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] != null)
                {
                    tabs.Add(tabButtons[i].transform);
                }
            }
            if (_button != null)
            {
                tabs.Add(_button.transform);
            }
            foreach (Transform tab in tabs)
            {
                if (tab == null)
                {
                    continue;
                }
                // An existing LayoutElement is reused and one is added only when missing. A
                // flexible width of 0 stops the layout group from stretching tabs past the shared
                // width.
                LayoutElement le = tab.GetComponent<LayoutElement>();
                if (le == null)
                {
                    le = tab.gameObject.AddComponent<LayoutElement>();
                }
                le.preferredWidth = width;
                le.flexibleWidth = 0f;
                TMP_Text label = tab.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 9f;
                    label.fontSizeMax = 20f;
                    label.enableWordWrapping = false;
                    label.overflowMode = TMPro.TextOverflowModes.Overflow;
                }
            }
        }

        // A plain dark-red panel behind the tab label, hidden until selected.
        private static Image CreateHighlight(Transform parent)
        {
            try
            {
                // Inserted as the first child so it draws behind the label. It is inset 3 px left
                // and right, 4 px at the bottom and 3 px at the top.
                GameObject go = new GameObject("BloodTabHighlight");
                go.transform.SetParent(parent, false);
                go.transform.SetAsFirstSibling();
                RectTransform rt = go.AddComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = new Vector2(3f, 4f);
                rt.offsetMax = new Vector2(-3f, -3f);
                Image img = go.AddComponent<Image>();
                img.sprite = null;
                img.type = Image.Type.Simple;
                img.color = new Color(0.62f, 0.10f, 0.12f, 1f);
                // It takes no UI pointer events, so it cannot block clicks meant for the button.
                // ActivateOverlay shows it and DeactivateOverlay hides it.
                img.raycastTarget = false;
                go.SetActive(false);
                return img;
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] highlight: " + e.Message);
                return null;
            }
        }

        // A dark panel behind the cloned window.
        private static void AddBackground(Transform parent)
        {
            try
            {
                // Stretched over the whole window with zero offsets and placed first so the cloned
                // content draws on top of it. A failure only skips the background.
                GameObject bg = new GameObject("BloodTabBackground");
                bg.transform.SetParent(parent, false);
                bg.transform.SetAsFirstSibling();
                RectTransform rt = bg.AddComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                Image img = bg.AddComponent<Image>();
                img.sprite = null;
                img.type = Image.Type.Simple;
                img.color = new Color(0.043f, 0.043f, 0.055f, 1f);
                img.raycastTarget = false;
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] background: " + e.Message);
            }
        }

        private static void PollClicks()
        {
            try
            {
                Mouse mouse = Mouse.current;
                // Only the press edge counts, so holding the button does not repeat the action.
                if (mouse == null || !mouse.leftButton.wasPressedThisFrame)
                {
                    return;
                }
                int frame = Time.frameCount;
                if (frame == _lastClickFrame)
                {
                    return;
                }
                Vector2 pos = mouse.position.ReadValue();
                Camera cam = null;
                // Screen-space overlay canvases are hit-tested with a null camera. Other render
                // modes use the canvas's world camera.
                Canvas canvas = _button != null ? _button.GetComponentInParent<Canvas>() : null;
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    cam = canvas.worldCamera;
                }
                // Our button is tested before the vanilla ones and returns early, so a click is
                // handled by at most one button.
                if (_buttonRect != null && RectTransformUtility.RectangleContainsScreenPoint(_buttonRect, pos, cam))
                {
                    _lastClickFrame = frame;
                    if (_nativeTab)
                    {
                        // Selecting the tab makes the GAME do the switching: the header
                        // buttons and tab-content list are ours now, so it highlights
                        // our button and hides its own vanilla window itself.
                        try { _menu.CurrentTab = _tabIndex; } catch (System.Exception e)
                        {
                            Plugin.L.LogWarning("[BuffsTab] native switch failed: " + e.Message);
                            // If setting the game's tab fails, later clicks on our button fall
                            // through to the overlay path below.
                            _nativeTab = false;
                        }
                        return;
                    }
                    // In overlay mode a click on our already active tab changes nothing.
                    if (!_active) { ActivateOverlay(); }
                    return;
                }
                // Picking a vanilla tab hands the stage back to the game.
                for (int i = 0; i < VanillaButtons.Count; i++)
                {
                    SimpleStunButton b = VanillaButtons[i];
                    if (b == null)
                    {
                        continue;
                    }
                    RectTransform rt = b.GetComponent<RectTransform>();
                    if (rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, pos, cam))
                    {
                        _lastClickFrame = frame;
                        // In native mode the game handles vanilla tab switches itself, and
                        // ApplyNativeState notices our tab closing. Only the overlay needs closing
                        // by hand.
                        if (!_nativeTab && _active)
                        {
                            DeactivateOverlay();
                        }
                        return;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] clicks: " + e.Message);
            }
        }

        private static void ActivateOverlay()
        {
            try
            {
                // Does nothing before a successful build.
                if (!_built || _root == null)
                {
                    return;
                }
                Rebuild(ReadServerSections());
                _root.SetActive(true);
                // Moved last among its siblings so it draws over the vanilla tab windows.
                _root.transform.SetAsLastSibling();
                _active = true;
                _layoutFrames = 3;
                if (_highlight != null)
                {
                    _highlight.gameObject.SetActive(true);
                }
                if (_buttonLabel != null)
                {
                    _buttonLabel.color = Color.white;
                }
                LogLayout();
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] activate: " + e.Message);
            }
        }

        private static void DeactivateOverlay()
        {
            try
            {
                if (_root != null)
                {
                    _root.SetActive(false);
                }
                _active = false;
                if (_highlight != null)
                {
                    _highlight.gameObject.SetActive(false);
                }
                if (_buttonLabel != null)
                {
                    // Restores the label colour captured from the vanilla buttons at build time.
                    _buttonLabel.color = _normalColor;
                }
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] deactivate: " + e.Message);
            }
        }

        // The row template only exists once the game has shown its attribute
        // rows. While none is found, the menu is switched to tab 3 for a few
        // frames, the templates are grabbed and the previous tab is restored;
        // without a row template it tries again 90 frames later.
        private static void WarmUpTemplates()
        {
            try
            {
                // It never runs while our tab is shown, because switching tabs would close it.
                if (_warmStage == 2 || _active)
                {
                    return;
                }
                if (_warmStage == 0)
                {
                    // A row already exists, so no tab switch is needed.
                    if (FindRowTemplate() != null) { _warmStage = 2; return; }
                    if (Time.frameCount < _warmRetryAt) { return; }
                    _warmPrevTab = 0;
                    try { _warmPrevTab = _menu.CurrentTab; } catch { }
                    // If the game refuses the switch, warm-up is abandoned for good (stage 2)
                    // until Rebind resets it.
                    try { _menu.CurrentTab = 3; } catch { _warmStage = 2; return; }
                    _warmFrame = Time.frameCount;
                    _warmStage = 1;
                    return;
                }
                // For example, a switch at frame 1000 is undone at frame 1005. If no row turned
                // up, stage 0 waits until frame 1095 before switching again.
                if (_warmStage == 1 && Time.frameCount > _warmFrame + 4)
                {
                    try { _menu.CurrentTab = _warmPrevTab; } catch { }
                    _warmStage = 2;
                    // The templates are read while the rows the switch made visible still exist.
                    // The returned objects are the game's own rows, which are later instantiated
                    // and never modified.
                    _rowTemplate = FindRowTemplate();
                    _headerTemplate = FindTemplate("AttributesHeader");
                    _dividerTemplate = FindTemplate("HDiv");
                    Plugin.L.LogInfo("[BuffsTab] templates warmed up: row=" + (_rowTemplate == null ? "null" : _rowTemplate.name));
                    if (_rowTemplate == null)
                    {
                        // Not available yet: back off and try again later.
                        _warmStage = 0;
                        _warmRetryAt = Time.frameCount + 90;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception stops warm-up permanently until Rebind resets the stage.
                _warmStage = 2;
                Plugin.L.LogWarning("[BuffsTab] warmup: " + e.Message);
            }
        }

        // Finds an attribute row of the character sheet to clone for our rows.
        private static GameObject FindRowTemplate()
        {
            Il2CppSystem.Collections.Generic.List<CharacterAttributeSection> sections = _menu.AttributeSections;
            if (sections == null)
            {
                return null;
            }
            // Each pass walks every section in order and returns the first match, so a weaker pass
            // is reached only when no row meets a stricter rule.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int s = 0; s < sections.Count; s++)
                {
                    CharacterAttributeSection section = sections[s];
                    if (section == null)
                    {
                        continue;
                    }
                    Transform container = FindDeep(section.transform, "AttributesContainer");
                    if (container == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < container.childCount; c++)
                    {
                        Transform child = container.GetChild(c);
                        // Only rows active in their own right are considered.
                        if (!child.gameObject.activeSelf)
                        {
                            continue;
                        }
                        // Unity names instantiated objects with a "(Clone)" suffix, so this
                        // separates rows created at runtime from those in the prefab.
                        bool instantiated = child.name.EndsWith("(Clone)");
                        // Pass 0: an instantiated row with REAL values. Pass 1: any
                        // instantiated row. Pass 2: any row.
                        if (pass == 0 && (!instantiated || !HasFilledText(child)))
                        {
                            continue;
                        }
                        if (pass == 1 && !instantiated)
                        {
                            continue;
                        }
                        return child.gameObject;
                    }
                }
            }
            return null;
        }

        private static bool HasFilledText(Transform row)
        {
            // Inactive texts count too. For example, texts "", "{0}" and "12" make the row count
            // as filled because of "12".
            TMP_Text[] texts = row.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] == null)
                {
                    continue;
                }
                string t = texts[i].text;
                if (string.IsNullOrEmpty(t) || t.StartsWith("{") || t == "Weapon Level")
                {
                    continue; // placeholder text, not a value
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the character sheet's attribute sections first and then every window in Tabs,
        /// depth first. The first object whose name matches exactly wins.
        /// </summary>
        private static GameObject FindTemplate(string name)
        {
            Il2CppSystem.Collections.Generic.List<CharacterAttributeSection> sections = _menu.AttributeSections;
            if (sections != null)
            {
                for (int s = 0; s < sections.Count; s++)
                {
                    if (sections[s] == null)
                    {
                        continue;
                    }
                    Transform t = FindDeep(sections[s].transform, name);
                    if (t != null)
                    {
                        return t.gameObject;
                    }
                }
            }
            Il2CppReferenceArray<RectTransform> tabs = _menu.Tabs;
            if (tabs == null)
            {
                return null;
            }
            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i] == null)
                {
                    continue;
                }
                Transform t = FindDeep(tabs[i], name);
                if (t != null)
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// With an id of 123 and a file named universalcooldown_buffs_123.txt in the sync
        /// directory, that file is used. Without that file, or while the id is 0, the shared
        /// universalcooldown_buffs.txt is used.
        /// </summary>
        private static string DataFileFor(ulong id)
        {
            string dir = Plugin.SyncDirectory();
            if (id != 0)
            {
                string personal = System.IO.Path.Combine(dir, DataFilePrefix + "_" + id + ".txt");
                if (System.IO.File.Exists(personal))
                {
                    return personal;
                }
            }
            return System.IO.Path.Combine(dir, DataFilePrefix + ".txt");
        }

        private static void TryResolveLocalId(Unity.Entities.World world)
        {
            // Tried at most every 5 seconds.
            if (Time.time < _nextIdTry) { return; }
            _nextIdTry = Time.time + 5f;
            try
            {
                var em = world.EntityManager;
                // Queries entities that have the LocalUser component and takes the first one that
                // also has a User with a non-zero PlatformId.
                var query = em.CreateEntityQuery(Unity.Entities.ComponentType.ReadOnly<ProjectM.Network.LocalUser>());
                var entities = query.ToEntityArray(Unity.Collections.Allocator.Temp);
                try
                {
                    for (int i = 0; i < entities.Length; i++)
                    {
                        var e = entities[i];
                        if (!em.HasComponent<ProjectM.Network.User>(e)) { continue; }
                        var u = em.GetComponentData<ProjectM.Network.User>(e);
                        if (u.PlatformId != 0)
                        {
                            _localId = u.PlatformId;
                            // The id changes which file DataFileFor picks, so the next refresh
                            // must not treat the old stamp as current.
                            _fileStamp = System.DateTime.MinValue; // re-read the right file now
                            Plugin.L.LogInfo("[BuffsTab] local steam id resolved");
                            return;
                        }
                    }
                }
                finally
                {
                    // The temp entity array and the query are disposed even when reading a
                    // component throws.
                    entities.Dispose();
                    query.Dispose();
                }
            }
            catch (System.Exception e) { Plugin.L.LogWarning("[BuffsTab] local id: " + e.Message); }
        }

        /// <summary>
        /// Finds our clones purely by the names TryBuild gives them, so leftovers from any earlier
        /// build on this menu are removed too.
        /// </summary>
        private static void CleanupExisting(InventorySubMenu menu)
        {
            if (menu == null) { return; }
            var tabButtons = menu.TabButtons;
            var tabs = menu.Tabs;
            if (tabs != null)
            {
                for (int i = 0; i < tabs.Length; i++)
                {
                    RectTransform t = tabs[i];
                    if (t == null || t.gameObject == null) { continue; }
                    if (t.gameObject.name != "BloodTab") { continue; }
                    // Hidden at once, because Object.Destroy only takes effect at the end of the
                    // frame.
                    t.gameObject.SetActive(false);
                    Object.Destroy(t.gameObject);
                }
            }
            Transform strip = null;
            if (tabButtons != null)
            {
                for (int i = 0; i < tabButtons.Length; i++)
                {
                    // The strip is taken to be the parent of the first non-null button.
                    if (tabButtons[i] != null) { strip = tabButtons[i].transform.parent; break; }
                }
            }
            if (strip != null)
            {
                // The strip is walked backwards over its children.
                for (int i = strip.childCount - 1; i >= 0; i--)
                {
                    Transform c = strip.GetChild(i);
                    if (c == null) { continue; }
                    if (c.name != "BloodTabButton") { continue; }
                    c.gameObject.SetActive(false);
                    Object.Destroy(c.gameObject);
                }
            }
            // A native tab may have registered our objects with the game's tab
            // lists - those very objects were just destroyed above, so the lists
            // have to stop referencing them or the game will use them again.
            menu.TabButtons = WithoutOurButtons(tabButtons);
            menu.Tabs = WithoutOurTabs(tabs);
        }

        /// <summary>
        /// Builds a new array in two passes, first counting and then copying, that drops our button
        /// and any null entries. For example, [A, B, null, BloodTabButton] becomes [A, B].
        /// </summary>
        private static Il2CppReferenceArray<SimpleStunButton> WithoutOurButtons(Il2CppReferenceArray<SimpleStunButton> buttons)
        {
            if (buttons == null) { return null; }
            int n = 0;
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].gameObject.name != "BloodTabButton") { n++; }
            }
            var result = new Il2CppReferenceArray<SimpleStunButton>(n);
            int j = 0;
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] == null) { continue; }
                if (buttons[i].gameObject.name == "BloodTabButton") { continue; }
                result[j++] = buttons[i];
            }
            return result;
        }

        /// <summary>
        /// Same two-pass filter for the tab windows, dropping the "BloodTab" clone and any null
        /// entries.
        /// </summary>
        private static Il2CppReferenceArray<RectTransform> WithoutOurTabs(Il2CppReferenceArray<RectTransform> tabs)
        {
            if (tabs == null) { return null; }
            int n = 0;
            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i] != null && tabs[i].gameObject.name != "BloodTab") { n++; }
            }
            var result = new Il2CppReferenceArray<RectTransform>(n);
            int j = 0;
            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i] == null) { continue; }
                if (tabs[i].gameObject.name == "BloodTab") { continue; }
                result[j++] = tabs[i];
            }
            return result;
        }

        internal static void OnRemotePayload(string payload)
        {
            try
            {
                List<Section> parsed = ParseSections(payload);
                // A payload with no sections is ignored, so the data received earlier stays in
                // place.
                if (parsed.Count == 0)
                {
                    return;
                }
                _remoteSections = parsed;
                _lastSections = parsed;
                _lastDataTime = Time.time;
                // When the tab is hidden, the data is only stored, and it is shown the next time
                // Rebuild reads it.
                if (_active)
                {
                    Rebuild(parsed);
                }
                Plugin.L.LogInfo("[BuffsTab] data received over chat (" + parsed.Count + " sections)");
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] remote data: " + e.Message);
            }
        }

        /// <summary>
        /// The data file wins whenever it yields at least one section. Otherwise the chat data is
        /// returned, which is the stored list itself rather than a copy.
        /// </summary>
        private static List<Section> ReadServerSections()
        {
            List<Section> sections = new List<Section>();
            try
            {
                string path = DataFileFor(_localId);
                if (System.IO.File.Exists(path))
                {
                    sections = ParseSections(System.IO.File.ReadAllText(path, Encoding.UTF8));
                }
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] read: " + e.Message);
            }
            if (sections.Count > 0)
            {
                return sections;
            }
            return _remoteSections;
        }

        // The data is CONTENT: kind plus numbers, the client renders with its own
        // current strings and format. Legacy translated titles are kept as a
        // fallback.
        private static List<Section> ParseSections(string text)
        {
            List<Section> sections = new List<Section>();
            try
            {
                Section current = null;
                // Null input parses as empty. Splitting on '\n' followed by TrimEnd also handles
                // "\r\n" line endings.
                foreach (string rawLine in (text ?? string.Empty).Split('\n'))
                {
                    string line = rawLine.TrimEnd();
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    string[] parts = line.Split('|');
                    // "V" lines are skipped whatever they hold.
                    if (parts[0] == "V")
                    {
                        continue;
                    }
                    // "S|kind|id" starts a section. For example, "S|blood|x" gets kind blood and a
                    // title from Localization.SectionTitle("blood", "x").
                    if (parts[0] == "S")
                    {
                        current = new Section();
                        string kind = parts.Length >= 2 ? parts[1] : string.Empty;
                        string id = parts.Length >= 3 ? parts[2] : string.Empty;
                        if (kind == "meta")
                        {
                            // After a meta header, rows are dropped until the next "S" line.
                            current = null; // meta is not shown as a section
                            continue;
                        }
                        if (IsKnownKind(kind))
                        {
                            current.Kind = kind;
                            current.Title = Localization.SectionTitle(kind, id);
                        }
                        else if (parts.Length == 2)
                        {
                            current.Title = parts[1]; // legacy server build
                        }
                        sections.Add(current);
                        continue;
                    }
                    if (parts[0] == "R" && parts.Length >= 2)
                    {
                        // Rate lines are applied wherever they appear, even before the first
                        // section or after a meta header.
                        if (parts[1] == "rates")
                        {
                            ApplyRates(parts);
                            continue;
                        }
                        // Rows before any section header are dropped.
                        if (current == null)
                        {
                            continue;
                        }
                        AddRow(current, parts);
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] parse: " + e.Message);
            }
            // An empty section would render as an empty panel - every section
            // owes at least one hint row.
            for (int s = 0; s < sections.Count; s++)
            {
                if (sections[s].Rows.Count <= 0)
                {
                    // The hint's value "—" is not empty, so AddSection draws it as a grid row
                    // rather than plain text.
                    sections[s].Rows.Add(new KeyValuePair<string, string>(Localization.EmptyHint(sections[s].Kind), "—"));
                }
            }
            return sections;
        }

        private static bool IsKnownKind(string kind)
        {
            return kind == "general" || kind == "class" || kind == "blood" || kind == "weapon";
        }

        // R|rates|Spell|Weapon|Ultimate - the server's scaling values (client
        // display only).
        private static void ApplyRates(string[] parts)
        {
            // For example, "R|rates|1.5|2|0.8" sets the spell, weapon and ultimate values to 1.5,
            // 2 and 0.8. Invariant culture means a dot is the decimal separator whatever the
            // system locale, and a field that fails to parse leaves its old value.
            if (parts.Length < 5)
            {
                return;
            }
            float v;
            if (float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) { Plugin.ServerSpell = v; }
            if (float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) { Plugin.ServerWeapon = v; }
            if (float.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) { Plugin.ServerUltimate = v; }
        }

        private static void AddRow(Section section, string[] parts)
        {
            if (parts.Length < 2)
            {
                return;
            }
            // Rows with a recognised tag but an unparsable number are dropped. Recognised tags
            // with the wrong field count fall through to the plain form at the end, so
            // "R|shroud|x" becomes a row named "shroud" with value "x".
            string tag = parts[1];
            if (tag == "shroud" && parts.Length == 2)
            {
                section.Rows.Add(new KeyValuePair<string, string>(Localization.Shroud, Localization.ShroudOn));
                return;
            }
            if (tag == "prestige" && parts.Length >= 4)
            {
                int level;
                // The level is parsed with the current culture's integer rules.
                if (int.TryParse(parts[3], out level))
                {
                    section.Rows.Add(new KeyValuePair<string, string>(Localization.PrestigeName(parts[2]), Localization.PrestigeLevel(level)));
                }
                return;
            }
            if (tag == "synergy" && parts.Length >= 4)
            {
                float factor;
                if (float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out factor))
                {
                    section.Rows.Add(new KeyValuePair<string, string>(Localization.Stat(parts[2]), Localization.FormatMultiplier(factor)));
                }
                return;
            }
            if (tag == "stat" && parts.Length >= 4)
            {
                float value;
                if (float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    // The stat key is passed to both the name and the formatter, so the formatting
                    // can depend on the stat.
                    section.Rows.Add(new KeyValuePair<string, string>(Localization.Stat(parts[2]), Localization.FormatStat(parts[2], value)));
                }
                return;
            }
            // Legacy translated row.
            if (parts.Length >= 3)
            {
                section.Rows.Add(new KeyValuePair<string, string>(parts[1], parts[2]));
            }
        }

        /// <summary>
        /// Covers titles and row text only, not Kind. Two lists with the same titles and rows give
        /// the same string.
        /// </summary>
        private static string Signature(List<Section> sections)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var section in sections)
            {
                sb.Append(section.Title).Append('|');
                foreach (var row in section.Rows)
                {
                    sb.Append(row.Key).Append('=').Append(row.Value).Append(';');
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        private static void ClearContent()
        {
            if (_content == null)
            {
                return;
            }
            // Deactivate before destroy: a destroyed child stays in the hierarchy
            // until the end of the frame.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                var child = _content.GetChild(i).gameObject;
                child.SetActive(false);
                Object.Destroy(child);
            }
        }

        /// <summary>
        /// Rebuilds everything from scratch. It clears the content and the enforcement list first,
        /// so EnforceTexts never holds texts from the old rows.
        /// </summary>
        private static void Rebuild(List<Section> sections)
        {
            if (_content == null)
            {
                return;
            }
            ClearContent();
            Enforced.Clear();
            // Templates already found are reused, and only the missing ones are searched again.
            _rowTemplate = _rowTemplate != null ? _rowTemplate : FindRowTemplate();
            _headerTemplate = _headerTemplate != null ? _headerTemplate : FindTemplate("AttributesHeader");
            _dividerTemplate = _dividerTemplate != null ? _dividerTemplate : FindTemplate("HDiv");
            // An empty result shows the last non-empty data instead. Only non-empty lists are
            // remembered.
            if (sections.Count == 0 && _lastSections.Count > 0)
            {
                sections = _lastSections;
            }
            else if (sections.Count > 0)
            {
                _lastSections = sections;
            }
            if (sections.Count == 0)
            {
                // With no data at all, a single untitled section whose only row is the loading
                // text with an empty value is shown, which AddSection renders as plain text.
                sections = new List<Section> { new Section { Kind = "", Title = "", Rows = { new KeyValuePair<string, string>(Localization.Loading, "") } } };
            }
            foreach (var section in sections)
            {
                AddSection(section);
            }
            // Stored after rendering so RefreshFromServer compares new data against what is
            // actually on screen.
            _signature = Signature(sections);
            RebuildLayout();
        }

        // A section renders as title header + divider + a grid of rows; a
        // section whose only row has no value renders as plain text, no grid.
        private static void AddSection(Section section)
        {
            // For example, the loading placeholder (one row, empty value) takes the plain-text
            // path, while a hint row valued "—" goes into the grid.
            bool singleton = section.Rows.Count == 1 && string.IsNullOrEmpty(section.Rows[0].Value);
            Transform container;
            GameObject panel = BuildSection(section.Title, out container, singleton);
            // BuildSection never returns null as shown, so this check is only a guard.
            if (panel == null)
            {
                return;
            }
            if (singleton)
            {
                AddPlainText(panel.transform, section.Rows[0].Key);
                return;
            }
            foreach (var row in section.Rows)
            {
                AddRowView(container, row.Key, row.Value);
            }
        }

        private static void AddPlainText(Transform parent, string text)
        {
            try
            {
                // A fresh 18 pt wrapping text rather than a clone, so it does not depend on the
                // row template being available. It is registered for enforcement like the cloned
                // texts.
                GameObject go = new GameObject("BuffsPlainText");
                go.transform.SetParent(parent, false);
                go.AddComponent<RectTransform>();
                TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
                tmp.text = text;
                tmp.fontSize = 18f;
                tmp.color = TextColor;
                tmp.alignment = TextAlignmentOptions.Left;
                tmp.enableWordWrapping = true;
                tmp.overflowMode = TextOverflowModes.Overflow;
                Enforced.Add((tmp, text));
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] plain text: " + e.Message);
            }
        }

        // Title header (cloned from the vanilla AttributesHeader) + divider +
        // a two-column grid panel. withoutGrid: no grid, the caller adds a
        // single text instead.
        private static GameObject BuildSection(string title, out Transform container, bool withoutGrid = false)
        {
            // container stays null when withoutGrid is set, so callers must not add rows to it in
            // that case.
            container = null;
            GameObject group = new GameObject("BuffsSection");
            group.transform.SetParent(_content, false);
            // Anchored to the top edge and stretched across the content width, with the pivot at
            // the top so it grows downward.
            RectTransform grt = group.AddComponent<RectTransform>();
            grt.anchorMin = new Vector2(0f, 1f);
            grt.anchorMax = new Vector2(1f, 1f);
            grt.pivot = new Vector2(0.5f, 1f);
            VerticalLayoutGroup layout = group.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset { left = 12, right = 12, top = 10, bottom = 10 };
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // An empty title means no header, as for the loading placeholder. The divider below is
            // still added whenever its template exists.
            if (_headerTemplate != null && !string.IsNullOrEmpty(title))
            {
                GameObject h = Object.Instantiate(_headerTemplate, group.transform);
                h.SetActive(true);
                h.name = "BuffsHeader";
                StripInteractive(h);
                // The text is looked for on the header itself first, then in its children
                // including inactive ones.
                TMP_Text t = h.GetComponent<TMP_Text>();
                if (t == null)
                {
                    t = h.GetComponentInChildren<TMP_Text>(true);
                }
                if (t != null)
                {
                    t.text = title;
                    t.enableWordWrapping = false;
                    Enforced.Add((t, title));
                }
            }
            if (_dividerTemplate != null)
            {
                GameObject d = Object.Instantiate(_dividerTemplate, group.transform);
                d.SetActive(true);
                d.name = "BuffsDivider";
            }
            if (withoutGrid)
            {
                return group;
            }
            GameObject grid = new GameObject("BuffsGrid");
            grid.transform.SetParent(group.transform, false);
            grid.AddComponent<RectTransform>();
            GridLayoutGroup gl = grid.AddComponent<GridLayoutGroup>();
            // Two fixed 280×40 columns with 10 px between them give a 570 px wide grid. For
            // example, 5 rows take 3 grid lines, so the ContentSizeFitter sets the height to 3 ×
            // 40 + 2 × 4 = 128 px.
            gl.cellSize = new Vector2(280f, 40f);
            gl.spacing = new Vector2(10f, 4f);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = 2;
            gl.childAlignment = TextAnchor.MiddleLeft;
            ContentSizeFitter fit = grid.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            container = grid.transform;
            return group;
        }
        private static void AddRowView(Transform container, string name, string value)
        {
            // Without any row template, the row is skipped silently, so a section can show its
            // header with an empty grid.
            GameObject template = _rowTemplate != null ? _rowTemplate : FindRowTemplate();
            if (template == null || container == null)
            {
                return;
            }
            GameObject row = Object.Instantiate(template, container);
            row.name = "BuffRow";
            row.SetActive(true);
            StripInteractive(row);
            // Vanilla rows hold a name and a value text; we control layout.
            var texts = new List<TMP_Text>();
            foreach (var tmp in row.GetComponentsInChildren<TMP_Text>(true))
            {
                if (tmp != null)
                {
                    texts.Add(tmp);
                }
            }
            TMP_Text nameText = null;
            TMP_Text valueText = null;
            for (int i = 0; i < texts.Count; i++)
            {
                string n = texts[i].gameObject.name;
                // Texts are matched by object-name prefix, and the first match of each kind wins.
                if (nameText == null && n.StartsWith("AttributeName"))
                {
                    nameText = texts[i];
                }
                else if (valueText == null && n.StartsWith("AttributeValue"))
                {
                    valueText = texts[i];
                }
            }
            // Fall back to the first two texts of the row.
            if (nameText == null && texts.Count > 0)
            {
                nameText = texts[0];
            }
            if (valueText == null && texts.Count > 1)
            {
                valueText = texts[1];
            }
            // Remove every other text component (icons, tooltips, progress bars).
            foreach (var tmp in texts)
            {
                if (tmp != nameText && tmp != valueText)
                {
                    // Destruction is deferred to the end of the frame, so these texts still exist
                    // during the rest of this method.
                    Object.Destroy(tmp.gameObject);
                }
            }
            LayoutRow(nameText, valueText);
            if (nameText != null)
            {
                nameText.text = name;
                nameText.color = TextColor;
                nameText.enableWordWrapping = false;
                // Long stat names ("Blood Drink Effectiveness") shrink to fit their
                // cell instead of overlapping the value next to them.
                nameText.enableAutoSizing = true;
                nameText.fontSizeMin = 9f;
                nameText.fontSizeMax = 15f;
                nameText.overflowMode = TextOverflowModes.Ellipsis;
                nameText.alignment = TextAlignmentOptions.Left;
                Enforced.Add((nameText, name));
            }
            if (valueText != null)
            {
                valueText.text = value;
                // For example, a value "+12%" is coloured with _green, while "12%" or "-3" uses
                // the normal text colour.
                valueText.color = value.StartsWith("+") ? _green : TextColor;
                valueText.enableWordWrapping = false;
                valueText.enableAutoSizing = true;
                valueText.fontSizeMin = 10f;
                valueText.fontSizeMax = 16f;
                valueText.alignment = TextAlignmentOptions.Right;
                Enforced.Add((valueText, value));
            }
            // The progress bar and focus border subtrees are removed whole, since only name and
            // value are shown.
            Transform bar = FindDeep(row.transform, "ProgressBar");
            if (bar != null)
            {
                Object.Destroy(bar.gameObject);
            }
            Transform focus = FindDeep(row.transform, "BorderFocus");
            if (focus != null)
            {
                Object.Destroy(focus.gameObject);
            }
        }

        private static void LayoutRow(TMP_Text nameText, TMP_Text valueText)
        {
            try
            {
                // The row's horizontal group is only adjusted when the name text's parent has one.
                if (nameText != null && nameText.transform.parent != null)
                {
                    HorizontalLayoutGroup h = nameText.transform.parent.GetComponent<HorizontalLayoutGroup>();
                    if (h != null)
                    {
                        h.childControlWidth = true;
                        h.childControlHeight = true;
                        h.childForceExpandWidth = false;
                        h.childAlignment = TextAnchor.MiddleLeft;
                        h.spacing = 4f;
                    }
                }
                // The name flexes to fill the cell with a 40 px minimum, and the value gets a
                // fixed preferred 72 px. In a 280 px cell with 4 px spacing, that leaves about 204
                // px for the name if the group has no padding.
                ApplyLayout(nameText, 1f, -1f, 40f);
                ApplyLayout(valueText, 0f, 72f, -1f);
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] row layout: " + e.Message);
            }
        }

        /// <summary>
        /// A preferred or min value of 0 or less leaves that setting as it is, which is how the -1
        /// arguments in LayoutRow are meant.
        /// </summary>
        private static void ApplyLayout(TMP_Text text, float flexible, float preferred, float min)
        {
            if (text == null)
            {
                return;
            }
            LayoutElement le = text.GetComponent<LayoutElement>();
            if (le == null)
            {
                le = text.gameObject.AddComponent<LayoutElement>();
            }
            le.flexibleWidth = flexible;
            if (preferred > 0f)
            {
                le.preferredWidth = preferred;
            }
            if (min > 0f)
            {
                le.minWidth = min;
            }
        }

        private static void StripInteractive(GameObject go)
        {
            try
            {
                // Inactive children are included. Components are matched by their IL2CPP type
                // name, and only the four listed types are removed from the clone.
                var components = go.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    var c = components[i];
                    if (c == null)
                    {
                        continue;
                    }
                    string name = c.GetIl2CppType().Name;
                    if (name == "CharacterAttributeEntry" || name == "SimpleStunButton" ||
                        name == "Tooltip" || name == "LocalizedText")
                    {
                        Object.Destroy(c);
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.L.LogWarning("[BuffsTab] strip: " + e.Message);
            }
        }

        // Forces the content layout now and marks its parent for a rebuild.
        private static void RebuildLayout()
        {
            try
            {
                RectTransform rt = _content as RectTransform;
                if (rt == null)
                {
                    return;
                }
                // The content is laid out right now. Its parent is only marked, so it is rebuilt
                // on the next regular layout pass.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
                if (rt.parent != null)
                {
                    LayoutRebuilder.MarkLayoutForRebuild(rt.parent as RectTransform);
                }
            }
            catch
            {
            }
        }

        // Logs the size and row count of each section and the tab button width.
        private static void LogLayout()
        {
            try
            {
                if (_content == null)
                {
                    return;
                }
                StringBuilder sb = new StringBuilder("[BuffsTab] layout:");
                // Only active children are listed. The row count is the child count of each
                // section's "BuffsGrid", and sections without a grid report 0.
                for (int i = 0; i < _content.childCount; i++)
                {
                    Transform child = _content.GetChild(i);
                    if (child == null || !child.gameObject.activeSelf)
                    {
                        continue;
                    }
                    RectTransform r = child.GetComponent<RectTransform>();
                    int rows = 0;
                    Transform grid = FindDeep(child, "BuffsGrid");
                    if (grid != null)
                    {
                        rows = grid.childCount;
                    }
                    sb.Append(" [" + (r != null ? r.rect.width : -1f).ToString("0") + "x" + (r != null ? r.rect.height : -1f).ToString("0") + " rows=" + rows + "]");
                }
                sb.Append(" tab=" + (_buttonRect != null ? _buttonRect.rect.width : -1f).ToString("0") + "px");
                Plugin.L.LogInfo(sb.ToString());
            }
            catch
            {
            }
        }

        // Reuse the green of a "+" value shown in the tab so the new tab matches
        // the rest of the character sheet.
        private static Color? FindGreenValue(RectTransform tab)
        {
            try
            {
                if (tab == null)
                {
                    return null;
                }
                // Only active texts are checked. The first text containing "+" whose green channel
                // is strictly greater than both red and blue wins: (0.42, 0.85, 0.33) qualifies,
                // while white (1, 1, 1) does not.
                TMP_Text[] texts = tab.GetComponentsInChildren<TMP_Text>(false);
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i] == null)
                    {
                        continue;
                    }
                    string t = texts[i].text;
                    if (!string.IsNullOrEmpty(t) && t.Contains("+"))
                    {
                        Color c = texts[i].color;
                        if (c.g > c.r && c.g > c.b)
                        {
                            return c;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search that checks the root itself first and returns the first
        /// exact name match. The recursion goes as deep as the hierarchy.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeep(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// One rendered block of rows. Kind stays empty for legacy or unknown sections, and
        /// EmptyHint receives it as is.
        /// </summary>
        internal sealed class Section
        {
            public string Kind = "";
            public string Title = "";
            /// <summary>
            /// The list itself cannot be replaced, but rows are added to it while parsing.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> Rows = new List<KeyValuePair<string, string>>();
        }
    }
}
