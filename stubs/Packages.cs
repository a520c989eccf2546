// A stand-in for Unity's packages: scene loading, the input system and TextMesh Pro's UI text.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { buildIndex = Host.scene };
        /// <summary>
        /// Loads at once; Unity completes LoadScene in the next frame.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => Host.Load(sceneBuildIndex);
    }
}

namespace UnityEngine.InputSystem
{
    public class PlayerInput : Component
    {
        public string currentActionMap;
        // The host binds each action map's Move action, as the scene's PlayerInput events do.
        public readonly Dictionary<string, Action<InputAction.CallbackContext>> moveBindings = new();

        public void SwitchCurrentActionMap(string mapName) => currentActionMap = mapName;
        public void Move(Vector2 value) => moveBindings.GetValueOrDefault(currentActionMap)?.Invoke(new InputAction.CallbackContext(value));
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            readonly object value;

            public CallbackContext(object value) { this.value = value; }
            public T ReadValue<T>() => (T)value;
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text;
    }
}
