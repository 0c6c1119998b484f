/*
 * Immutable bundle for a limited-item inspection, carrying the item, a video key and the winning
 * message, with the kind derived from the item.
 */
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;
using UnityEngine;

namespace DecipheringMaster.View
{
    public readonly struct LimitedItemInspectionRequest
    {
        public ItemDefinition Item { get; }
        /// <summary>
        /// A null item yields LimitedItemKind.None instead of throwing.
        /// </summary>
        public LimitedItemKind Kind => Item?.LimitedKind ?? LimitedItemKind.None;
        public string VideoKey { get; }
        public LiveMessage Winner { get; }

        public LimitedItemInspectionRequest(ItemDefinition item, string videoKey, LiveMessage winner)
        {
            Item = item;
            VideoKey = videoKey;
            Winner = winner;
        }
    }
}
