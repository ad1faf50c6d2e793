/*
 * Bit flags for kinds of implicit use; Default combines Access, Assign and
 * InstantiatedWithFixedConstructorSignature into 7, leaving out the bit 8.
 */
using System;

namespace Annotations
{
     [Flags]
      public enum ImplicitUseKindFlags
      {
          Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
          Access = 1,
          Assign = 2,
          InstantiatedWithFixedConstructorSignature = 4,
          InstantiatedNoFixedConstructorSignature = 8
      }
}
