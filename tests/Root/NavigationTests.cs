using SolreliaDesktop.InteractionSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests.Root
{
    /// <summary>V11: the desktop player: teleporting, returning to the floor and the mouse lock.</summary>
    public class NavigationTests : RootScene
    {
        [Fact]
        public void V11_PlayerNavigation()
        {
            var player = new GameObject("Player");
            player.SetActive(false);
            player.AddComponent<Player>();
            var cameraObject = new GameObject("FPSCamera") { tag = "MainCamera" };
            cameraObject.transform.SetParent(player.transform, false);
            Camera camera = cameraObject.AddComponent<Camera>();
            SetSerialized(player.AddComponent<DesktopInputModule>(), "_mouseLook", new MouseLook());
            player.SetActive(true);

            GazeManagerDesktop gaze = Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            GestureManagerDesktop gestures = new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            Create<NavigationBehaviourDesktop>("Navigation", "_player", player.transform);
            CrosshairBehaviour crosshair = new GameObject("Crosshair").AddComponent<CrosshairBehaviour>();
            var eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();
            eventSystem.AddComponent<StandaloneInputModuleWrapper>();

            // Awake sets the eye height and locks the mouse for looking around.
            PlayerManager manager = Create<PlayerManager>("PlayerManager");
            PlayerLoop.RunFrame();
            Assert.Equal(ApplicationManager.Instance.PlayerHeight, gaze.EmulatedHeight);
            Assert.True(manager.MouseLocked);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // A head position puts the feet an eye height lower, facing the given way.
            manager.TeleportToPoint(new Vector3(1f, 3.2f, 2f), Quaternion.Euler(0f, 90f, 0f), PlayerPositioningType.HeadPosition);
            Assert.Equal(3.2f - gaze.EmulatedHeight, player.transform.position.y, 3);
            Assert.Equal(1f, player.transform.position.x, 3);
            Assert.Equal(90f, player.transform.eulerAngles.y, 1);

            // The return-to-floor key drops the feet to the floor where the player stands.
            Raise(gestures, "ReturnToFloorButtonPressed");
            Assert.Equal(new Vector3(1f, 0f, 2f), player.transform.position);

            // The mouse-lock key frees the cursor; with teleporting turned off the player stays put.
            Raise(gestures, "MouseLockButtonPressed");
            Assert.False(manager.MouseLocked);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.False(crosshair.gameObject.activeSelf);
            manager.TeleportIsAllowed = false;
            manager.TeleportToPoint(new Vector3(5f, 0f, 5f), PlayerPositioningType.FeetPosition);
            Assert.Equal(new Vector3(1f, 0f, 2f), player.transform.position);
        }
    }
}
