using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem;
namespace UltrakillTAS {
	public sealed class TasMouse
	{
		/// <summary>
		/// Left, Right and Middle are the held state of the three mouse buttons; Scroll is the
		/// wheel amount.
		/// </summary>
		public bool Active;
		public Vector2 Position;
		public bool Left, Right, Middle;
		public float Scroll;
		// edge glide: ticks remaining until Position reaches GlideTarget
		public int GlideTicksLeft;
		public Vector2 GlideTarget;

		/// <summary>
		/// Leaves Position and GlideTarget as they are, so the pointer keeps its last location
		/// after a reset.
		/// </summary>
		public void Reset()
		{
			Active = false;
			Left = Right = Middle = false;
			Scroll = 0f;
			GlideTicksLeft = 0;
		}

		// Moves Position towards GlideTarget by one tick.
		public void StepGlide()
		{
			if (GlideTicksLeft <= 0)
			{
				return;
			}
			// Covers 1/n of the remaining distance with n ticks left, which gives even steps: 0 to
			// 30 over 3 ticks gives 10, 20, 30.
			Position = Vector2.Lerp(Position, GlideTarget, 1f / GlideTicksLeft);
			GlideTicksLeft--;
			if (GlideTicksLeft <= 0)
			{
				// Snaps exactly to the target so float drift from Lerp cannot leave it slightly
				// off.
				Position = GlideTarget;
			}
		}
	}
	internal sealed class BoundControl
	{
		public Key Key;      // for keyboard controls
		public int Scroll;   // wheel + / - (1 or -1), 0 otherwise
		/// <summary>
		/// -1 means no mouse button is bound.
		/// </summary>
		public int MouseButton = -1; // mouse controls: 0 left, 1 right, 2 middle
	}
}
