/*
 * Declares a marker attribute with no members that may be placed on assemblies, modules, types,
 * members, parameters and delegates, but not on return values or generic parameters.
 */
using System;

namespace Annotations {

  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate)]
  internal sealed class AnyTargetAttribute : Attribute {
    public AnyTargetAttribute() {
    }
  }
}
