/*
 * Shows one tile in 3D and forwards its pointer input. MoveTo sets a target pose, and Update eases
 * toward it with smoothstep and an optional vertical arc. Snap jumps to the pose at once. Hiding
 * can wait for a move to finish. A press held for one second raises TileHeld and suppresses the
 * click that follows. Other clicks and drag events go to Input.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BradaRo.Okey
{
	public sealed class OkeyTileView : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
	{
		const float HoldSeconds = 1.0f;
		bool pressing, holdFired;
		float pressTime;

		public int Tile;
		public IOkeyTileInput Input;

		Vector3 fromPosition, toPosition;
		Quaternion fromRotation, toRotation;
		float fromScale, toScale = 1.0f;
		float elapsed, duration, delay, arc;
		bool moving, hasTarget;
		MeshRenderer meshRenderer;
		bool castsShadow = true;
		bool shown = true;
		bool hideOnArrival;

		public bool IsMoving => moving;

		public void SetShown(bool value)
		{
			// Showing a tile cancels a pending hide. The collider is toggled together with the
			// renderer so a hidden tile gets no pointer hits.
			if (value) hideOnArrival = false;
			if (shown == value) return;
			shown = value;
			if (meshRenderer == null) meshRenderer = GetComponent<MeshRenderer>();
			meshRenderer.enabled = value;
			var collider = GetComponent<Collider>();
			if (collider != null) collider.enabled = value;
		}

		public void HideWhenArrived()
		{
			if (!moving) SetShown(false);
			else hideOnArrival = true;
		}

public void SetCastsShadow(bool value)
{
	if (castsShadow == value) return;
	castsShadow = value;
	if(meshRenderer == null) meshRenderer = GetComponent<MeshRenderer>();
	meshRenderer.shadowCastingMode = value ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
}

		public void Snap(Vector3 position, Quaternion rotation, float scale)
{
	moving=false;
	hasTarget=true;
	toPosition=position;
	toRotation=rotation;
	toScale=scale;
	transform.SetPositionAndRotation(position,rotation);
	transform.localScale=Vector3.one*scale;
}
		public void MoveTo(Vector3 position, Quaternion rotation, float scale, float seconds = 0.28f, float arcHeight = 0.0f, float startDelay = 0.0f)
{
	// A target equal to the current one within small tolerances is ignored, so repeating a layout
	// does not restart the tween.
	if(hasTarget && (toPosition - position).sqrMagnitude < 0.0001f && Quaternion.Angle(toRotation, rotation) < 0.5f && Mathf.Abs(toScale - scale) < 0.001f)
		return;
	hasTarget=true;
	fromPosition=transform.position;
	fromRotation=transform.rotation;
	fromScale=transform.localScale.x;
	toPosition=position;
	toRotation=rotation;
	toScale=scale;
	elapsed=0.0f;
	// The 0.01 floor keeps elapsed/duration finite for zero or negative times.
	duration=Mathf.Max(0.01f,seconds);
	delay=startDelay;
	arc=arcHeight;
	moving=true;
}

void Update()
{
	// The hold timer uses unscaled time, while the tween uses scaled deltaTime.
	if(pressing && !holdFired && Time.unscaledTime - pressTime >= HoldSeconds)
	{
		holdFired = true;
		pressing = false;
		Input?.TileHeld(this);
	}

	if(!moving) return;
	if(delay>0.0f)
	{
		delay-=Time.deltaTime;
		return;
	}
	elapsed+=Time.deltaTime;
	var t=Mathf.Clamp01(elapsed/duration);
	var eased=t*t*(3.0f-2.0f*t);
	var position=Vector3.LerpUnclamped(fromPosition,toPosition,eased);
	// 4e(1-e) is 0 at both ends and 1 halfway, so an arcHeight of 0.2 lifts the tile 0.2 at the
	// midpoint.
	position.y+=arc*4.0f*eased*(1.0f-eased);
	transform.SetPositionAndRotation(position,Quaternion.SlerpUnclamped(fromRotation,toRotation,eased));
	transform.localScale=Vector3.one*Mathf.LerpUnclamped(fromScale,toScale,eased);
	if(t>=1.0f)
	{
		moving=false;
		if (hideOnArrival) { hideOnArrival = false; SetShown(false); }
	}
}

public void OnPointerDown(PointerEventData eventData) { pressing = true; holdFired = false; pressTime = Time.unscaledTime; }
public void OnPointerUp(PointerEventData eventData) => pressing = false;
/// <summary>
/// A click that ends a drag is ignored.
/// </summary>
public void OnPointerClick(PointerEventData eventData) { if (holdFired) { holdFired = false; return; } if (!eventData.dragging) Input?.TileClicked(this, eventData); }
public void OnBeginDrag(PointerEventData eventData) { pressing = false; Input?.TileDragBegan(this, eventData); }
		public void OnDrag(PointerEventData eventData) => Input?.TileDragged(this, eventData);
		public void OnEndDrag(PointerEventData eventData) => Input?.TileDragEnded(this, eventData);
}
}
