// Stand-in for Mono.Android's Java bindings: the base of every Android object, Java exceptions
// and strings, the export attribute of a JavaScript interface, and the resource id manager.
namespace Java.Lang
{
    public class Object
    {
        /// <summary>
        /// Lets a Java array, such as the picked files' Uri[], be handed where an object goes.
        /// </summary>
        public static implicit operator Object(Object[] items) => items == null ? null : new ObjectArray(items);
    }

    public sealed class ObjectArray : Object
    {
        public ObjectArray(Object[] items) => Items = items;

        public Object[] Items { get; }
    }

    public sealed class String : Object
    {
        private readonly string _value;

        public String(string value) => _value = value;

        public override string ToString() => _value;
    }

    public class Exception : System.Exception
    {
    }
}

namespace Java.Interop
{
    /// <summary>
    /// The name under which the page calls the method.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class ExportAttribute : System.Attribute
    {
        public ExportAttribute(string name) => Name = name;

        public string Name { get; }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// Resource ids are fixed at build time here: nothing to update.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}
