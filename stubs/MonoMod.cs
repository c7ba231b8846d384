// Stand-in for MonoMod.RuntimeDetour, which no registry here serves: hooks detour for real through
// Lib.Harmony, whose prefix calls the hook with an orig delegate that runs the method itself.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly Action apply;

        public Hook(MethodBase from, Delegate to) => apply = () => HookGen.HookEndpointManager.Add(from, to);

        public void Apply() => apply();
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    // One hook a method, as the plug-in adds them.
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("stubs.MonoMod");
        private static readonly Dictionary<MethodBase, Delegate> hooks = new Dictionary<MethodBase, Delegate>();
        // each hooked method's orig delegate, built once when the method is patched
        private static readonly Dictionary<MethodBase, Delegate> origs = new Dictionary<MethodBase, Delegate>();

        // set while orig calls the method itself, so that the prefix lets its body run
        [ThreadStatic]
        private static bool passThrough;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.ContainsKey(method))
            {
                Type origType = hookDelegate.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
                ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                Expression callOriginal = Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(CallOriginal), BindingFlags.NonPublic | BindingFlags.Static),
                    Expression.Constant(method, typeof(MethodBase)), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                origs[method] = Expression.Lambda(origType, callOriginal, parameters).Compile();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            hooks[method] = hookDelegate;
        }

        // matched by Equals: a new delegate of the same method and target removes the hook
        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hookDelegate.Equals(hooks[method]))
            {
                hooks[method] = null;
            }
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            Delegate hook = hooks[__originalMethod];
            if (passThrough || hook == null)
            {
                passThrough = false;
                return true;
            }
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new object[] { origs[__originalMethod], __instance }.Concat(__args).ToArray(), null);
            return false;
        }

        private static void CallOriginal(MethodBase method, object[] args)
        {
            passThrough = true;
            method.Invoke(args[0], BindingFlags.DoNotWrapExceptions, null, args.Skip(1).ToArray(), null);
        }
    }
}
