/*
 * Delegate with no arguments that returns an IJsonWrapper.
 */
namespace LitJson
{
    public delegate IJsonWrapper WrapperFactory ();
}
