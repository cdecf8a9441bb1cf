// A stand-in for the game's data layer: references to the game's objects (people, conversations, action
// data), each named by a list of id and value pairs.
namespace SI.Core
{
    /// <summary>A reference to one of the game's objects. Its first pair names the kind of object.</summary>
    public class InteropReference : Il2CppSystem.Object
    {
        public struct Pair
        {
            public uint ID;
            public int Value;

            public Pair(uint id, int value)
            {
                ID = id;
                Value = value;
            }
        }

        public readonly Il2CppSystem.Collections.Generic.List<Pair> m_id = new();

        public InteropReference() { }

        protected InteropReference(uint kind, int value) => m_id.Add(new Pair(kind, value));
    }

    /// <summary>A reference to a person, by the person's unique id.</summary>
    public class PersonReference : InteropReference
    {
        public const uint Kind = 1;

        public PersonReference() { }

        public PersonReference(int uid) : base(Kind, uid) { }
    }

    /// <summary>A reference to a conversation the human can hold with someone.</summary>
    public class SpeakToReference : InteropReference
    {
        public const uint Kind = 2;

        public SpeakToReference() { }

        public SpeakToReference(int id) : base(Kind, id) { }
    }

    /// <summary>A record the game hands around by reference, such as an action's data.</summary>
    public class DynamicReference : Record
    {
    }
}

namespace SI.Bindable.Reference.Core
{
    using SI.Core;

    public static class InteropUtils
    {
        /// <summary>Makes the reference that the id pairs name, of the kind the first pair gives.</summary>
        public static bool TryCreateReference(Il2CppSystem.Collections.Generic.List<InteropReference.Pair> ids, out InteropReference reference)
        {
            reference = ids.Count == 0 ? null : ids[0].ID switch
            {
                PersonReference.Kind => new PersonReference(),
                SpeakToReference.Kind => new SpeakToReference(),
                _ => new InteropReference(),
            };
            foreach (var pair in ids)
                reference.m_id.Add(pair);
            return reference != null;
        }
    }
}
