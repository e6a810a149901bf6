using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>A building plan: game pieces placed relative to the plan's middle, its front facing +z.</summary>
    public class Blueprint
    {
        public BType Type;
        /// <summary>Half the footprint across (x) and deep (z), in metres.</summary>
        public float HalfW, HalfD;
        public List<BPPart> Parts = new List<BPPart>();

        /// <summary>Sets the half extents to the farthest piece from the middle, at least a metre.</summary>
        public void Fit()
        {
            HalfW = HalfD = 1f;
            foreach (var p in Parts)
            {
                HalfW = Mathf.Max(HalfW, Mathf.Abs(p.Pos.x));
                HalfD = Mathf.Max(HalfD, Mathf.Abs(p.Pos.z));
            }
        }
    }

    /// <summary>One piece of a plan. A part with a Tag is the main piece of a building (Tag = its BType):
    /// it carries the building's id and residents when a building is moved or rebuilt.</summary>
    public class BPPart
    {
        public string Prefab;
        public Vector3 Pos;
        public Quaternion Rot;
        /// <summary>The part's turn about the vertical axis in degrees, as Rot gives it.</summary>
        public float Yaw;
        public int Tag;
        public int Bid;
        public int Residents;
    }

    /// <summary>What is measured of a piece prefab: its snap points, the box of its model and its material count.</summary>
    public class PieceMeasure
    {
        public List<Vector3> Snaps = new List<Vector3>();
        /// <summary>The corners of the box around the snap points.</summary>
        public Vector3 SMin, SMax;
        public bool HasMesh;
        /// <summary>The model's box, relative to the piece's pivot.</summary>
        public Bounds Mesh;
        /// <summary>All the materials its recipe asks for, at least one.</summary>
        public int Cost = 1;
    }
}
