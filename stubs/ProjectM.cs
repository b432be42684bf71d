// Stand-in for the game's own assemblies (ProjectM, ProjectM.UI, ProjectM.Network): the
// character menu with its tabs and attribute rows, the client systems, and the chat and user
// components, written from what the plug-in calls. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using ProjectM.Network;

namespace ProjectM
{
    public struct LocalCharacter
    {
    }

    public enum ChatMessageType
    {
    }
}

namespace ProjectM.Network
{
    public struct LocalUser
    {
    }

    public struct User
    {
        public ulong PlatformId;
    }

    public struct NetworkId
    {
        public int Index;
    }

    public struct FromCharacter
    {
        public Entity Character;
        public Entity User;
    }

    public struct NetworkEventType
    {
        public bool IsAdminEvent;
        public int EventId;
        public bool IsDebugEvent;
    }

    public struct SendNetworkEventTag
    {
    }

    public struct ChatMessageEvent
    {
        public string MessageText;
        public ChatMessageType MessageType;
        public NetworkId ReceiverEntity;
    }

    public struct ChatMessageServerEvent
    {
        public string MessageText;
    }

    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 1;
    }
}

namespace ProjectM.UI
{
    public class SimpleStunButton : MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent onClick { get; private set; } = new UnityEngine.Events.UnityEvent();

        internal override Component CloneFor()
        {
            SimpleStunButton copy = (SimpleStunButton)base.CloneFor();
            copy.onClick = onClick.Copy();
            return copy;
        }
    }

    // A section of the attributes tab; its rows are spawned from the container's template row.
    public class CharacterAttributeSection : MonoBehaviour
    {
        internal readonly List<(string name, string value, Color color)> Values = new List<(string, string, Color)>();

        internal void SpawnRows()
        {
            Transform container = transform.GetChild(2);
            GameObject template = container.GetChild(0).gameObject;
            foreach (var v in Values)
            {
                GameObject row = Object.Instantiate(template, container);
                row.SetActive(true);
                TMP_Text[] texts = row.GetComponentsInChildren<TMP_Text>(true);
                texts[0].text = v.name;
                texts[1].text = v.value;
                texts[1].color = v.color;
            }
        }
    }

    // The character menu: picking a tab shows its window, hides the others and gives its button
    // the selected look. The attribute rows are spawned the first time their tab is shown.
    public class InventorySubMenu : MonoBehaviour
    {
        private int _currentTab;
        private bool _rowsSpawned;
        internal Sprite NormalSprite;
        internal Sprite SelectedSprite;
        internal Color NormalColor;
        internal Color SelectedColor;

        public Il2CppReferenceArray<SimpleStunButton> TabButtons { get; set; }
        public Il2CppReferenceArray<RectTransform> Tabs { get; set; }
        public Il2CppSystem.Collections.Generic.List<CharacterAttributeSection> AttributeSections { get; set; }

        public int CurrentTab
        {
            get { return _currentTab; }
            set
            {
                _currentTab = value;
                for (int i = 0; i < Tabs.Length; i++)
                {
                    Tabs[i].gameObject.SetActive(i == value);
                }
                for (int i = 0; i < TabButtons.Length; i++)
                {
                    TabButtons[i].GetComponent<Image>().sprite = i == value ? SelectedSprite : NormalSprite;
                    TabButtons[i].GetComponentInChildren<TMP_Text>(true).color = i == value ? SelectedColor : NormalColor;
                }
                if (!_rowsSpawned && AttributeSections[0].gameObject.activeInHierarchy)
                {
                    _rowsSpawned = true;
                    foreach (CharacterAttributeSection section in AttributeSections)
                    {
                        section.SpawnRows();
                    }
                }
            }
        }

        // The menu comes up on the tab it was left on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
            CurrentTab = _currentTab;
        }
    }

    // A client system that runs every frame; the plug-in's frame hook sits after it.
    public class ClientUISystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
        }
    }

    // The chat window: every chat message from the server that is still there is shown and used up.
    public class ClientChatSystem : SystemBase
    {
        internal readonly List<string> Shown = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            EntityManager em = World.EntityManager;
            EntityQuery query = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            NativeArray<Entity> messages = query.ToEntityArray(Allocator.Temp);
            for (int i = 0; i < messages.Length; i++)
            {
                Shown.Add(em.GetComponentData<ChatMessageServerEvent>(messages[i]).MessageText);
                em.DestroyEntity(messages[i]);
            }
        }
    }
}
