namespace NorvoDex.Core.Service.Lashing
{
    /// <summary>
    /// One lashing line from the top anchor on the cargo to the D-shackle on deck, numbered
    /// from 1 on its side.
    /// </summary>
    public sealed class LashingLineSpec
    {
        public LashingLineSpec(Rhino.Geometry.Point3d top, Rhino.Geometry.Point3d bottom, string sideName, int indexOnSide)
        {
            Top = top;
            Bottom = bottom;
            SideName = sideName;
            IndexOnSide = indexOnSide;
        }

        public Rhino.Geometry.Point3d Top { get; }
        public Rhino.Geometry.Point3d Bottom { get; }
        public string SideName { get; }
        public int IndexOnSide { get; }
    }
}
