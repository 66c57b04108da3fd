using UnityEngine;

namespace ValsaNor
{
    // Cart: the piece on or above the Vagon is made removable again.
    public static class CartFix
    {
        public static void Removable(Vagon __instance)
        {
            // The Piece may sit on the Vagon or on a parent, and if neither has one nothing
            // changes.
            var piece = __instance.GetComponent<Piece>() ?? __instance.GetComponentInParent<Piece>();
            if (piece) piece.m_canBeRemoved = true;
        }
    }
}
