/*
 * Declares a marker attribute with no members that the compiler accepts only on methods.
 */
using System;

namespace MethodAnnotations {

  [AttributeUsage(AttributeTargets.Method)]
  internal sealed class MethodOnlyAttribute : Attribute {
    public MethodOnlyAttribute() {
    }
  }
}
