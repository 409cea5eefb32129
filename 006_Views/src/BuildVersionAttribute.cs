using System;

/// <summary>
/// Allowed at most once per module.
/// </summary>
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
[OrderPriorityAttributeMarker]
internal sealed class BuildVersionAttribute : Attribute {
    public readonly int version;

    public BuildVersionAttribute(int e) {
        version = e;
    }
}
