using System;
using MediatR;

/// <summary>
/// Asks for the settings tab, opened on the page of the model type when one is set.
/// </summary>
internal sealed class SettingsChangedTrigger : INotification {
    private Type modelType;

    public Type GetTabType() => modelType;
    public void SetModelType(Type type) { modelType = type; }
}
