/*
 * Ends the current raid for the main player by looking up the game's four-argument Stop method
 * through reflection; returns false when there is no raid, no player or no such method.
 */
using System.Reflection;
using Comfort.Common;
using EFT;
namespace QUADENIA.MELVERIO{public static class SPTVFXRaidController{public static bool Extract(ExitStatus status){var game=Singleton<AbstractGame>.Instance;var player=Singleton<GameWorld>.Instance?.MainPlayer;if(game==null||player==null||!game.InRaid)return false;var method=game.GetType().GetMethod("Stop",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(string),typeof(ExitStatus),typeof(string),typeof(float)},null);if(method==null){MELVERIOPlugin.Logger.LogError("SPTVFX could not locate the active game's extraction Stop method.");return false;}
// The string argument is the status prefixed with SPTVFX_, and the float argument is 0.25.
var arguments="SPTVFX_"+status;method.Invoke(game,new object[]{player.ProfileId,status,arguments,0.25f});
MELVERIOPlugin.Logger.LogInfo("SPTVFX requested raid exit: "+status);return true;}}}
