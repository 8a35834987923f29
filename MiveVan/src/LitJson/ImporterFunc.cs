/*
 * Delegates that turn an input into another value, in an untyped internal form and a public
 * generic form from TJson to TValue.
 */
namespace LitJson
{
    internal delegate object ImporterFunc (object input);

    public delegate TValue ImporterFunc<TJson,TValue> (TJson input);
}
