/*
 * Boots and drives the dedicated server from one Unity MonoBehaviour. Start registers the main
 * thread, fixes the working directory so relative gamedata paths resolve, and starts a background
 * log writer. It then registers quit steps, applies server.json and picks a launch from '+'
 * command-line arguments: a JSON config, a world name with overrides, or nothing. Update queues a
 * quit when the parent process or the players are gone, and otherwise pumps the mod update
 * callbacks. The remaining Unity messages forward to mod callbacks or debug tools.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Welremex;
using Welremex.Helpers;
using Welremex.Threading;
using Shared;
using Shared.Options;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.UI;
using SQLitePCL;
using Welremex.LZ4;

public class UnityWrapper : MonoBehaviour
{
	/// <summary>
	/// Assigned only in Start, so it reads null before Start has run.
	/// </summary>
	public static UnityWrapper Instance
	{
		get
		{
			return UnityWrapper._Instance;
		}
	}

	[SerializeField]
	private void OnApplicationQuit()
	{
		// Kills at once instead of queueing, unlike ExitToDesktop, whose request waits for the
		// next Update.
		Welremex.Application.Kill();
	}

	public void ProcessServerChatInput(string text)
	{
		// Blank or whitespace input is not forwarded, but the field is still cleared and refocused
		// below.
		if (!string.IsNullOrWhiteSpace(text))
		{
			// Chat handling is deferred to the main thread through ThreadManager; the lambda
			// captures text.
			ThreadManager.InvokeOnMainThread(delegate()
			{
				global::Chatting.Chat.ReceiveServer(text);
			});
		}
		this.ServerChatInputField.text = "";
		// Refocusing lets the operator type the next line without clicking the field again.
		this.ServerChatInputField.ActivateInputField();
	}

	public void ExitToDesktop()
	{
		// Only queues the quit; Update sees IsQuitQueued on its next frame and then calls Kill and
		// Application.Quit.
		Welremex.Application.QueueKill();
	}

	[SerializeField]
	public void CheckLocale()
	{
		Localization.CheckCoverage();
	}

	[SerializeField]
	public void DumpHeapMemory()
	{
		WelremexDebug.UnityHeapDump.Create();
	}

	[SerializeField]
	public void FullGCCollect()
	{
		GC.Collect();
	}

	[SerializeField]
	public void GenCallbackDocs()
	{
		ModLoader.Callbacks.GenerateDocumentation();
	}

	[SerializeField]
	public void CheckDataReachability()
	{
		DebugState.ReachabilityChecker.CheckReachableStates();
	}
		
	/// <summary>
	/// Collects '+key value' pairs from the process arguments, keyed by the '+'-prefixed name.
	/// Arguments without '+' are skipped one at a time, and a '+key' takes the next argument as its
	/// value even if that starts with '+'. Example: [exe, -batchmode, +server.world, Foo,
	/// +server.seed] gives {+server.world: Foo}. The trailing +server.seed has no value and is
	/// dropped, because the loop stops at Length - 1. A repeated key keeps its last value.
	/// </summary>
	private static Dictionary<string, string> ProcessLaunchArguments()
	{
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		int index = 0;
		Dictionary<string, string> dictionary = new Dictionary<string, string>();
		while (index < commandLineArgs.Length - 1)
		{
			if (!commandLineArgs[index].StartsWith("+"))
			{
				index++;
			}
			else
			{
				dictionary[commandLineArgs[index]] = commandLineArgs[index + 1];
				index += 2;
			}
		}
		return dictionary;
	}

	[SerializeField]
	private void Start()
	{
		// Registers the calling thread as main before anything else here uses ThreadManager.
		ThreadManager.SetMainThread();
		// Runs before any relative 'gamedata/...' path is touched, including the log file and the
		// settings reads below.
		UnityWrapper.FixWorkingDirectory();
		// Startup facts are queued before the log thread exists; it drains them on its first pass.
		ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
		logs.Enqueue("Unity version: " + UnityEngine.Application.unityVersion);
		logs.Enqueue(string.Format("Renderer: {0}:{1} ({2}) running {3}", new object[]
		{
			SystemInfo.graphicsDeviceVendorID,
			SystemInfo.graphicsDeviceID,
			SystemInfo.graphicsDeviceName,
			SystemInfo.graphicsDeviceType
		}));
		logs.Enqueue(string.Format("Driver version {0}, vram {1} MB, shader level {2}", SystemInfo.graphicsDeviceVersion, SystemInfo.graphicsMemorySize, SystemInfo.graphicsShaderLevel));
		logs.Enqueue(string.Format("OS: {0} ({1})", SystemInfo.operatingSystem, SystemInfo.operatingSystemFamily));
		logs.Enqueue(string.Format("CPU: {0} ({1} x {2} Mhz)", SystemInfo.processorType, SystemInfo.processorCount, SystemInfo.processorFrequency));
		logs.Enqueue(string.Format("RAM: {0} MB", SystemInfo.systemMemorySize));
		logs.Enqueue("Commandline: " + Environment.CommandLine);
		logs.Enqueue("CurrentDirectory: " + Environment.CurrentDirectory);
		// Each pass of the writer opens a timestamped file under gamedata/logs/server if none is
		// open yet, writes every queued non-blank line, flushes, then blocks on the AutoResetEvent
		// until a new message sets it.
		ThreadSafeQuitWrapper thread = new ThreadSafeQuitWrapper("log", delegate(ThreadSafeQuitWrapper wrapper)
		{
			if (UnityWrapper.logWriter == null)
			{
				string path = string.Format("gamedata/logs/server/{0}.txt", Welremex.Time.FullTimeStamp());
				IOHelper.CreateDirectoryFromFile(path);
				UnityWrapper.logWriter = new StreamWriter(path);
			}
			string text;
			while (logs.TryDequeue(out text))
			{
				if (!string.IsNullOrWhiteSpace(text))
				{
					UnityWrapper.logWriter.WriteLine(text);
				}
			}
			UnityWrapper.logWriter.Flush();
			wrapper.AutoResetEvent.WaitOne();
			return true;
		}, ThreadSafeQuitWrapper.EQuitType.Manual, System.Threading.ThreadPriority.BelowNormal);
		// The threaded log event lets messages from any thread reach the queue. Stack traces are
		// kept only for exceptions and asserts, and each message wakes the writer thread.
		UnityEngine.Application.logMessageReceivedThreaded += delegate(string str, string stackTrace, LogType type)
		{
			logs.Enqueue(str);
			if (type == LogType.Exception || type == LogType.Assert)
			{
				logs.Enqueue(stackTrace);
			}
			thread.AutoResetEvent.Set();
		};
		Welremex.Application.OnQuit(500000, delegate
		{
			thread.Join();
		}, "Quit logging");
		VersionTrackerServer.CheckVersion();
		// server.json is read on a pool thread while SQLite, LZ4 and the thread phases initialize;
		// the result is collected through .Result when it is needed.
		global::System.Threading.Tasks.Task<ServerManager.ServerSettingsData> serverSettingsTask = global::System.Threading.Tasks.Task.Run<ServerManager.ServerSettingsData>(() => JSONHelper.Deserialize<ServerManager.ServerSettingsData>("gamedata/settings/server.json"));
		SQLitePCL.Batteries.Init();
		LZ4Codec.Initialize();
		ThreadPhase.Initialize();
		try
		{
			// Everything from here on is inside the try, so a failure is logged by the outer catch
			// instead of escaping Start.
			UnityWrapper._Instance = this;
			Log.AddExternalLog(new Action<LogMessage>(ServerLog.LogAsyncMessage));
			Log.AddExternalExceptionLog(new Action<LogExceptionMessage>(ServerLog.LogAsyncExceptionMessage));
			Log.Write<VersionTracker.Version>("Current version: {0}", VersionTrackerServer.CurrentVersion);
			ModLoader.Initialize();
			Welremex.Application.OnQuit(-1000000, delegate
			{
				ThreadPhase.StartCleanupPhase();
			}, "Start cleanup phase");
			Welremex.Application.OnQuit(-1, new Action(ServerManager.DisconnectAll), "Disconnecting all players");
			Welremex.Application.OnQuit(0, new Action(NetworkWrapper.Close), "Closing network wrapper");
			Welremex.Application.OnQuit(0, delegate
			{
				ModLoader.Callbacks.OnQuit.Invoke();
			}, "OnQuit");
			// Blocks until the background read finishes; an exception from that read surfaces here
			// and lands in the outer catch.
			ServerManager.ServerSettings = serverSettingsTask.Result;
			UnsafeUtility.SetLeakDetectionMode(ServerManager.ServerSettings.LeakDetectionMode);
			// The leak count is reported at quit only when leak detection is enabled.
			if (ServerManager.ServerSettings.LeakDetectionMode != NativeLeakDetectionMode.Disabled)
			{
				Welremex.Application.OnQuit(400000, delegate
				{
					Log.Write(string.Format("Found {0} leaks", UnsafeUtility.CheckForLeaks()));
				}, "Checking for leaks");
			}
			// A negative MaxWorkerThreads restores Unity's default worker count; zero or more sets
			// it exactly.
			if (ServerManager.ServerSettings.MaxWorkerThreads >= 0)
			{
				JobsUtility.JobWorkerCount = ServerManager.ServerSettings.MaxWorkerThreads;
			}
			else
			{
				JobsUtility.ResetJobWorkerCount();
			}
			// Paces frames, and so Update, to the server tick rate.
			UnityEngine.Application.targetFrameRate = ServerManager.ServerSettings.Time.ServerTickRate;
			Dictionary<string, string> dictionary = UnityWrapper.ProcessLaunchArguments();
			ServerLaunchArguments serverLaunchArguments = null;
			string worldName;
			// +server.config wins: when present, +server.world and every other override are
			// ignored and the launch comes entirely from that JSON file.
			if (dictionary.ContainsKey("+server.config"))
			{
				try
				{
					Log.Write("Found +server.config argument, trying to load configfile for auto-launching");
					if (!JSONHelper.Deserialize<ServerLaunchArguments>(dictionary["+server.config"], out serverLaunchArguments))
					{
						Log.WriteWarning("Could not load json server config @ " + dictionary["+server.config"]);
						Welremex.Application.QueueKill();
						return;
					}
				}
				catch (Exception e)
				{
					Log.WriteException<Exception>("Exception processing commands: {0}", e, e);
					Welremex.Application.QueueKill();
				}
			}
			else if (dictionary.TryGetValue("+server.world", out worldName))
			{
				try
				{
					// Each hosting value comes from the matching '+server.*' argument when given,
					// otherwise from hosting_settings.json. Draw distance, network timeout and
					// ResetTimeoutAtFrameTime have no argument override. A value that ParseAs
					// cannot convert throws into the catch below, which queues a quit.
					ServerManager.HostingSettings = JSONHelper.Deserialize<HostingSettingsData>("gamedata/savegames/hosting_settings.json");
					serverLaunchArguments = new ServerLaunchArguments
					{
						ServerSettings = new HostingSettingsData
						{
							ServerPassword = dictionary.GetValueOrDefault("+server.password", ServerManager.HostingSettings.ServerPassword),
							MaxPlayerCount = dictionary.GetValueOrDefault("+server.maxplayers", ServerManager.HostingSettings.MaxPlayerCount.ToString()).ParseAs<int>(),
							ServerGamePort = dictionary.GetValueOrDefault("+server.gameport", ServerManager.HostingSettings.ServerGamePort.ToString()).ParseAs<ushort>(),
							MaxDrawDistance = ServerManager.HostingSettings.MaxDrawDistance,
							NetworkTimeoutSeconds = ServerManager.HostingSettings.NetworkTimeoutSeconds,
							NetworkType = dictionary.GetValueOrDefault("+server.networktype", ServerManager.HostingSettings.NetworkType.ToString()).ParseAs<EServerNetworkType>(),
							ResetTimeoutAtFrameTime = ServerManager.HostingSettings.ResetTimeoutAtFrameTime,
							ServerIP = dictionary.GetValueOrDefault("+server.ip", ServerManager.HostingSettings.ServerIP),
							ServerName = dictionary.GetValueOrDefault("+server.name", ServerManager.HostingSettings.ServerName),
							ServerQueryPort = dictionary.GetValueOrDefault("+server.queryport", ServerManager.HostingSettings.ServerQueryPort.ToString()).ParseAs<ushort>(),
							UseVAC = dictionary.GetValueOrDefault("+server.usevac", ServerManager.HostingSettings.UseVAC.ToString()).ParseAs<bool>(),
							RCONPassword = dictionary.GetValueOrDefault("+server.rconpassword", ServerManager.HostingSettings.RCONPassword)
						}
					};
					// Parent process and single-player port are set only when +parentprocess is
					// given; a missing +server.clientspport falls back to 0.
					if (dictionary.ContainsKey("+parentprocess"))
					{
						serverLaunchArguments.AutoLaunchArguments = new ServerLaunchArguments.AutoLaunchArgs
						{
							ParentProcessID = dictionary.GetValueOrDefault("+parentprocess", "0").ParseAs<int>(),
							SinglePlayerPort = dictionary.GetValueOrDefault("+server.clientspport", "0").ParseAs<int>()
						};
					}
					// An existing save folder is loaded. Otherwise a new world is made from
					// +server.difficulty, +server.difficultyLocked and +server.seed, with the seed
					// defaulting to "1234" and the difficulty to the server.json default.
					if (Directory.Exists("gamedata/savegames/" + worldName + "/"))
					{
						serverLaunchArguments.LoadOptions = new LoadWorldOptions
						{
							WorldName = worldName
						};
					}
					else
					{
						serverLaunchArguments.NewOptions = new NewWorldOptions
						{
							DifficultyKey = dictionary.GetValueOrDefault("+server.difficulty", ServerManager.ServerSettings.DifficultyOptions.Default),
							DifficultyIsLocked = dictionary.GetValueOrDefault("+server.difficultyLocked", "false").ParseAs<bool>(),
							Seed = dictionary.GetValueOrDefault("+server.seed", "1234"),
							WorldName = worldName
						};
					}
				}
				catch (Exception launchException)
				{
					Log.WriteException("Exception starting server:", launchException);
					Welremex.Application.QueueKill();
				}
			}
			if (serverLaunchArguments != null)
			{
				if (serverLaunchArguments.AutoLaunchArguments != null)
				{
					UnityWrapper.AutoLaunchArguments = serverLaunchArguments.AutoLaunchArguments;
					try
					{
						// The parent's Process handle is kept so Update can quit once it exits. A
						// failed lookup is only logged, which leaves ParentProcess null and that
						// check off.
						UnityWrapper.ParentProcess = Process.GetProcessById(serverLaunchArguments.AutoLaunchArguments.ParentProcessID);
					}
					catch (Exception processException)
					{
						Log.WriteException("Failed to get parentprocess: ", processException);
					}
				}
				// The launch's hosting settings replace any that were read from disk, before world
				// setup begins.
				ServerManager.HostingSettings = serverLaunchArguments.ServerSettings;
				try
				{
					// World creation or loading runs inside a main-thread writable phase; the
					// finally ends the phase even if setup throws.
					ThreadPhase.StartMainThreadWritablePhase();
					try
					{
						bool initialized = false;
						if (serverLaunchArguments.NewOptions != null)
						{
							// Mod settings are resolved for the save folder and waited on
							// synchronously. For a new world, WorldType is copied into the world
							// config before InitializeNewWorld.
							ModLoader.ModLoadingState wrapper = ModLoader.GetModSettings("gamedata/savegames/" + serverLaunchArguments.NewOptions.WorldName + "/", serverLaunchArguments.ModLocations).Result;
							wrapper.WorldConfigFile.WorldType = serverLaunchArguments.NewOptions.WorldType;
							initialized = ServerManager.InitializeNewWorld(serverLaunchArguments.NewOptions, serverLaunchArguments.ServerSettings.NetworkType, wrapper);
							if (initialized)
							{
								// Mod state is serialized into the save folder only after a
								// successful init.
								wrapper.StartSerialize("gamedata/savegames/" + serverLaunchArguments.NewOptions.WorldName, true);
							}
						}
						else if (serverLaunchArguments.LoadOptions != null)
						{
							ModLoader.ModLoadingState wrapper2 = ModLoader.GetModSettings("gamedata/savegames/" + serverLaunchArguments.LoadOptions.WorldName + "/", serverLaunchArguments.ModLocations).Result;
							initialized = ServerManager.InitializeLoadWorld(serverLaunchArguments.LoadOptions, serverLaunchArguments.ServerSettings.NetworkType, wrapper2);
							if (initialized)
							{
								wrapper2.StartSerialize("gamedata/savegames/" + serverLaunchArguments.LoadOptions.WorldName, true);
							}
						}
						// Networking and the in-game UI start only when world init returned true;
						// otherwise the process queues a quit.
						if (initialized)
						{
							ServerManager.InitializeNetwork(serverLaunchArguments.ServerSettings.NetworkType);
							this.IngameUI.SetActive(true);
						}
						else
						{
							Log.WriteWarning("Stopped due to missing options or serverlock fail");
							Welremex.Application.QueueKill();
						}
					}
					finally
					{
						ThreadPhase.EndMainThreadWritablePhase();
					}
				}
				catch (Exception startException)
				{
					Log.WriteException("Exception starting server:", startException);
					Welremex.Application.QueueKill();
				}
			}
			else
			{
				// With no launch arguments, only hosting_settings.json is loaded and no world is
				// started.
				ServerManager.HostingSettings = JSONHelper.Deserialize<HostingSettingsData>("gamedata/savegames/hosting_settings.json");
			}
		}
		catch (Exception exception)
		{
			Log.WriteError<Exception>("Uncaught exception in UnityWrapper.start: {0}", exception);
		}
	}

	/// <summary>
	/// The focus and pause mod callbacks are null-checked; the update callbacks below are invoked
	/// without a check.
	/// </summary>
	private void OnApplicationFocus(bool focus)
	{
		if (ModLoader.Callbacks.OnApplicationFocus != null)
		{
			ModLoader.Callbacks.OnApplicationFocus.Invoke(focus);
		}
	}

	private void OnApplicationPause(bool pause)
	{
		if (ModLoader.Callbacks.OnApplicationPause != null)
		{
			ModLoader.Callbacks.OnApplicationPause.Invoke(pause);
		}
	}

	private void LateUpdate()
	{
		ModLoader.Callbacks.OnLateUpdate.Invoke();
	}

	private void FixedUpdate()
	{
		ModLoader.Callbacks.OnFixedUpdate.Invoke();
	}

	[SerializeField]
	private void Update()
	{
		try
		{
			// Set only by an auto-launch; once the launching process exits, this server queues its
			// own quit.
			if (UnityWrapper.ParentProcess != null && UnityWrapper.ParentProcess.HasExited)
			{
				Log.WriteWarning("Quitting because the parent process is gone (!)");
				Welremex.Application.QueueKill();
			}
			EServerNetworkType networkType = NetworkWrapper.NetworkType;
			// A SteamListen server quits when it has no RCON clients, and a singleplayer server
			// quits when no players are connected; other network types never quit here.
			if (networkType != EServerNetworkType.Singleplayer)
			{
				if (networkType == EServerNetworkType.SteamListen)
				{
					if (Networking.RCONHandler.ClientCount == 0)
					{
						Log.WriteWarning("Quitting because our listen server is now empty");
						Welremex.Application.QueueKill();
					}
				}
			}
			else if (Players.ConnectedPlayers.Count == 0)
			{
				Log.WriteWarning("Quitting because our singleplayer server is now empty");
				Welremex.Application.QueueKill();
			}
			// A quit queued this frame, whether here or elsewhere, is acted on at once and skips
			// this frame's mod update callbacks.
			if (Welremex.Application.IsQuitQueued)
			{
				Welremex.Application.Kill();
				UnityEngine.Application.Quit();
			}
			else
			{
				// Mods get three ordered hooks each frame: start, main, end.
				ModLoader.Callbacks.OnUpdateStart.Invoke();
				ModLoader.Callbacks.OnUpdate.Invoke();
				ModLoader.Callbacks.OnUpdateEnd.Invoke();
			}
		}
		catch (Exception exception)
		{
			// Logged and then rethrown, so Unity still sees the exception.
			Log.WriteException("Uncaught exception in UnityWrapper.Update:", exception);
			throw;
		}
	}
	/// <summary>
	/// Moves the working directory to the folder holding the player build. On Windows or Linux,
	/// args[0] 'Server/game.exe' run from 'C:/x' combines to 'C:/x/Server/game.exe', and the
	/// directory becomes 'C:/x/Server'; an absolute args[0] is kept as is by Path.Combine. On macOS
	/// the binary sits in App.app/Contents/MacOS, so three more parents step out to the folder that
	/// holds the bundle. An editor run (args[0] containing Unity.exe) or any other platform leaves
	/// the directory unchanged.
	/// </summary>
	private static void FixWorkingDirectory()
	{
		string[] commandLineArgs = Environment.GetCommandLineArgs();

		UnityEngine.Debug.LogFormat("Current directory: {0}, launch arg: {1}", Environment.CurrentDirectory, commandLineArgs[0]);

		if (commandLineArgs[0].Contains("Unity.exe"))
		{
			UnityEngine.Debug.Log("Contains unity.exe, skipping fix working directory");
			return;
		}
		string directory = Path.Combine(Environment.CurrentDirectory, commandLineArgs[0]);
		switch (UnityEngine.Application.platform)
		{
		case RuntimePlatform.OSXPlayer:
			directory = Directory.GetParent(directory).Parent.Parent.Parent.FullName;
			break;
		case RuntimePlatform.WindowsPlayer:
		case RuntimePlatform.LinuxPlayer:
			directory = Directory.GetParent(directory).FullName;
			break;
		default:
			Log.WriteWarning<RuntimePlatform>("Unexpected platform: {0}", UnityEngine.Application.platform);
			return;
		}
		Environment.CurrentDirectory = directory;
		UnityEngine.Debug.LogFormat("New current directory: {0}", directory);
	}
	/// <summary>
	/// Null unless auto-launched with a +parentprocess id that resolved to a running process.
	/// </summary>
	private static Process ParentProcess;

	public static ServerLaunchArguments.AutoLaunchArgs AutoLaunchArguments;

	public InputField ServerChatInputField;

	/// <summary>
	/// Activated only after a world initializes and networking starts.
	/// </summary>
	public GameObject IngameUI;

	private static UnityWrapper _Instance;

	/// <summary>
	/// Used only on the log thread, which creates it on its first pass, then writes and flushes it.
	/// </summary>
	private static StreamWriter logWriter;
}
