// Stand-in for AutoCAD's entities: only the kinds and members that the plug-in uses. Each entity
// knows its corner points (for the drawing extents) and moves under a displacement.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        private string _layerName;

        [JsonProperty] public ObjectId LayerId { get; internal set; }

        /// <summary>256 is ByLayer.</summary>
        [JsonProperty] public short ColorIndex { get; set; } = 256;

        public Color Color { get => new Color(ColorIndex); set => ColorIndex = value.ColorIndex; }

        public string Layer
        {
            get => Database?.Get<LayerTableRecord>(LayerId)?.Name ?? _layerName;
            set
            {
                _layerName = value;
                // A name not in the layer table leaves LayerId null in this stub; AutoCAD throws
                // instead.
                if (Database != null) LayerId = Database.Get<LayerTable>(Database.LayerTableId)[value];
            }
        }

        /// <summary>
        /// allowHidden is ignored in this stub; AutoCAD uses it to decide whether a hidden layer
        /// may be set.
        /// </summary>
        public void SetLayerId(ObjectId newValue, bool allowHidden) => LayerId = newValue;
        /// <summary>
        /// This stub applies only the matrix's translation; AutoCAD transforms by the whole matrix,
        /// rotation and scaling included.
        /// </summary>
        public void TransformBy(Matrix3d transform) => Move(transform.Translation);

        /// <summary>A new entity takes the layer named before it was appended, else the current layer.</summary>
        internal void OnAppended()
        {
            if (!LayerId.IsNull) return;
            var named = _layerName == null ? ObjectId.Null : Database.Get<LayerTable>(Database.LayerTableId)[_layerName];
            LayerId = named.IsNull ? Database.Clayer : named;
        }

        internal abstract IEnumerable<Point3d> Corners { get; }
        internal abstract void Move(Vector3d vector);

        /// <summary>Points the references to other objects at their clones.</summary>
        internal virtual void Remap(Func<ObjectId, ObjectId> map) => LayerId = map(LayerId);
    }

    public sealed class Line : Entity
    {
        [JsonProperty] public Point3d StartPoint { get; set; }
        [JsonProperty] public Point3d EndPoint { get; set; }
        internal override IEnumerable<Point3d> Corners => new[] { StartPoint, EndPoint };

        internal override void Move(Vector3d vector)
        {
            StartPoint += vector;
            EndPoint += vector;
        }
    }

    public sealed class BlockReference : Entity
    {
        [JsonProperty] public Point3d Position { get; set; }
        [JsonProperty] public ObjectId BlockTableRecord { get; set; }
        private IEnumerable<Entity> Definition => Database.Get<BlockTableRecord>(BlockTableRecord).Entities;
        internal override IEnumerable<Point3d> Corners => Definition.SelectMany(e => e.Corners).Select(p => p + Position.AsVector());
        internal override void Move(Vector3d vector) => Position += vector;

        internal override void Remap(Func<ObjectId, ObjectId> map)
        {
            base.Remap(map);
            BlockTableRecord = map(BlockTableRecord);
        }

        /// <summary>Copies the block's entities, placed at Position, into the space that owns this reference.</summary>
        public void ExplodeToOwnerSpace()
        {
            // Copies are only moved by Position here; AutoCAD applies the reference's whole block
            // transform, which also takes in its scale, its rotation and the block's base point.
            foreach (var entity in Definition)
            {
                var copy = (Entity)entity.Clone();
                copy.OwnerId = OwnerId;
                Database.Add(copy);
                copy.Move(Position.AsVector());
            }
        }
    }

    public sealed class Viewport : Entity
    {
        [JsonProperty] public Point3d CenterPoint { get; set; }
        [JsonProperty] public double Width { get; set; }
        [JsonProperty] public double Height { get; set; }

        /// <summary>The model point shown at the viewport's centre.</summary>
        [JsonProperty] public Point2d ViewCenter { get; set; }

        [JsonProperty] public double ViewHeight { get; set; }

        internal override IEnumerable<Point3d> Corners => new[]
        {
            CenterPoint + new Vector3d(-Width / 2, -Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0)
        };

        internal override void Move(Vector3d vector) => CenterPoint += vector;
    }

    public enum FlowDirection { LeftToRight, TopToBottom, ByStyle }

    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    /// <summary>
    /// The stand-in's text rule: each character is 0.6 x TextHeight wide, words wrap onto a new line
    /// past Width (when Width is set), and each further line adds LineSpaceDistance to the height.
    /// Location is the top-left corner.
    /// </summary>
    public sealed class MText : Entity
    {
        private double _lineSpace;
        [JsonProperty] public Point3d Location { get; set; }
        [JsonProperty] public string Contents { get; set; } = string.Empty;
        [JsonProperty] public double Width { get; set; }
        [JsonProperty] public double TextHeight { get; set; } = 2.5;
        [JsonProperty] public ObjectId TextStyleId { get; set; }
        [JsonProperty] public bool BackgroundFill { get; set; }
        [JsonProperty] public FlowDirection FlowDirection { get; set; }
        [JsonProperty] public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;

        /// <summary>Unset, it is 5/3 of the text height.</summary>
        [JsonProperty] public double LineSpaceDistance { get => _lineSpace > 0 ? _lineSpace : TextHeight * 5 / 3; set => _lineSpace = value; }

        public double ActualWidth => Lines().Max();
        public double ActualHeight => TextHeight + (Lines().Count - 1) * LineSpaceDistance;

        private List<double> Lines()
        {
            var charWidth = 0.6 * TextHeight;
            var lines = new List<double> { 0 };
            foreach (var word in Contents.Split(' '))
            {
                var last = lines[lines.Count - 1];
                var joined = last == 0 ? word.Length * charWidth : last + (word.Length + 1) * charWidth;
                if (Width > 0 && last > 0 && joined > Width) lines.Add(word.Length * charWidth);
                else lines[lines.Count - 1] = joined;
            }
            return lines;
        }

        internal override IEnumerable<Point3d> Corners => new[] { Location, Location + new Vector3d(ActualWidth, -ActualHeight, 0) };
        internal override void Move(Vector3d vector) => Location += vector;
    }

    public sealed class RasterImageDef : DBObject
    {
        [JsonProperty] public string SourceFileName { get; set; }
        [JsonProperty] public string ActiveFileName { get; set; }
    }

    /// <summary>Position is the lower-left corner; Width and Height are in drawing units.</summary>
    public sealed class RasterImage : Entity
    {
        [JsonProperty] public Point3d Position { get; set; }
        [JsonProperty] public double Width { get; set; }
        [JsonProperty] public double Height { get; set; }
        [JsonProperty] public ObjectId ImageDefId { get; set; }
        public string Path => Database.Get<RasterImageDef>(ImageDefId).ActiveFileName;
        internal override IEnumerable<Point3d> Corners => new[] { Position, Position + new Vector3d(Width, Height, 0) };
        internal override void Move(Vector3d vector) => Position += vector;

        internal override void Remap(Func<ObjectId, ObjectId> map)
        {
            base.Remap(map);
            ImageDefId = map(ImageDefId);
        }
    }

    /// <summary>An OLE object; Location is its upper-left corner.</summary>
    public sealed class Ole2Frame : Entity
    {
        [JsonProperty] public Point3d Location { get; set; }
        [JsonProperty] public double WcsWidth { get; set; }
        [JsonProperty] public double WcsHeight { get; set; }
        internal override IEnumerable<Point3d> Corners => new[] { Location, Location + new Vector3d(WcsWidth, -WcsHeight, 0) };
        internal override void Move(Vector3d vector) => Location += vector;
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public sealed class Color
    {
        internal Color(short colorIndex) { ColorIndex = colorIndex; }
        public short ColorIndex { get; }
    }
}
