// Stand-in for what the game's Mono runtime lacks and C# records need (System.Runtime.CompilerServices.IsExternalInit).
namespace System.Runtime.CompilerServices
{
    public static class IsExternalInit { }
}
