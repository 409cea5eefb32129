/*
 * MediatR notification carrying a Type, set and read through accessor methods.
 */
using System;
using MediatR;

internal sealed class TypeNotification : INotification {
    private Type targetType;

    public TypeNotification() { }
    public Type GetTargetType() => targetType;
    public void SetTargetType(Type type) { targetType = type; }
}
