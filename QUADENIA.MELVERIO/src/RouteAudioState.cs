/*
 * Packs one engine and road sound state in a fixed field order: gear, speed and rpm, plus several
 * float levels.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct RouteAudioState
	{
		internal bool Active;
		internal int Gear;
		internal float Mph;
		internal float Rpm;
		internal float Load;
		internal float Shift;
		internal float Detune;
		internal float Engine;
		internal float Tires;
		internal float Wind;
	}
}
