/*
 * Module-level attribute carrying a single integer build version, applied at most once per module.
 */
using System;

[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
[Ixvanix.Models.Attributes.OrderPriority]
internal sealed class BuildVersionAttribute : Attribute {
    public readonly int version;

    public BuildVersionAttribute(int version) {
        this.version = version;
    }
}
