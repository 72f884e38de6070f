// Stand-in for MonoMod's HookEndpointManager (MonoMod.RuntimeDetour.HookGen), which no registry
// serves: its Add and Remove, with the detours done by Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set while orig runs the method's own body, which the prefix then lets through.
        [ThreadStatic]
        private static bool runningOriginal;

        // The hook takes (orig, self); while it is added, it runs in the method's place.
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
            }
            methodHooks.Add(hookDelegate);
        }

        // Matched by equality: a caller may remove with a new delegate of the same method.
        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out List<Delegate> methodHooks))
                methodHooks.Remove(hookDelegate);
        }

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            List<Delegate> methodHooks = hooks[__originalMethod];
            if (runningOriginal || methodHooks.Count == 0)
            {
                runningOriginal = false;
                return true;
            }
            Run(methodHooks, methodHooks.Count - 1, __originalMethod, __instance);
            return false;
        }

        // The last hook added runs; its orig runs the one before it, or the method's own body.
        private static void Run(List<Delegate> methodHooks, int index, MethodBase method, object self)
        {
            if (index < 0)
            {
                runningOriginal = true;
                method.Invoke(self, null);
                return;
            }
            Action<object> orig = next => Run(methodHooks, index - 1, method, next);
            methodHooks[index].DynamicInvoke(orig, self);
        }
    }
}
