/*
 * Five internal states named for JSON positions: inside an array or object, property or not, and
 * value.
 */
namespace LitJson
{
    internal enum Condition
    {
        InArray,
        InObject,
        NotAProperty,
        Property,
        Value,
    }
}
