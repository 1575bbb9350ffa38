// Replaces Soup.Module of GirCore's Soup-3.0 binding.
namespace Soup;

public static class Module
{
    public static void Initialize() => Gio.Module.Initialize();
}
