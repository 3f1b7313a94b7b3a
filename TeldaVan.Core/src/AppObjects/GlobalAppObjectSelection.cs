/*
 * Keeps the application-wide list of selected app objects and announces each change in two ways:
 * through the static SelectionChanged event and through an MvvmLight Messenger message. SetItems
 * replaces the whole list inside a callback passed to ContextMenuActionDispatcher.
 * UpgradeAppObject swaps one matching entry in place. BeginUpdate and EndUpdate bracket a batch,
 * and any notifications raised between them collapse into one that is sent when EndUpdate runs.
 */
using TeldaVan.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.AppObjects
{
    public static class GlobalAppObjectSelection
    {
        /// <summary>
        /// Public and mutable. SetItems assigns a new list rather than editing this one, so a
        /// reference a caller kept earlier stops reflecting the selection.
        /// </summary>
        public static List<AppObject> Items = new List<AppObject>();
        public static event Action SelectionChanged;

        public static string SelectonDisplayText => GetObjectsDisplayText(Items);

        public static void SetItems(IEnumerable<AppObject> newItems)
        {
            ContextMenuActionDispatcher.Dispatch(() =>
            {
                Items = new List<AppObject>(newItems);
                NotifyChangedSelection();
            });
            
        }

        private static bool _notificationRequired;
        private static bool _isUpdating;
        /// <summary>
        /// Inside a batch, only the pending flag is set. Otherwise the event fires first and the
        /// messenger message follows.
        /// </summary>
        private static void NotifyChangedSelection()
        {
            if (_isUpdating)
            {
                _notificationRequired = true;
                return;
            }
            SelectionChanged?.Invoke();
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new SetGlobalAppObjectSelectionMessage());
        }

        public static bool ContainsOfType<T>()
        {
            return Items.OfType<T>().Any();
        }

        public static string GetObjectsDisplayText(List<AppObject> objects)
        {
            if (objects.Count == 0) return "no object";
            if (objects.Count == 1) return objects.First().GetSingleDisplayText();
            // With two or more objects, the first object builds the text. If it returns null, the
            // count is used instead, e.g. "3 objects".
            return objects.First().GetMultipleDisplayText(objects) ?? $"{objects.Count} objects";
        }

        public static void UpgradeAppObject(AppObject obj)
        {
            int ix = Items.FindIndex(x => x == obj);
            // An entry matches when == holds against obj. When nothing matches, the list is left
            // alone and no notification goes out.
            if (ix >= 0)
            {
                Items[ix] = obj;
                NotifyChangedSelection();
            }
        }

        public static void BeginUpdate()
        {
            _isUpdating = true;         
        }

        public static void EndUpdate()
        {
            // The flag is a plain bool, not a counter, so the first EndUpdate ends the batch even
            // after several BeginUpdate calls.
            _isUpdating = false;
            if (_notificationRequired)
            {
                _notificationRequired = false;
                NotifyChangedSelection();
            }
        }
    }

    public class SetGlobalAppObjectSelectionMessage {}
}
