// Stand-in for the Unity Android player that hosts the launcher: it does the player's part and no more.
// Player <package.apk> <SD folder> [A D G]: dataPath is the package, persistentDataPath the SD folder,
// the GameObject "UpdateWorker" gets the UpdateWorker component by its name, as Unity adds a scene's
// script, and frames run until the player quits. Each typed line is a tap: a Button's GameObject name
// or an IMGUI button's label. The keys held at start-up come as arguments.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Player
{
	public static GameObject Boot(string package, string sd, params string[] keysHeld)
	{
		PlayerLoop.Reset();
		Application.dataPath = Path.GetFullPath(package);
		Application.persistentDataPath = Path.GetFullPath(sd);
		Directory.CreateDirectory(sd);
		foreach (string key in keysHeld)
		{
			Input.keysHeld.Add((KeyCode)Enum.Parse(typeof(KeyCode), key));
		}
		var launcher = new GameObject("UpdateWorker");
		launcher.AddComponent(Type.GetType("UpdateWorker, UpdateWorker", true));
		return launcher;
	}

	// Runs frames until done is true (true), or until the seconds are over (false).
	public static bool RunUntil(Func<bool> done, double seconds)
	{
		Stopwatch clock = Stopwatch.StartNew();
		while (!done())
		{
			if (clock.Elapsed.TotalSeconds > seconds)
			{
				return false;
			}
			PlayerLoop.RunFrame();
			Thread.Sleep(10);
		}
		return true;
	}

	static void Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: Player <package.apk> <SD folder> [A D G]");
			Environment.Exit(2);
		}
		Boot(args[0], args[1], args.Skip(2).ToArray());
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				PlayerLoop.Tap(line.Trim());
			}
		}) { IsBackground = true }.Start();
		RunUntil(() => PlayerLoop.quit, double.MaxValue);
	}
}
