// Stand-in for BoneLib, the BONELAB modding library: the player's rig (Player), the game's events (Hooking) and the
// in-game settings menu (BoneMenu). The game's part (setting the rig, raising the events, changing a menu value) is
// done through stand-in-only members. Only the members the mod calls.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        // Stand-in only: the setters, by which the game tells what the rig has (null until the rig exists).
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static RigManager RigManager { get; set; }

        /// <summary>What the hand holds, or null.</summary>
        public static GameObject GetObjectInHand(Hand hand) => hand == null ? null : hand.m_CurrentAttachedGO;
    }

    public struct LevelInfo
    {
        public string title;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoading;
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<Gun> OnPostFireGun;

        // Stand-in only: the game raises each event.
        public static void RaiseLevelLoading(LevelInfo info) => OnLevelLoading?.Invoke(info);
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void RaisePostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);

        /// <summary>Stand-in only: a new start of the game, with no mod hooked in yet.</summary>
        public static void Clear() => (OnLevelLoading, OnLevelLoaded, OnLevelUnloaded, OnPostFireGun) = (null, null, null, null);
    }
}

namespace BoneLib.BoneMenu
{
    public sealed class Page
    {
        /// <summary>The menu's first page, made when BoneLib starts (settable so the game can take it away).</summary>
        public static Page Root { get; set; } = new("Root", Color.white);

        public string Name { get; }
        public Color Color { get; }
        public List<Element> Elements { get; } = new();
        public List<Page> Pages { get; } = new();

        public Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public Page CreatePage(string name, Color color)
        {
            var page = new Page(name, color);
            Pages.Add(page);
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue,
            Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        public string ElementName { get; }
        public Color ElementColor { get; }

        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }
    }

    public sealed class BoolElement : Element
    {
        public bool Value { get; private set; }
        private readonly Action<bool> callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        /// <summary>Stand-in only: the player flips the switch.</summary>
        public void SetValue(bool value)
        {
            Value = value;
            callback?.Invoke(value);
        }
    }

    public sealed class FloatElement : Element
    {
        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        private readonly Action<float> callback;

        public FloatElement(string name, Color color, float value, float increment, float minValue, float maxValue, Action<float> callback)
            : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = minValue;
            MaxValue = maxValue;
            this.callback = callback;
        }

        /// <summary>Stand-in only: the player sets the value, kept within its range.</summary>
        public void SetValue(float value)
        {
            Value = Math.Clamp(value, MinValue, MaxValue);
            callback?.Invoke(Value);
        }
    }
}
