// Engine stand-in (Unity): screen items the device console prints and acts on.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public sealed class ScreenItem
    {
        public int Depth;
        public string Kind;
        public string Label;
        public string Value;
        public bool Interactable = true;
        public Action Click;
        public Action<string> Set;
    }

    public static class DeviceScreen
    {
        public static readonly List<Func<IEnumerable<ScreenItem>>> Sources = new();
    }
}
