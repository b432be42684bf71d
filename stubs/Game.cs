// Stand-in for the game itself (the host the plug-in runs in), played plainly: it builds the
// character menu as the game does, keeps a client World with the local user and character,
// runs frames (time, the player's click, the client systems) and plays a game server that
// echoes chat and, where a server mod's report is given, answers ".ucui d" with it.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StandInGame
{
    public sealed class Game
    {
        public const float FrameSeconds = 1f / 60f;
        public const int ChunkSize = 100;
        private static readonly string[] TabNames = { "Inventory", "Equipment", "Skills", "Attributes" };
        private static readonly Color Green = new Color(0.35f, 0.8f, 0.3f);
        private ClientUISystem _ui;
        private ClientChatSystem _chat;
        private Transform _strip;
        private Transform _windows;

        public Game(ulong platformId)
        {
            BuildMenu();
            NewWorld(platformId);
        }

        public InventorySubMenu Menu { get; private set; }
        public World World { get; private set; }

        // What the server mod reports; null when the server has no such mod.
        public string ServerReply { get; set; }

        // Every chat text the server got from this client.
        public List<string> ServerReceived { get; } = new List<string>();

        // Every chat text that reached the chat window.
        public List<string> ChatWindow
        {
            get { return _chat.Shown; }
        }

        // A new session: a new client World with its local user and character.
        public void NewWorld(ulong platformId)
        {
            World?.Dispose();
            World = new World();
            EntityManager em = World.EntityManager;
            Entity user = em.CreateEntity(ComponentType.ReadOnly<LocalUser>(), ComponentType.ReadOnly<User>(),
                ComponentType.ReadOnly<NetworkId>());
            em.SetComponentData(user, new User { PlatformId = platformId });
            em.SetComponentData(user, new NetworkId { Index = user.Index });
            em.CreateEntity(ComponentType.ReadOnly<LocalCharacter>());
            _ui = new ClientUISystem { World = World };
            _chat = new ClientChatSystem { World = World };
        }

        public void ShowMenu(int tab)
        {
            Menu.CurrentTab = tab;
            Menu.gameObject.SetActive(true);
        }

        public void Frame()
        {
            Time.frameCount++;
            Time.time += FrameSeconds;
            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                PressButtonAt(mouse.position.ReadValue());
            }
            _ui.Update();
            _chat.Update();
            ServeChat();
            if (mouse != null)
            {
                mouse.leftButton.wasPressedThisFrame = false;
            }
        }

        public void RunSeconds(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameSeconds)
            {
                Frame();
            }
        }

        // The player clicks at a point on screen: one frame with the left button pressed.
        public void Click(Vector2 point)
        {
            if (Mouse.current == null)
            {
                Mouse.current = new Mouse();
            }
            Mouse.current.position.Value = point;
            Mouse.current.leftButton.wasPressedThisFrame = true;
            Frame();
        }

        // How many slots of the tab strip are shown.
        public int SlotCount
        {
            get { return ShownSlots().Count; }
        }

        // The middle of the n-th shown slot of the tab strip.
        public Vector2 SlotCenter(int slot)
        {
            Rect r = ShownSlots()[slot].rect;
            return new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
        }

        private List<RectTransform> ShownSlots()
        {
            List<RectTransform> shown = new List<RectTransform>();
            for (int i = 0; i < _strip.childCount; i++)
            {
                if (_strip.GetChild(i).gameObject.activeSelf)
                {
                    shown.Add((RectTransform)_strip.GetChild(i));
                }
            }
            return shown;
        }

        // The topmost shown tab window.
        public Transform ShownWindow()
        {
            Transform top = null;
            for (int i = 0; i < _windows.childCount; i++)
            {
                if (_windows.GetChild(i).gameObject.activeSelf)
                {
                    top = _windows.GetChild(i);
                }
            }
            return top;
        }

        // What the player reads in the shown window: each text on a line, a row's texts on one line.
        public List<string> ShownLines()
        {
            List<string> lines = new List<string>();
            Transform window = ShownWindow();
            if (window != null)
            {
                Read(window, lines);
            }
            return lines;
        }

        // The server sends a chat message to this client.
        public void ServerSays(string text)
        {
            EntityManager em = World.EntityManager;
            Entity e = em.CreateEntity(ComponentType.ReadOnly<ChatMessageServerEvent>());
            em.SetComponentData(e, new ChatMessageServerEvent { MessageText = text });
        }

        private static void Read(Transform t, List<string> lines)
        {
            if (!t.gameObject.activeSelf)
            {
                return;
            }
            TMP_Text own = t.GetComponent<TMP_Text>();
            if (own != null)
            {
                lines.Add(own.text);
                return;
            }
            List<string> row = new List<string>();
            for (int i = 0; i < t.childCount; i++)
            {
                TMP_Text text = t.GetChild(i).GetComponent<TMP_Text>();
                if (text != null && text.gameObject.activeSelf)
                {
                    row.Add(text.text);
                }
            }
            if (row.Count >= 2)
            {
                lines.Add(string.Join("  ", row));
                return;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Read(t.GetChild(i), lines);
            }
        }

        // The game's UI hands a click to the topmost shown button under it.
        private void PressButtonAt(Vector2 point)
        {
            SimpleStunButton hit = null;
            foreach (SimpleStunButton b in Menu.GetComponentsInChildren<SimpleStunButton>(false))
            {
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)b.transform, point, null))
                {
                    hit = b;
                }
            }
            hit?.onClick.Invoke();
        }

        // The server takes each chat event the client sent, echoes it back, and answers the
        // request with the server mod's report in numbered parts, '~' standing for a newline.
        private void ServeChat()
        {
            EntityManager em = World.EntityManager;
            EntityQuery query = em.CreateEntityQuery(ComponentType.ReadOnly<SendNetworkEventTag>(),
                ComponentType.ReadOnly<ChatMessageEvent>());
            NativeArray<Entity> sent = query.ToEntityArray(Allocator.Temp);
            for (int i = 0; i < sent.Length; i++)
            {
                string text = em.GetComponentData<ChatMessageEvent>(sent[i]).MessageText;
                em.DestroyEntity(sent[i]);
                ServerReceived.Add(text);
                ServerSays(text);
                if (text.Trim() != ".ucui d" || ServerReply == null)
                {
                    continue;
                }
                string wire = ServerReply.Replace("\n", "~");
                int total = System.Math.Max(1, (wire.Length + ChunkSize - 1) / ChunkSize);
                for (int part = 0; part < total; part++)
                {
                    string chunk = wire.Substring(part * ChunkSize, System.Math.Min(ChunkSize, wire.Length - part * ChunkSize));
                    ServerSays("UCUI|" + (part + 1) + "|" + total + "|" + chunk);
                }
            }
        }

        private void BuildMenu()
        {
            GameObject canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            ((RectTransform)canvas.transform).rect = new Rect(0f, 0f, 1920f, 1080f);
            GameObject menuGo = Child(canvas.transform, "CharacterMenu");
            menuGo.SetActive(false);
            Menu = menuGo.AddComponent<InventorySubMenu>();
            Menu.NormalSprite = new Sprite { name = "TabNormal" };
            Menu.SelectedSprite = new Sprite { name = "TabSelected" };
            Menu.NormalColor = new Color(0.6f, 0.6f, 0.6f);
            Menu.SelectedColor = new Color(1f, 0.85f, 0.6f);
            GameObject strip = Child(menuGo.transform, "TabStrip");
            strip.AddComponent<HorizontalLayoutGroup>().spacing = 10f;
            ((RectTransform)strip.transform).rect = new Rect(660f, 980f, 600f, 48f);
            GameObject windows = Child(menuGo.transform, "TabWindows");
            windows.AddComponent<CanvasGroup>();
            ((RectTransform)windows.transform).rect = new Rect(660f, 100f, 600f, 860f);
            _strip = strip.transform;
            _windows = windows.transform;

            var buttons = new Il2CppReferenceArray<SimpleStunButton>(TabNames.Length);
            var tabs = new Il2CppReferenceArray<RectTransform>(TabNames.Length);
            for (int i = 0; i < TabNames.Length; i++)
            {
                int index = i;
                GameObject button = Child(strip.transform, "TabButton" + i);
                button.AddComponent<Image>().sprite = Menu.NormalSprite;
                buttons[i] = button.AddComponent<SimpleStunButton>();
                buttons[i].onClick.AddListener(() => Menu.CurrentTab = index);
                Text(button.transform, "Label", TabNames[i], Menu.NormalColor);
                GameObject window = Child(windows.transform, "TabWindow" + i);
                tabs[i] = (RectTransform)window.transform;
                if (i < TabNames.Length - 1)
                {
                    Text(window.transform, "Title", TabNames[i], Color.white);
                }
            }
            Menu.TabButtons = buttons;
            Menu.Tabs = tabs;

            GameObject content = Child(tabs[3], "AttributesTabContent");
            content.AddComponent<VerticalLayoutGroup>();
            Menu.AttributeSections = new Il2CppSystem.Collections.Generic.List<CharacterAttributeSection>();
            Menu.AttributeSections.Add(Section(content.transform, "Offense",
                ("Physical Power", "+25", Green), ("Spell Power", "+10", Green), ("Attack Speed", "100%", Color.white)));
            Menu.AttributeSections.Add(Section(content.transform, "Defense",
                ("Max Health", "320", Color.white), ("Physical Resistance", "+5%", Green)));
        }

        // A section as the game lays it out: header, divider and a container holding the row
        // template, which stays hidden until rows are spawned from it.
        private static CharacterAttributeSection Section(Transform parent, string title,
            params (string name, string value, Color color)[] values)
        {
            GameObject go = Child(parent, "AttributeSection");
            CharacterAttributeSection section = go.AddComponent<CharacterAttributeSection>();
            section.Values.AddRange(values);
            Text(go.transform, "AttributesHeader", title, Color.white);
            Child(go.transform, "HDiv").AddComponent<Image>();
            GameObject container = Child(go.transform, "AttributesContainer");
            GameObject row = Child(container.transform, "AttributeRow");
            row.AddComponent<HorizontalLayoutGroup>();
            Text(row.transform, "AttributeName", "{name}", Color.white);
            Text(row.transform, "AttributeValue", "{value}", Color.white);
            Child(row.transform, "ProgressBar").AddComponent<Image>();
            Child(row.transform, "BorderFocus").AddComponent<Image>();
            row.SetActive(false);
            return section;
        }

        private static GameObject Child(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static void Text(Transform parent, string name, string text, Color color)
        {
            TextMeshProUGUI t = Child(parent, name).AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.color = color;
        }
    }
}
