// Stand-in for MonoMod.RuntimeDetour, which NuGet doesn't serve: Hook and HookGen's HookEndpointManager, doing real
// detours through Lib.Harmony. While a hook is in force every call of the method runs the hook delegate with
// (orig, self, arguments); orig runs the hook added before it, and below the first one the original method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// Unlike MonoMod's Hook, which applies itself when constructed unless set to manual apply,
    /// this one detours nothing until Apply is called, and it offers no Undo or Dispose.
    /// </summary>
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;
        private bool applied;

        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply()
        {
            if (applied)
                return;
            applied = true;
            HookChains.Add(from, to);
        }
    }

    internal static class HookChains
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> chains = new Dictionary<MethodBase, List<Delegate>>();
        // the method whose next call runs its original body, set just before orig calls it
        [ThreadStatic] private static MethodBase passThrough;

        internal static void Add(MethodBase method, Delegate hook)
        {
            if (!chains.TryGetValue(method, out var chain))
            {
                chains[method] = chain = new List<Delegate>();
                // The cast makes hooking a constructor throw here, whereas MonoMod can hook
                // constructors too.
                var prefix = ((MethodInfo)method).ReturnType == typeof(void) ? nameof(VoidPrefix) : nameof(Prefix);
                harmony.Patch(method, new HarmonyMethod(typeof(HookChains).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hook);
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (!chains.TryGetValue(method, out var chain) || !chain.Remove(hook))
                return;
            if (chain.Count == 0)
            {
                chains.Remove(method);
                harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
            }
        }

        private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return Prefix(__originalMethod, __instance, __args, ref result);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (passThrough == __originalMethod)
            {
                passThrough = null;
                return true;
            }
            var chain = chains[__originalMethod];
            __result = Call(__originalMethod, chain, chain.Count, __instance, __args);
            return false;
        }

        private static object Call(MethodBase method, List<Delegate> chain, int depth, object self, object[] args)
        {
            if (depth == 0)
            {
                passThrough = method;
                return method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            var hook = chain[depth - 1];
            var origType = hook.Method.GetParameters()[0].ParameterType;
            var orig = MakeOrig(origType, all => method.IsStatic
                ? Call(method, chain, depth - 1, null, all)
                : Call(method, chain, depth - 1, all[0], all.Skip(1).ToArray()));
            var hookArgs = new object[] { orig }.Concat(method.IsStatic ? args : args.Prepend(self)).ToArray();
            return hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, hookArgs, null);
        }

        // a delegate of the orig type that hands its arguments on to call
        private static Delegate MakeOrig(Type type, Func<object[], object> call)
        {
            var invoke = type.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression body = Expression.Invoke(Expression.Constant(call),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void))
                body = Expression.Convert(body, invoke.ReturnType);
            return Expression.Lambda(type, body, parameters).Compile();
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate) => HookChains.Add(method, hookDelegate);

        public static void Remove(MethodBase method, Delegate hookDelegate) => HookChains.Remove(method, hookDelegate);
    }
}
