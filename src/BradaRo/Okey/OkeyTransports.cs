/*
 * Contract that tile views use to report pointer input: clicks, holds, and the start, move and end
 * of a drag. Every call except hold also passes Unity's pointer data.
 */
using System;
using System.Collections;

namespace BradaRo.Okey
{
	public interface IOkeyTileInput
	{
		void TileClicked(OkeyTileView view, UnityEngine.EventSystems.PointerEventData eventData);
		void TileHeld(OkeyTileView view);
		void TileDragBegan(OkeyTileView view, UnityEngine.EventSystems.PointerEventData eventData);
		void TileDragged(OkeyTileView view, UnityEngine.EventSystems.PointerEventData eventData);
		void TileDragEnded(OkeyTileView view, UnityEngine.EventSystems.PointerEventData eventData);
	}
}
