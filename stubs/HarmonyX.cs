// Stand-in for the call that the mod loader's Harmony fork adds, Harmony.PatchAll(Type); it hands
// on to Lib.Harmony. Each distinct [HarmonyPatch] target named on each method of that one class is
// patched with the method, as prefix or postfix by its attribute and with its HarmonyPriority.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (MethodInfo method in type.GetMethods(AccessTools.all | BindingFlags.DeclaredOnly))
            {
                var targets = method.GetCustomAttributes<HarmonyPatch>()
                    .Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName, a.info.argumentTypes))
                    .Where(t => t != null).Distinct();
                bool prefix = method.IsDefined(typeof(HarmonyPrefix)), postfix = method.IsDefined(typeof(HarmonyPostfix));
                foreach (MethodInfo target in targets)
                    harmony.Patch(target, prefix ? new HarmonyMethod(method) : null, postfix ? new HarmonyMethod(method) : null);
            }
        }
    }
}
