/*
 * Captures a layer's record, name and colour index, and derives UniqLayerName by joining every
 * '$'-separated part after the first two. For example, "$0$Walls" gives "Walls", "$0$A$B" gives
 * "AB", and a name without '$' gives an empty string.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace RvtSheetsToDWG
{
    public class LayerInfo
    {
        public LayerInfo(LayerTableRecord layer)
        {
            Layer = layer;
            FullName = layer.Name;
            UniqLayerName = GetUniqName(layer.Name);
            ColorIndex = layer.Color.ColorIndex;
        }

        public LayerTableRecord Layer { get; }

        public short ColorIndex { get; }

        public string FullName { get; }

        public string UniqLayerName { get; }

        private string GetUniqName(string fullName)
        {
            var uniqLayerName = string.Empty;
            var split = fullName.Split('$');
            for (var i = 2; i < split.Length; i++)
            {
                uniqLayerName += split[i];
            }

            return uniqLayerName;
        }
    }
}
