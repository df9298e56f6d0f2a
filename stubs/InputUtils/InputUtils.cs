// Stand-in for the LethalCompany InputUtils mod (LethalCompanyInputUtils namespaces): written from the plug-in's calls; not the mod's code.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    public enum KeyboardControl
    {
        T,
        V
    }

    public enum GamepadControl
    {
        ButtonNorth,
        ButtonWest
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(KeyboardControl kbmControl)
        {
            KbmControl = kbmControl;
        }

        public KeyboardControl KbmControl { get; }
        public string Name { get; set; }
        public GamepadControl GamepadControl { get; set; }
    }

    /// <summary>Builds one enabled InputAction for each [InputAction] property, bound to its key and gamepad button.</summary>
    public abstract class LcInputActions
    {
        /// <summary>
        /// Bindings are fixed here: each action gets exactly the attribute's key and gamepad button
        /// and is enabled at construction, with no saved overrides loaded, whereas the real
        /// InputUtils lets players rebind its actions.
        /// </summary>
        protected LcInputActions()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                InputActionAttribute attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction)) continue;
                var action = new InputAction("<Keyboard>/" + attribute.KbmControl.ToString().ToLowerInvariant());
                string button = attribute.GamepadControl.ToString();
                action.AddBinding("<Gamepad>/" + char.ToLowerInvariant(button[0]) + button.Substring(1));
                action.Enable();
                property.SetValue(this, action);
            }
        }
    }
}

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompany InputUtils", "1.0.0")]
    public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Logger.LogInfo("InputUtils loaded");
        }
    }
}
