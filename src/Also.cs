using System;

namespace MidaLix.Views;

public static class AlsoExtension
{
    /// <summary>Runs an action on a value and returns the value (for building controls inline).</summary>
    public static T Also<T>(this T self, Action<T> act) { act(self); return self; }
}
