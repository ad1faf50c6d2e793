/*
 * Flags for how code touches a collection; UpdatedContent is 6, so it also carries the
 * ModifyExistingContent bit.
 */
using System;

namespace Annotations
{
      [Flags]
      public enum CollectionAccessType
      {
          None = 0,
          Read = 1,
          ModifyExistingContent = 2,
          UpdatedContent = 4 | 2
      }
}
