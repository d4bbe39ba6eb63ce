/*
 * Runs a dedicated match server inside the player, only when the process was started with the
 * -seldavan-server argument. After the first scene loads, Launch creates a persistent object
 * carrying this component. Its Awake reads the bind address and port from environment variables
 * and starts the server, quitting with a nonzero code on failure. OnDestroy disposes the server.
 */
using System;
using System.Net;
using UnityEngine;

namespace Seldavan
{
    public sealed class MatchServerBootstrap : MonoBehaviour
    {
        private MatchWireServer server;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Launch()
        {
            var serverMode = false;
            foreach (var arg in Environment.GetCommandLineArgs()) if (arg == "-seldavan-server") serverMode = true;
            if (!serverMode) return;
            var root = new GameObject("Seldavan Dedicated Server");
            DontDestroyOnLoad(root);
            root.AddComponent<MatchServerBootstrap>();
        }

        private void Awake()
        {
            // Keeps the player updating, and so serving, while its window is not focused.
            Application.runInBackground = true;
            var bind = Environment.GetEnvironmentVariable("SELDAVAN_BIND") ?? "127.0.0.1";
            var portText = Environment.GetEnvironmentVariable("SELDAVAN_PORT") ?? "7777";
            IPAddress address;
            int port;
            if (!IPAddress.TryParse(bind, out address) || !int.TryParse(portText, out port) || port < 1 || port > 65535)
            {
                Debug.LogError("Invalid SELDAVAN_BIND or SELDAVAN_PORT"); Application.Quit(2); return;
            }
            try
            {
                server = new MatchWireServer();
                server.Start(address, port);
                Debug.Log("Seldavan dedicated match server listening on " + bind + ":" + port);
            }
            catch (Exception ex) { Debug.LogException(ex); Application.Quit(3); }
        }

        private void OnDestroy() { if (server != null) server.Dispose(); }
    }
}
