using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace MidaLix.Views;

/// <summary>
/// Puts a translucent scrim over an owner window while one of its dialogs is
/// open, so a dialog reads as ON TOP of the content.
///
/// The scrim rides the owner's <see cref="OverlayLayer"/>, unless the owner
/// provides its own veil through <see cref="IDialogVeil"/>.
///
/// Ownership is ref-counted per window, so several dialogs opened over the
/// same owner share one scrim, which goes away when the last one closes.
/// </summary>
public static class Modal
{
    // A fixed #0F172A at 45% opacity, not a theme colour.
    private static readonly IBrush ScrimBrush =
        new SolidColorBrush(Color.Parse("#730F172A"), opacity: 1);

    /// <summary>
    /// Keyed weakly on the window, so a closed owner's state can be collected even if a holder
    /// never disposes.
    /// </summary>
    private static readonly
        ConditionalWeakTable<Window, ScrimState> States = new();

    private sealed class ScrimState
    {
        public int Count;
        public OverlayLayer Layer;
        public Border Scrim;
        public EventHandler Sync;
    }

    /// <summary>
    /// Returns an IDisposable that releases this holder's claim on the scrim.
    /// Usable as `using var _ = Modal.AttachScrim(owner);`, or wrapped around
    /// an existing showing call via <see cref="ShowDialogAsync{T}"/>/
    /// <see cref="ShowDialogAsync(Window, Window)"/>.
    /// </summary>
    public static IDisposable AttachScrim(Window owner)
    {
        if (owner is IDialogVeil dialogHost && dialogHost.DialogVeil is { } dialogVeil)
        {
            // A host that names its own veil gets that veil shown instead of
            // an overlay scrim, ref-counted the same way so two dialogs still
            // share it.
            var dialogScrim = States.GetValue(owner, static _ => new ScrimState());
            if (dialogScrim.Count == 0)
            {
                dialogVeil.IsVisible = true;
            }
            dialogScrim.Count++;

            return new Detach(() =>
            {
                // Underflow guard: count at or below zero hides the veil and drops the entry, so
                // the next dialog starts fresh.
                if (States.TryGetValue(owner, out var state) && --state.Count <= 0)
                {
                    dialogVeil.IsVisible = false;
                    States.Remove(owner);
                }
            });
        }

        var layer = OverlayLayer.GetOverlayLayer(owner);
        if (layer is null)
        {
            // An owner with no overlay layer gets no scrim, yet the caller still receives a
            // disposable, and disposing it does nothing.
            return new Detach(null);
        }

        var scrimState = States.GetValue(owner, static _ => new ScrimState());
        if (scrimState.Count == 0)
        {
            // zIndex raises the scrim above the rest of the layer's content.
            var scrim = new Border { Background = ScrimBrush, ZIndex = 10_000 };

            // Sizing the scrim every time the layer completes layout keeps it
            // exactly the layer's box.
            EventHandler sync = (_, _) =>
            {
                scrim.Width = layer.Bounds.Width;
                scrim.Height = layer.Bounds.Height;
            };

            // The handler captures this layer and scrim, so it must be unhooked on release or it
            // keeps resizing a removed scrim.
            layer.LayoutUpdated += sync;
            // Sizes the scrim once now, since no layout pass may follow before it is first drawn.
            sync(null, EventArgs.Empty);

            layer.Children.Add(scrim);
            scrimState.Layer = layer;
            scrimState.Scrim = scrim;
            scrimState.Sync = sync;
        }
        scrimState.Count++;

        return new Detach(() => Release(owner));
    }

    private static void Release(Window owner)
    {
        // Missing state means the entry was already removed, so a late release does nothing.
        if (!States.TryGetValue(owner, out var state))
        {
            return;
        }

        if (--state.Count <= 0)
        {
            if (state.Layer is not null)
            {
                if (state.Sync is not null)
                {
                    state.Layer.LayoutUpdated -= state.Sync;
                }
                if (state.Scrim is not null)
                {
                    state.Layer.Children.Remove(state.Scrim);
                }
            }

            States.Remove(owner);
        }
    }

    public static async Task<T?> ShowDialogAsync<T>(Window dialog, Window owner)
    {
        // Disposed after the dialog task completes, including when it throws, so the claim is
        // released however the dialog ends.
        using var _ = AttachScrim(owner);
        return await dialog.ShowDialog<T?>(owner);
    }

    /// <summary>
    /// Forwards with object as the result type and discards the result.
    /// </summary>
    public static Task ShowDialogAsync(Window dialog, Window owner) =>
        ShowDialogAsync<object>(dialog, owner);

    private sealed class Detach(Action release) : IDisposable
    {
        private Action _release = release;

        public void Dispose()
        {
            // Clearing the action after the first call makes repeated Dispose a no-op, so one
            // holder cannot drop the count twice.
            _release?.Invoke();
            _release = null;
        }
    }
}
