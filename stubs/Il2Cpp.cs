// Stand-in for Il2CppInterop and the game's Il2Cpp collections: in the game these wrap objects
// of the native runtime; here they are plain .NET arrays, lists and types.
namespace Il2CppInterop.Runtime
{
    public static class Il2CppTypeExtensions
    {
        public static System.Type GetIl2CppType(this object obj)
        {
            return obj.GetType();
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(long size)
        {
            _items = new T[size];
        }

        public int Length
        {
            get { return _items.Length; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
