/*
 * Orders strings naturally, comparing runs of digits by numeric value and the text between them
 * ordinally, with or without case per the constructor flag (the parameterless constructor ignores
 * case).
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RvtSheetsToDWG.Lib {
    public class OrdinalStringComparer : IComparer<string> {
        private readonly bool _ignoreCase;

        public OrdinalStringComparer() : this(true) { }

        public OrdinalStringComparer(bool ignoreCase) => this._ignoreCase = ignoreCase;

        public int Compare(string x, string y) {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            StringComparison stringComparison = _ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Spaces are removed, then the capture group keeps digit runs in the split result:
            // "A10" gives "A","10","" and "A9" gives "A","9","", so at index 1 the difference 10-9
            // puts A10 after A9.
            string[] xs = Regex.Split(x.Replace(" ", string.Empty), "([0-9]+)");
            string[] ys = Regex.Split(y.Replace(" ", string.Empty), "([0-9]+)");

            int compareResult = 0;
            for (int index = 0; compareResult == 0 && index < xs.Length; ++index) {
                // Equal numbers fall to the length difference, so "A01" against "A1" returns 1; a
                // digit run too long for int fails TryParse and is compared as text.
                compareResult = ys.Length <= index
                  ? 1 //x is greater y is incomplete
                  : !int.TryParse(xs[index], out int xd)
                    ? string.Compare(xs[index], ys[index], stringComparison)
                    : !int.TryParse(ys[index], out int yd)
                      ? 1 //x is greater y is not numeric
                      : xd != yd
                        ? xd - yd
                        : xs[index].Length - ys[index].Length; //Prefer strings with leading zeroes                    
            }
            return compareResult == 0 && xs.Length < ys.Length ? -1 : compareResult; //x is incomplete
        }
    }

}
