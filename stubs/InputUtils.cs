// Stand-in for the input-utils mod (com.rune580.LethalCompanyInputUtils): a class of key bindings
// derives from LcInputActions, and each of its InputAction properties marked [InputAction] gets an
// action of the Input System stand-in when the class is created.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompany InputUtils", "0.7.7")]
    public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin { }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) => KbmPath = kbmPath;

        public string KbmPath { get; }
        public string Name { get; set; }
        public string GamepadPath { get; set; }
        public string ActionId { get; set; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            Asset = new InputActionAsset();
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction)) continue;
                property.SetValue(this, Asset.AddAction(attribute.ActionId ?? property.Name, attribute.KbmPath));
            }
        }

        public InputActionAsset Asset { get; }
    }
}
