/*
 * Shared value types, query interfaces and enums used across the driving, recording, replay,
 * visibility and editor code. Every drive query interface returns a bool and writes its result
 * through an out parameter, or, for contacts, into an array the caller passes in. The hit structs
 * carry those results back to the caller. The pad types describe one controller reading: button
 * bits, two trigger bytes and four stick axes.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using EFT;
using UnityStandardAssets.ImageEffects;
using TMPro;
using EFT.SpecialEffects;
using Comfort.Common;
using EFT.InputSystem;
using EFT.EnvironmentEffect;
using DrakiaXYZ.AnimationSystem.Types;
using Newtonsoft.Json.Linq;
 
using Debug = UnityEngine.Debug;

namespace QUADENIA.MELVERIO
{
	/// <summary>
	/// Result record written by both IDriveRoadQuery.Road and IDriveWheelQuery.Wheel.
	/// </summary>
	internal struct DriveRoadHit
	{
		internal Vector3 Point;
		internal Vector3 Normal;
		internal Vector3 Velocity;
		internal float Distance;
		internal bool Squeal;
	}

	/// <summary>
	/// Result record shared by the sweep, penetration, contact, point-cast and rotation-sweep
	/// queries.
	/// </summary>
	internal struct DriveSweepHit
	{
		internal float Distance;
		internal float Depth;
		internal Vector3 Normal;
		internal Vector3 Point;
		internal Vector3 SurfaceVelocity;
		internal bool SuspensionLimit;
	}

	/// <summary>
	/// Capsule between the end points A and B, with Radius around that segment.
	/// </summary>
	internal struct DriveTireCapsule
	{
		internal Vector3 A;
		internal Vector3 B;
		internal float Radius;
	}

	internal interface IDriveRoadQuery
	{
		bool Road(Vector3 origin, Vector3 direction, float length, out DriveRoadHit hit);
	}

	internal interface IDriveWheelQuery
	{
		bool Wheel(int index, Vector3 hub, Quaternion rotation, float travel, out DriveRoadHit hit);
	}

	internal interface IDriveCollisionQuery
	{
		bool Sweep(Vector3 origin, Vector3 motion, Quaternion rotation, out DriveSweepHit hit);
		bool Penetration(Vector3 origin, Quaternion rotation, out DriveSweepHit hit);
	}

	internal interface IDriveContactQuery
	{
		/// <summary>
		/// Writes hits into the array the caller passes in, so the caller chooses and reuses its
		/// size, and returns an int alongside it.
		/// </summary>
		int Contacts(Vector3 origin, Quaternion rotation, DriveSweepHit[] contacts);
	}

	internal interface IDrivePointCastQuery
	{
		bool CastPoint(Vector3 origin, Vector3 motion, out DriveSweepHit hit);
	}

	internal interface IDriveRotationQuery
	{
		/// <summary>
		/// Sweeps from origin and rotation to endOrigin and endRotation, giving both the fraction
		/// and the hit through out parameters.
		/// </summary>
		bool SweepRotation(
		    Vector3 origin,
		    Quaternion rotation,
		    Vector3 endOrigin,
		    Quaternion endRotation,
		    out float fraction,
		    out DriveSweepHit hit);
	}

	internal interface IDriveTerrainSurface
	{
		bool Surface(Vector3 point, out Vector3 surface, out Vector3 normal);
	}

	internal interface IRecordingFrameMetrics
	{
		int MaxActors { get; }
		int MaxDoors { get; }
		int MaxBones { get; }
		int MaxProps { get; }
		int CameraFrames { get; }
	}

	/// <summary>
	/// Retain and Release come as a pair, and Failure exposes an exception object instead of
	/// throwing it.
	/// </summary>
	internal interface IRecordingFrameStorage
	{
		void Retain();
		void Release();
		void Seal();
		void PrepareForPlayback();
		Exception Failure { get; }
	}

	/// <summary>
	/// Each button is one bit, so held buttons combine with bitwise OR; for example A plus X is
	/// 0x1000 | 0x4000 = 0x5000. Bits 0x0400 and 0x0800 have no name here.
	/// </summary>
	[Flags]
	internal enum DrivePadButton : ushort
	{
		None = 0,
		DpadUp = 0x0001,
		DpadDown = 0x0002,
		DpadLeft = 0x0004,
		DpadRight = 0x0008,
		Menu = 0x0010,
		View = 0x0020,
		LeftStick = 0x0040,
		RightStick = 0x0080,
		LeftBumper = 0x0100,
		RightBumper = 0x0200,
		A = 0x1000,
		B = 0x2000,
		X = 0x4000,
		Y = 0x8000,
		// B backs out of the drive setup panel.
		Cancel = B
	}

	internal enum DrivePadAction
	{
		Handbrake,
		ShiftUp,
		ShiftDown,
		Camera,
		Setup,
		Reset,
		Ignition,
		Lights,
		Record,
		Hud,
		Exit
	}

	/// <summary>
	/// Returns a bool for the given slot and fills the raw state through the out parameter.
	/// </summary>
	internal delegate bool DrivePadRead(int slot, out DrivePadRaw state);

	/// <summary>
	/// Sequential layout keeps declaration order: a 2-byte button mask, two 1-byte triggers, then
	/// four 2-byte stick axes, 12 bytes in all.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct DrivePadRaw
	{
		internal DrivePadButton Buttons;
		internal byte LeftTrigger;
		internal byte RightTrigger;
		internal short LeftX;
		internal short LeftY;
		internal short RightX;
		internal short RightY;
	}

	/// <summary>
	/// Body and Vehicle share Paint's value 0, so a switch cannot hold separate case labels for
	/// them.
	/// </summary>
	internal enum VehicleGarageCategory
	{
		Paint,
		Wheels,
		Lights,
		Interior,
		// The paint page is the car's body, and the vehicle page of the garage.
		Body = Paint,
		Vehicle = Paint
	}

	public enum ReplayVisibilityMode
	{
		Native,
		MemorySafe
	}

	internal enum ReplayBufferDuration
	{
		Seconds15,
		Seconds30,
		Seconds60,
		Seconds120,
		Custom
	}

	public enum MELVERIOWeatherPreset
	{
		Clear,
		ClearWind,
		ClearFog,
		PartlyCloud,
		MostlyCloud,
		FullCloud,
		CloudWind,
		CloudFog,
		ThunderCloud,
		LightRain,
		Rain,
		Fog,
		Default,
		BsgPreset
	}

	/// <summary>
	/// Normal and Healthy are both 0, so code comparing against either name matches the same level.
	/// </summary>
	internal enum VisibilityPressure
	{
		Healthy,
		Limited,
		Critical,
		// Normal is the healthy level under the name the budget code uses.
		Normal = Healthy
	}

	internal enum VisibilityMemoryLimit
	{
		None,
		Ram,
		Commit,
		Gpu
	}

	/// <summary>
	/// Memory sizes are unsigned 64-bit values, paired with two flags telling whether the RAM and
	/// GPU figures were filled in.
	/// </summary>
	internal struct VisibilityMemorySample
	{
		internal bool RamKnown;
		internal bool GpuKnown;
		internal ulong TotalRam;
		internal ulong AvailableRam;
		internal ulong AvailableCommit;
		internal ulong GpuBudget;
		internal ulong GpuUsage;
	}

	public enum VehicleLampKind
	{
		Off,
		Headlight,
		Taillight,
		Glow
	}

	internal enum EditorIcon
	{
		Play,
		Pause,
		Stop,
		Start,
		End,
		Previous,
		Next,
		Save,
		Undo,
		Redo,
		Camera,
		Actor,
		Object,
		Light,
		Key,
		Curve,
		Eye,
		Close,
		Move,
		Rotate,
		Scale,
		Folder,
		Settings,
		CheckCircle,
		Add,
		Delete,
		ArrowBack,
		ArrowForward,
		DropDown,
		Logout,
		Cancel,
		Search,
		Menu,
		ZoomIn,
		ZoomOut,
		FitScreen,
		ViewTimeline,
		Export,
		Copy,
		Loop,
		Info,
		Warning,
		Refresh,
		Gameplay,
		World,
		Effects,
		Demos,
		Diagnostics,
		Palette,
		Home,
		CameraTile,
		WeatherClear,
		WeatherRain,
		WeatherOvercast,
		WeatherThunderstorm,
		WeatherCloudy,
		WeatherFog,
		ChevronRight,
		ExpandMore
	}

	/// <summary>
	/// There is no named zero value, so an empty option set has no name.
	/// </summary>
	[Flags]
	internal enum WorkspaceEditorOptions
	{
		LightMarkers = 1,
		LightRanges = 2,
		Gizmos = 4,
		SelectionBounds = 8,
		MotionPaths = 16,
		Tips = 32,
		Warnings = 64,
		/// <summary>
		/// Defaults is 127, all seven option bits set.
		/// </summary>
		Defaults = 1 | 2 | 4 | 8 | 16 | 32 | 64
	}

	internal enum SPTVFXWorldGizmoAxis
	{
		None,
		X,
		Y,
		Z,
		Center
	}

	public enum SPTVFXWorldGizmoMode
	{
		Move,
		Rotate,
		Scale
	}

	internal struct DriverHandGrip
	{
		internal float Angle;
		internal float Open;
		internal float Lift;
		internal float Slip;
		internal float Velocity;
		internal float Relax;
		internal float LiftVelocity;
	}

	/// <summary>
	/// Holds two time stamps, Time and FixedTime, each paired with its own regrip value.
	/// </summary>
	internal struct DriverSteeringSnapshot
	{
		internal double Time;
		internal object Context;
		internal float Angle;
		internal float TireSlip;
		internal DriverRegrip Regrip;
		internal double FixedTime;
		internal DriverRegrip FixedRegrip;
	}
}
