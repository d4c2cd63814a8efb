/*
 * Sets an application-wide mouse cursor, the wait cursor by default, and returns a disposable that
 * clears the override, intended for a using block.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Reactive.Disposables;

namespace Telmeria.Hubic.Sync.WPF.View
{
    internal static class ViewUtils
    {
        public static IDisposable StartMouseOverride(Cursor overrideCursor = null)
        {
            Mouse.OverrideCursor = overrideCursor ?? Cursors.Wait;
            // Disposing sets the override to null rather than restoring any earlier override.
            return Disposable.Create(() => Mouse.OverrideCursor = null);
        }
    }
}
