/*
 * Gives an object's type name, or "null" for null.
 */
namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string PrintClassName(this object value) => value?.GetType().Name ?? "null";
}
