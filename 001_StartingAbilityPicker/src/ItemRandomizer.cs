/*
 * Picks a uniformly random collectable or tool asset. The candidate list is built from all loaded
 * SavedItem objects on the first call and reused afterward, so items loaded later are never added.
 * An empty list yields null on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StartingAbilityPicker {
    public static class ItemRandomizer {
        private static List<SavedItem>? _allItems;
        private static readonly Random _rng = new Random();

        public static SavedItem? GetRandomItem() {
            if (_allItems == null) {
                _allItems = [.. UnityEngine.Resources.FindObjectsOfTypeAll<SavedItem>()
                    .Where(item => item is CollectableItem || item is ToolBase)];
            }
            if (_allItems.Count > 0) {
                return _allItems[_rng.Next(_allItems.Count)];
            }
            return null;
        }
    }
}
