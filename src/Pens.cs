/*
 * Answers whether a point is inside a pen by calling a static IsInPen(Vector3) returning bool on a
 * type named Leash.Api. That method is looked up by reflection across loaded assemblies only on
 * the first call.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Trails {
  // Leash's pens are off limits. Asked of the other mod when it is installed.
  internal static class Pens {
    private static Func<Vector3, bool> inPen;
    private static bool looked;

    internal static bool Inside(Vector3 point) {
      if (!looked) {
        looked = true;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
          Type api = a.GetType("Leash.Api", false);
          MethodInfo method = api?.GetMethod("IsInPen", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(Vector3) }, null);
          if (method != null && method.ReturnType == typeof(bool)) {
            inPen = (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), method);
            Plugin.Log("Leash found: no trails inside its pens");
            break;
          }
        }
      }
      // Without that method every point is outside. If the call throws once, it is dropped and
      // later calls answer false.
      if (inPen == null) return false;
      try { return inPen(point); }
      catch (Exception e) { Plugin.Warn("Leash pens: " + e.Message + ", pens are ignored from now on"); inPen = null; return false; }
    }
  }
}
