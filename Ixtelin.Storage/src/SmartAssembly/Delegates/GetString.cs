/*
 * Delegate type that maps an integer argument to a string.
 */
namespace SmartAssembly.Delegates
{
    public delegate string GetString(int i);
}
