/*
 * Refresh() lets a long job on the UI thread repaint an element before it goes on, by running an
 * empty call through the dispatcher at Render priority.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Performer_Application_v5.x
{
    public static class ExtensionMethods
    {
        private static readonly Action EmptyDelegate = delegate { };

        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }
}
