// Stand-in for the Unity player running the server scene: makes the scene's objects, starts them, runs their frame methods at Application.targetFrameRate until Application.Quit, and passes each line typed on standard input to the scene's chat input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Welremex.UI;

public static class Program
{
	public static int Main()
	{
		GameObject wrapperObject = new GameObject("UnityWrapper");
		UnityWrapper wrapper = wrapperObject.AddComponent<UnityWrapper>();
		wrapper.IngameUI = new GameObject("IngameUI");
		wrapper.IngameUI.SetActive(false);
		wrapper.ServerChatInputField = new GameObject("ServerChatInputField").AddComponent<InputField>();
		GameObject logObject = new GameObject("ServerLog");
		logObject.AddComponent<PooledScrollRectTextUGUI>();
		MonoBehaviour[] scripts =
		{
			wrapper,
			logObject.AddComponent<ServerLog>(),
			new GameObject("UnityServerSetupIMGUI").AddComponent<UnityServerSetupIMGUI>()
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

		Call(scripts, "Awake");
		Call(scripts, "Start");
		Stopwatch clock = Stopwatch.StartNew();
		double nextFixedUpdate = 0.0;
		while (!UnityEngine.Application.isQuitRequested)
		{
			double frameStart = clock.Elapsed.TotalSeconds;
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
		return 0;
	}

	private static void Call(MonoBehaviour[] scripts, string methodName)
	{
		foreach (MonoBehaviour script in scripts)
		{
			MethodInfo method = script.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (method != null && script.enabled && script.gameObject.activeInHierarchy)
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
}
