// Stand-in for the Unity player running the server scene: makes the scene's objects, calls their Unity messages in Unity's order, runs their frame methods at Application.targetFrameRate until Application.Quit, and passes each line typed on standard input to the scene's chat input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Welremex.UI;
using AI;
using DebugState;

public static class Program
{
	public static int Main()
	{
		GameObject wrapperObject = new GameObject("UnityWrapper");
		UnityWrapper wrapper = wrapperObject.AddComponent<UnityWrapper>();
		wrapper.IngameUI = new GameObject("IngameUI", typeof(RectTransform));
		wrapper.IngameUI.SetActive(false);
		wrapper.ServerChatInputField = new GameObject("ServerChatInputField").AddComponent<InputField>();
		GameObject logObject = new GameObject("ServerLog", typeof(RectTransform));
		ScrollRect logScrollRect = logObject.AddComponent<ScrollRect>();
		logScrollRect.viewport = (RectTransform)new GameObject("Viewport", typeof(RectTransform)).transform;
		logScrollRect.viewport.SetParent(logObject.transform);
		logScrollRect.content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
		logScrollRect.content.SetParent(logScrollRect.viewport);
		PooledScrollRectTextUGUI logView = logObject.AddComponent<PooledScrollRectTextUGUI>();
		logView.Prototype = new GameObject("LogLine", typeof(RectTransform), typeof(Text));
		logView.Prototype.SetActive(false);
		UnityServerSetupIMGUI setup = new GameObject("UnityServerSetupIMGUI").AddComponent<UnityServerSetupIMGUI>();
		setup.IngameMenu = wrapper.IngameUI;
		GameObject debugObject = new GameObject("DebugManager", typeof(RectTransform));
		debugObject.transform.SetParent(wrapper.IngameUI.transform);
		GameObject spreadsheetObject = new GameObject("PrintSpreadsheetOnGUI");
		spreadsheetObject.SetActive(false);
		new GameObject("Main Camera").AddComponent<Camera>();
		PathDataDebugging pathDebugging = new GameObject("PathDataDebugging").AddComponent<PathDataDebugging>();
		pathDebugging.Material = new Material(null);
		pathDebugging.Mesh = new Mesh();
		MonoBehaviour[] scripts =
		{
			wrapper,
			logView,
			logObject.AddComponent<ServerLog>(),
			setup,
			debugObject.AddComponent<DebugManager>(),
			spreadsheetObject.AddComponent<PrintSpreadsheetOnGUI>(),
			pathDebugging
		};

		ConcurrentQueue<string> typedLines = new ConcurrentQueue<string>();
		Thread inputThread = new Thread(() =>
		{
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				typedLines.Enqueue(line);
			}
		});
		inputThread.IsBackground = true;
		inputThread.Start();

		foreach (MonoBehaviour script in scripts)
		{
			Sync(script);
		}
		Call(scripts, "Start");
		Stopwatch clock = Stopwatch.StartNew();
		double nextFixedUpdate = 0.0;
		while (!UnityEngine.Application.isQuitRequested)
		{
			double frameStart = clock.Elapsed.TotalSeconds;
			Call(scripts, "Start");
			// Unity caps the time one frame may cover at Time.maximumDeltaTime, so a long stall
			// runs only a bounded number of FixedUpdate steps. Here every missed step runs, so
			// after a 2 second pause with a fixedDeltaTime of 0.02 one frame runs about 100 of
			// them.
			while (nextFixedUpdate <= frameStart)
			{
				Call(scripts, "FixedUpdate");
				Physics.Simulate(Time.fixedDeltaTime);
				nextFixedUpdate += Time.fixedDeltaTime;
			}
			while (typedLines.TryDequeue(out string line))
			{
				wrapper.ProcessServerChatInput(line);
			}
			Call(scripts, "Update");
			Call(scripts, "LateUpdate");
			// OnGUI runs once per frame here, with no event to handle. Unity calls it at least
			// twice per frame, once for layout and once for repaint, plus once per input event.
			Call(scripts, "OnGUI");
			Time.frameCount++;
			int frameRate = UnityEngine.Application.targetFrameRate;
			if (frameRate > 0)
			{
				double wait = frameStart + 1.0 / frameRate - clock.Elapsed.TotalSeconds;
				if (wait > 0.0)
				{
					Thread.Sleep(TimeSpan.FromSeconds(wait));
				}
			}
		}
		Call(scripts, "OnApplicationQuit");
		foreach (MonoBehaviour script in scripts)
		{
			if (enabledScripts.Remove(script))
			{
				Invoke(script, "OnDisable");
			}
		}
		foreach (MonoBehaviour script in scripts)
		{
			if (awokenScripts.Contains(script))
			{
				Invoke(script, "OnDestroy");
			}
		}
		return 0;
	}

	private static readonly HashSet<MonoBehaviour> awokenScripts = new HashSet<MonoBehaviour>();
	private static readonly HashSet<MonoBehaviour> enabledScripts = new HashSet<MonoBehaviour>();
	private static readonly HashSet<MonoBehaviour> startedScripts = new HashSet<MonoBehaviour>();

	private static void Call(MonoBehaviour[] scripts, string methodName)
	{
		foreach (MonoBehaviour script in scripts)
		{
			if (Sync(script) && (methodName != "Start" || startedScripts.Add(script)))
			{
				Invoke(script, methodName);
			}
		}
	}

	private static bool Sync(MonoBehaviour script)
	{
		if (script.gameObject.activeInHierarchy && awokenScripts.Add(script))
		{
			Invoke(script, "Awake");
		}
		bool isActiveAndEnabled = script.enabled && script.gameObject.activeInHierarchy;
		if (isActiveAndEnabled && enabledScripts.Add(script))
		{
			Invoke(script, "OnEnable");
		}
		else if (!isActiveAndEnabled && enabledScripts.Remove(script))
		{
			Invoke(script, "OnDisable");
		}
		return isActiveAndEnabled;
	}

	private static void Invoke(MonoBehaviour script, string methodName)
	{
		MethodInfo method = script.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
		if (method != null)
		{
			try
			{
				method.Invoke(script, null);
			}
			catch (TargetInvocationException e)
			{
				UnityEngine.Debug.LogException(e.InnerException);
			}
		}
	}
}
