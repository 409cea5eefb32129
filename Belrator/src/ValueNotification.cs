/*
 * MediatR notification carrying a single integer value.
 */
using MediatR;

internal sealed class ValueNotification : INotification {
    private int value;

    public ValueNotification() { }
    public int GetValue() => value;
    public void SetValue(int value) { this.value = value; }
}
