/*
 * Keeps an element's keyboard shortcuts in step with editable hotkey settings. Commands are
 * registered by name, and each apply rebuilds the bindings from the gestures currently configured
 * for those names. The constructor subscribes to hotkey changes so bindings are reapplied whenever
 * they change, and Dispose drops that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Ixvanix.Common.Implementation;
using NeatView.Misc;

public sealed class InputBindingManager : IDisposable
{
    private readonly UIElement target;
    private readonly Dictionary<string, (ICommand Command, object Parameter)> commands = new Dictionary<string, (ICommand, object)>();
    private bool disposed;

    public InputBindingManager(UIElement target)
    {
        this.target = target;
        HotkeyOverrides.AddChangedHandler(OnBindingsChanged);
    }

    public InputBindingManager Bind(string name, ICommand command, object parameter)
    {
        // A null command is ignored, and binding a name again replaces its earlier command and
        // parameter.
        if (command != null)
            commands[name] = (command, parameter);
        return this;
    }

    public void ApplyBindings()
    {
        if (disposed)
            return;

        var bindings = target.InputBindings;
        // Only bindings tagged by the private subclass are removed, so bindings set elsewhere
        // survive. Copying them to a list first avoids changing the collection while enumerating
        // it.
        foreach (var binding in bindings.OfType<CommandInputBinding>().ToList())
            bindings.Remove(binding);

        // A name may map to several gestures, giving one binding each, or to none, giving no
        // binding.
        foreach (var entry in commands)
            foreach (ParsedKeyGesture gesture in HotkeyOverrides.GetBindings(entry.Key))
                bindings.Add(new CommandInputBinding(entry.Value.Command, gesture) { CommandParameter = entry.Value.Parameter });
    }

    private void OnBindingsChanged(object sender, EventArgs e)
    {
        // Change notices may arrive on any thread, but InputBindings belongs to the element's UI
        // thread.
        if (target.Dispatcher.CheckAccess())
        {
            ApplyBindings();
            return;
        }
        target.Dispatcher.BeginInvoke(new Action(ApplyBindings));
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;

        HotkeyOverrides.RemoveChangedHandler(OnBindingsChanged);
    }

    /// <summary>
    /// Exists only to tag bindings as ones this manager added.
    /// </summary>
    private sealed class CommandInputBinding : InputBinding
    {
        public CommandInputBinding(ICommand command, ParsedKeyGesture gesture) : base(command, gesture) { }
    }
}
