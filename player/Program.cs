// The start: does the Unity player's part. It builds what the named scene would hold and runs its frames
// on the engine stand-in until the program quits (typed commands drive the device and screen stand-in).
using System;
using TorneRex.Data;
using TorneRex.Gameplay;
using TorneRex.Physics;
using TorneRex.Presentation;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;

public static class Player
{
    public static int Main(string[] args)
    {
        var scene = args.Length > 0 ? args[0] : "menu";
        if (!Build(scene))
        {
            Console.Error.WriteLine("usage: dotnet run --project player -- <menu|sandbox|worker> [args]");
            return 2;
        }
        if (scene != "worker") DeviceConsole.Start(Console.In, Console.Out);
        Engine.RunUntilQuit();
        return Engine.ExitCode;
    }

    /// <summary>Builds the scene's objects as the Unity scene would hold them.</summary>
    public static bool Build(string scene)
    {
        switch (scene)
        {
            case "worker":
                new GameObject("PhysicsBootstrap").AddComponent<PhysicsBootstrap>();
                new GameObject("WorkerClient").AddComponent<WorkerClient>();
                return true;
            case "sandbox":
            {
                var rig = MainCamera().AddComponent<CameraRig>();
                new GameObject("PhysicsBootstrap").AddComponent<PhysicsBootstrap>();
                var sandbox = new GameObject("Sandbox").AddComponent<SandboxController>();
                sandbox.config = GameConfigLoader.Load();
                sandbox.cameraRig = rig;
                return true;
            }
            case "menu":
                MainCamera();
                new GameObject("PhysicsBootstrap").AddComponent<PhysicsBootstrap>();
                new GameObject("MenuUI").AddComponent<MenuUI>();
                return true;
            default:
                return false;
        }
    }

    static GameObject MainCamera()
    {
        var cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        return cam;
    }
}
