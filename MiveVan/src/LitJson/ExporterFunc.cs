/*
 * Delegates that write an object to a JsonWriter, in an untyped internal form and a public generic
 * form.
 */
namespace LitJson
{
    internal delegate void ExporterFunc (object obj, JsonWriter writer);

    public delegate void ExporterFunc<T> (T obj, JsonWriter writer);
}
