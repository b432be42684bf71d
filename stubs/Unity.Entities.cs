// Stand-in for Unity's entity system (Unity.Entities, Unity.Collections): a World whose
// EntityManager really stores entities and their component values, and systems that run
// OnUpdate when the stand-in game updates them.
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    public struct Entity : System.IEquatable<Entity>
    {
        public int Index;

        public static Entity Null
        {
            get { return default; }
        }

        /// <summary>
        /// Equality looks only at Index here, while Unity's Entity also carries a Version that
        /// equality compares.
        /// </summary>
        public static bool operator ==(Entity a, Entity b)
        {
            return a.Index == b.Index;
        }

        public static bool operator !=(Entity a, Entity b)
        {
            return a.Index != b.Index;
        }

        public bool Equals(Entity other)
        {
            return Index == other.Index;
        }

        public override bool Equals(object other)
        {
            return other is Entity e && Equals(e);
        }

        public override int GetHashCode()
        {
            return Index;
        }
    }

    public struct ComponentType
    {
        internal System.Type Type;

        public static ComponentType ReadOnly<T>()
        {
            return new ComponentType { Type = typeof(T) };
        }
    }

    public class World
    {
        public EntityManager EntityManager { get; } = new EntityManager();
        public bool IsCreated { get; private set; } = true;

        public void Dispose()
        {
            IsCreated = false;
        }
    }

    public sealed class EntityManager
    {
        // Keyed by index, so queries list entities in the order they were created.
        private readonly SortedDictionary<int, Dictionary<System.Type, object>> _entities =
            new SortedDictionary<int, Dictionary<System.Type, object>>();
        private int _nextIndex = 1;

        public Entity CreateEntity(params ComponentType[] types)
        {
            Dictionary<System.Type, object> components = new Dictionary<System.Type, object>();
            foreach (ComponentType t in types)
            {
                components[t.Type] = System.Activator.CreateInstance(t.Type);
            }
            // Indices here only grow, so the index of a destroyed entity never comes back; Unity
            // reuses indices and gives them a new Version.
            Entity e = new Entity { Index = _nextIndex++ };
            _entities[e.Index] = components;
            return e;
        }

        public bool HasComponent<T>(Entity entity)
        {
            return _entities.TryGetValue(entity.Index, out var components) && components.ContainsKey(typeof(T));
        }

        public T GetComponentData<T>(Entity entity)
        {
            return (T)Components<T>(entity)[typeof(T)];
        }

        public void SetComponentData<T>(Entity entity, T value)
        {
            Components<T>(entity)[typeof(T)] = value;
        }

        public void DestroyEntity(Entity entity)
        {
            _entities.Remove(entity.Index);
        }

        public EntityQuery CreateEntityQuery(params ComponentType[] types)
        {
            return new EntityQuery(this, types);
        }

        internal List<Entity> With(ComponentType[] types)
        {
            List<Entity> found = new List<Entity>();
            foreach (var pair in _entities)
            {
                bool all = true;
                foreach (ComponentType t in types)
                {
                    all &= pair.Value.ContainsKey(t.Type);
                }
                if (all)
                {
                    found.Add(new Entity { Index = pair.Key });
                }
            }
            return found;
        }

        private Dictionary<System.Type, object> Components<T>(Entity entity)
        {
            if (!_entities.TryGetValue(entity.Index, out var components) || !components.ContainsKey(typeof(T)))
            {
                throw new System.ArgumentException("entity " + entity.Index + " has no " + typeof(T).Name);
            }
            return components;
        }
    }

    public sealed class EntityQuery : System.IDisposable
    {
        private readonly EntityManager _manager;
        private readonly ComponentType[] _types;

        internal EntityQuery(EntityManager manager, ComponentType[] types)
        {
            _manager = manager;
            _types = types;
        }

        /// <summary>
        /// The allocator is ignored and the array wraps a managed copy, while Unity allocates
        /// native memory.
        /// </summary>
        public NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            return new NativeArray<Entity>(_manager.With(_types).ToArray());
        }

        public void Dispose()
        {
        }
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }

        protected abstract void OnUpdate();

        /// <summary>
        /// OnUpdate runs on every call here, without the enabled and required-query checks that
        /// Unity makes first.
        /// </summary>
        public void Update()
        {
            OnUpdate();
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }

    public struct NativeArray<T> : System.IDisposable
    {
        private T[] _items;

        internal NativeArray(T[] items)
        {
            _items = items;
        }

        public int Length
        {
            get { return _items.Length; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// After Dispose the array reads as empty here, while Unity's frees its memory and must not
        /// be used again.
        /// </summary>
        public void Dispose()
        {
            _items = System.Array.Empty<T>();
        }
    }
}
